/*
 * Covers the image viewer: turning pages in single and spread mode, listing images inside a zip,
 * and painting a visible message for a file that cannot be decoded.
 */
using System.IO.Compression;
using LorraVex.Viewer;

namespace LorraVex.Tests;

public class ViewerTests : UiTest
{
    /// <summary>
    /// Spread mode 0 is written to the settings so each test starts with one page per view.
    /// </summary>
    private const string Single = "<ViewerSpreadMode>0</ViewerSpreadMode>";

    [Fact]
    public void OpensAtChosenImageAndTurnsPages()
    {
        MakeImage("1.png");
        MakeImage("2.png");
        MakeImage("3.png");
        var f = Open(Dir, Single);
        // Index 1 shows as "(2 / 3)" because the title counts from one. Next on the last page
        // stays at 3.
        Call(f, "OpenViewer", 1);
        var v = Get<ViewerForm>(f, "_viewer");
        Assert.EndsWith("(2 / 3)", v.Text);
        Call(v, "Next");
        Assert.EndsWith("3.png  (3 / 3)", v.Text);
        Call(v, "Next");
        Assert.EndsWith("(3 / 3)", v.Text);
        // After switching to spread mode 1, GoTo 0 shows pages one and two together.
        AppSettings.ViewerSpreadMode = 1;
        Call(v, "GoTo", 0);
        Assert.EndsWith("(1-2 / 3)", v.Text);
    }

    [Fact]
    public void ZipReadThroughListsImagesInOrder()
    {
        MakeImage("x/b.png");
        MakeImage("x/a/c.png");
        File.WriteAllText(Path.Combine(Dir, "x", "note.txt"), "");
        string zip = Path.Combine(Dir, "p.zip");
        // The zip holds b.png, a/c.png and note.txt. The viewer must list only the two images,
        // "a/c.png" first, as paths built by ZipBrowser.Make, and decode the first page.
        ZipFile.CreateFromDirectory(Path.Combine(Dir, "x"), zip);
        var f = Open(Dir, Single);
        Call(f, "OpenZipViewer", zip);
        var v = Get<ViewerForm>(f, "_viewer");
        Assert.Equal(new[] { "a/c.png", "b.png" }.Select(n => LorraVex.Archive.ZipBrowser.Make(zip, n)), Get<List<string>>(v, "_paths"));
        Assert.NotNull(Get<Bitmap?[]>(v, "_pages")[0]);
    }

    [Fact]
    public void UndecodableFileShowsMessage()
    {
        File.WriteAllText(Path.Combine(Dir, "bad.png"), "not a png");
        var f = Open(Dir, Single);
        Call(f, "OpenViewer", 0);
        var v = Get<ViewerForm>(f, "_viewer");
        using var bmp = new Bitmap(v.ClientSize.Width, v.ClientSize.Height);
        // Paints straight onto a black bitmap. Any pixel with red above 100 shows that something
        // bright, the message, was drawn.
        using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.Black); Call(v, "OnPaint", new PaintEventArgs(g, v.ClientRectangle)); }
        Assert.Contains(Enumerable.Range(0, bmp.Width).SelectMany(x => Enumerable.Range(0, bmp.Height).Select(y => bmp.GetPixel(x, y).R)), r => r > 100);
    }
}
