/*
 * End-to-end browsing tests: listing a folder, entering a zip as if it were a folder and leaving
 * it again, loading thumbnails step by step, checking that the disk cache is reused, and keeping
 * settings across a save and load.
 */
using System.IO.Compression;
using LorraVex;
using LorraVex.Thumbnails;

namespace LorraVex.Tests;

public class BrowseTests : UiTest
{
    [Fact]
    public void FolderOfImagesLoadsIntoThumbnails()
    {
        MakeImage("a.png");
        MakeImage("b.png");
        Directory.CreateDirectory(Path.Combine(Dir, "sub"));
        var f = Open(Dir);
        // Folders are listed before images, so thumbs[1] is a.png.
        Assert.Equal(new[] { "sub", "a.png", "b.png" }, Names(f));
        var thumbs = Get<Dictionary<int, PictureBox>>(f, "_thumbMap");
        Assert.NotNull(thumbs[1].Image);
        Assert.Equal(Dir, AppSettings.LastFolder);
    }

    [Fact]
    public void ZipListsAsFolderAndUpSelectsTheZip()
    {
        MakeImage("x/1.png");
        MakeImage("x/d/2.png");
        string zip = Path.Combine(Dir, "p.zip");
        ZipFile.CreateFromDirectory(Path.Combine(Dir, "x"), zip);
        // The zip holds 1.png and d/2.png; its source folder is deleted, so the folder lists only
        // p.zip and z.png.
        Directory.Delete(Path.Combine(Dir, "x"), true);
        MakeImage("z.png");
        var f = Open(Dir);
        Call(f, "OnItemActivate", Names(f).IndexOf("p.zip"));
        Pump(() => Loaded(f));
        Assert.Equal(new[] { "d", "1.png" }, Names(f));
        Call(f, "OnItemActivate", 0);
        Pump(() => Loaded(f));
        Assert.Equal(new[] { "2.png" }, Names(f));
        // The first NavigateUp leaves d for the zip's root and the second leaves the zip, which
        // must then be selected.
        Call(f, "NavigateUp");
        Call(f, "NavigateUp");
        Pump(() => Loaded(f));
        Assert.Equal(Dir, Get<string>(f, "_currentFolder"));
        Assert.Equal(Names(f).IndexOf("p.zip"), Get<int>(f, "_selectedIndex"));
    }

    [Fact]
    public void SelectionPastLoadedThumbnailsLoadsUpToIt()
    {
        for (int i = 0; i < 12; i++) MakeImage($"{i:00}.png");
        // At a thumbnail size of 800, and without waiting for the load to finish, loading stops
        // part-way through the twelve images.
        var f = Open(Dir, "<ThumbnailSize>800</ThumbnailSize>", waitLoaded: false);
        Pump(() => Status(f).Contains("件表示済み"));
        Assert.True(Get<int>(f, "_loadedUpto") < 10);
        // Selecting index 10 must force loading to continue up to that thumbnail.
        Call(f, "SelectThumb", 10, false, false, true);
        Pump(() => Get<Dictionary<int, PictureBox>>(f, "_thumbMap").ContainsKey(10));
        Assert.Equal(new[] { 10 }, Get<HashSet<int>>(f, "_selectedIndices"));
    }

    [Fact]
    public void SecondLoadComesFromDiskCache()
    {
        string img = MakeImage("c.png", color: Color.Red);
        var f = Open(Dir);
        string cacheFile = ThumbnailCache.CacheFileOf(img, AppSettings.ThumbnailSize);
        Assert.True(File.Exists(cacheFile));
        Assert.Equal(img, ThumbnailCache.SourceOf(cacheFile));
        // Same header, other pixels: an unchanged source is served from the cache file.
        var data = File.ReadAllBytes(cacheFile);
        // The header runs through the first newline; the image bytes after it are replaced with a
        // blue PNG.
        int head = Array.IndexOf(data, (byte)'\n') + 1;
        using var ms = new MemoryStream();
        ms.Write(data, 0, head);
        using (var blue = new Bitmap(5, 5)) { using (var g = Graphics.FromImage(blue)) g.Clear(Color.Blue); blue.Save(ms, System.Drawing.Imaging.ImageFormat.Png); }
        File.WriteAllBytes(cacheFile, ms.ToArray());
        // Clearing the memory cache makes the next Get read the disk file, and the blue pixel
        // proves that it did.
        ThumbnailCache.DisposeAll();
        Assert.Equal(Color.Blue.ToArgb(), ThumbnailCache.Get(img)!.GetPixel(2, 2).ToArgb());
        // A changed source is rebuilt.
        File.SetLastWriteTimeUtc(img, DateTime.UtcNow.AddMinutes(1));
        ThumbnailCache.DisposeAll();
        Assert.Equal(Color.Red.ToArgb(), ThumbnailCache.Get(img)!.GetPixel(2, 2).ToArgb());
    }

    [Fact]
    public void SettingsSurviveSaveAndLoad()
    {
        var f = Open(Dir);
        AppSettings.ThumbnailSize = 222;
        AppSettings.NameColorZip = Color.FromArgb(1, 2, 3);
        AppSettings.SortMode = SortMode.SizeDesc;
        // Closing the form saves the settings; the values changed afterwards are overwritten by
        // Load.
        f.Close();
        AppSettings.ThumbnailSize = 100;
        AppSettings.SortMode = SortMode.NameAsc;
        AppSettings.Load();
        Assert.Equal(222, AppSettings.ThumbnailSize);
        Assert.Equal(Color.FromArgb(1, 2, 3), AppSettings.NameColorZip);
        Assert.Equal(SortMode.SizeDesc, AppSettings.SortMode);
        Assert.Equal(Dir, AppSettings.LastFolder);
    }
}
