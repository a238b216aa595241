/*
 * Covers how items are listed: sorting by size, the image and hidden toggles, the search box, and
 * stored layout presets.
 */
namespace LorraVex.Tests;

public class ViewTests : UiTest
{
    [Fact]
    public void SizeDescendingPutsLargestFirst()
    {
        MakeImage("a.png", 10, 10);
        MakeImage("b.png", 300, 300);
        MakeImage("c.png", 50, 50);
        var f = Open(Dir);
        // The images differ only in dimensions, so the expected order is b, c, a. The new mode
        // must also be kept in AppSettings.SortMode.
        Call(f, "SetSortMode", SortMode.SizeDesc);
        Pump(() => Loaded(f));
        Assert.Equal(new[] { "b.png", "c.png", "a.png" }, Names(f));
        Assert.Equal(SortMode.SizeDesc, AppSettings.SortMode);
    }

    [Fact]
    public void ImagesOffLeavesFoldersAndHiddenStayHidden()
    {
        MakeImage("a.png");
        MakeImage(".h.png");
        File.WriteAllText(Path.Combine(Dir, "v.mp4"), "");
        File.WriteAllText(Path.Combine(Dir, "t.db"), "");
        Directory.CreateDirectory(Path.Combine(Dir, "sub"));
        // At first, ".h.png", "v.mp4" (hidden extension), "t.db" and ".cache" stay out of the
        // list, and the folder comes before the image.
        var f = Open(Dir, "<HiddenExtensions>.mp4</HiddenExtensions>");
        Assert.Equal(new[] { "sub", "a.png" }, Names(f));
        // With images turned off, only the folder remains.
        Call(f, "BtnShowImages_Click", null, EventArgs.Empty);
        Pump(() => Loaded(f));
        Assert.Equal(new[] { "sub" }, Names(f));
        // With hidden items shown, ".cache" and "v.mp4" appear. ".h.png" stays out because images
        // are still off, and "t.db" is absent in every state.
        Call(f, "BtnShowHidden_Click", null, EventArgs.Empty);
        Pump(() => Loaded(f));
        Assert.Equal(new[] { ".cache", "sub", "v.mp4" }, Names(f));
    }

    [Fact]
    public void SearchNarrowsAndClearRestores()
    {
        MakeImage("Cat1.png");
        MakeImage("dog.png");
        MakeImage("cat2.png");
        var f = Open(Dir);
        // the toolbar's own box, as the form lays it out: shown, 200 px wide, inside the toolbar
        var box = Get<ToolStripTextBox>(f, "_txtSearch");
        Assert.True(box.TextBox.Visible);
        Assert.Equal(200, box.TextBox.Width);
        Assert.True(Get<ToolStrip>(f, "_toolbar").ClientRectangle.Contains(box.TextBox.Bounds));
        box.Text = "CAT";
        // Enter goes through the TextBox's protected OnKeyDown. "CAT" matches "Cat1" and "cat2",
        // so matching ignores case, and the name order is kept.
        Call(box.TextBox, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        Pump(() => Loaded(f));
        Assert.Equal(new[] { "Cat1.png", "cat2.png" }, Names(f));
        // Clearing the search brings back all three images.
        Call(f, "ClearSearch");
        Pump(() => Loaded(f));
        Assert.Equal(3, Names(f).Count);
    }

    [Fact]
    public void StoredPresetAppliesItsThumbnailSize()
    {
        var f = Open(Dir);
        // Applying a preset before any is saved only reports it in the status.
        Call(f, "ApplyPreset", "4K");
        Assert.StartsWith("4K のレイアウトは保存されていません", Status(f));
        AppSettings.ThumbnailSize = 300;
        // The preset captures the current size, 300. After the change to 100, applying it must
        // restore 300 both in the settings and on the slider.
        Call(f, "SavePreset", "4K");
        AppSettings.ThumbnailSize = 100;
        Call(f, "ApplyPreset", "4K");
        Assert.Equal(300, AppSettings.ThumbnailSize);
        Assert.Equal(300, Get<TrackBar>(f, "_trkThumb").Value);
    }
}
