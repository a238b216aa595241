/*
 * File-operation tests: cut and paste with overwrite, inline rename, delete, zip compress and
 * extract, image conversion, and refusal to change anything inside a zip. Each test runs an
 * operation through a private method, waits for the list to reload, and then checks the files on
 * disk, the listed names and the status text.
 */
using System.IO.Compression;
using LorraVex.Thumbnails;

namespace LorraVex.Tests;

public class FileOpsTests : UiTest
{
    [Fact]
    public void CutAndPasteMovesAndOverwritesWithoutAskingAndShowsTheNewThumbnail()
    {
        string a = MakeImage("src/a.png", color: Color.Green);
        MakeImage("src/b.png");
        MakeImage("dst/a.png", 10, 10, Color.Blue);
        // Overwrite confirmation is turned off, so the paste runs without a dialog.
        var f = Open(Path.Combine(Dir, "src"), "<ConfirmBeforeOverwrite>false</ConfirmBeforeOverwrite>");
        var bytes = File.ReadAllBytes(a);
        // The true argument marks a cut, so the paste moves the files instead of copying them.
        Call(f, "CopyToClipboard", new List<int> { 0, 1 }, true);
        Call(f, "LoadFolder", Path.Combine(Dir, "dst"), true);
        Pump(() => Loaded(f));
        Call(f, "PasteFiles");
        Pump(() => Loaded(f));
        Assert.Equal(new[] { "a.png", "b.png" }, Names(f));
        Assert.Empty(Directory.GetFiles(Path.Combine(Dir, "src")));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(Dir, "dst", "a.png")));
        // the overwritten file's thumbnail is built again, not the one shown before the paste
        Assert.Equal(Color.Green.ToArgb(), ((Bitmap)Get<Dictionary<int, PictureBox>>(f, "_thumbMap")[0].Image).GetPixel(5, 5).ToArgb());
        // A completed cut clears the internal clipboard list.
        Assert.Null(Get<List<string>>(f, "_clipboardFiles"));
        Assert.StartsWith("移動: 2 件完了", Status(f));
    }

    [Fact]
    public void InlineRenameKeepsADottedFolderNameAndStaysOpenWhenThePointerEnters()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "my.dir"));
        var f = Open(Dir);
        Call(f, "StartRename", 0);
        Pump(() => true, 300);
        var panel = Get<FlowLayoutPanel>(f, "_thumbPanel");
        var txt = panel.Controls[0].Controls.OfType<TextBox>().Single();
        // The pointer entering the panel must not end the edit.
        Call(panel, "OnMouseEnter", EventArgs.Empty);
        Pump(() => true, 300);
        Assert.True((bool)Call(f, "IsRenaming")!);
        // The text box starts with the full folder name, so the part after the dot is not treated
        // as an extension.
        Assert.Equal("my.dir", txt.Text);
        txt.Text = "your.dir";
        Call(txt, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        Assert.True(Directory.Exists(Path.Combine(Dir, "your.dir")));
        Assert.Equal("✓ リネーム完了: your.dir", Status(f));
    }

    [Fact]
    public void DeleteRemovesTheSelectedFile()
    {
        MakeImage("a.png");
        string b = MakeImage("b.png");
        var f = Open(Dir, "<ConfirmBeforeDelete>false</ConfirmBeforeDelete>");
        Call(f, "DeleteFiles", new List<int> { 1 });
        Pump(() => Loaded(f));
        Assert.False(File.Exists(b));
        Assert.Equal(new[] { "a.png" }, Names(f));
    }

    [Fact]
    public void CompressThenExtractRoundTrips()
    {
        string x = MakeImage("f/x.png");
        string z = MakeImage("f/y/z.png", color: Color.Blue);
        var f = Open(Dir);
        // Compressing folder f creates f.zip next to it.
        Call(f, "DoZipCompress", new List<int> { 0 });
        Pump(() => Loaded(f));
        Assert.Equal(new[] { "f", "f.zip" }, Names(f));
        // Extracting into the existing name f gives "f (2)", with the zip's folder f inside it.
        Call(f, "DoZipExtract", 1);
        Pump(() => Loaded(f));
        Assert.Equal(File.ReadAllBytes(x), File.ReadAllBytes(Path.Combine(Dir, "f (2)", "f", "x.png")));
        Assert.Equal(File.ReadAllBytes(z), File.ReadAllBytes(Path.Combine(Dir, "f (2)", "f", "y", "z.png")));
    }

    [Fact]
    public void PngConvertsToJpegAndWebp()
    {
        MakeImage("p.png", 50, 40);
        // q.zip is not an image, so the conversion counts it as skipped.
        File.WriteAllText(Path.Combine(Dir, "q.zip"), "not an image");
        var f = Open(Dir);
        Call(f, "DoConvertImages", new List<int> { 0, 1 }, "jpg");
        Pump(() => Loaded(f));
        Assert.Contains("1 件完了、1 件スキップ", Status(f));
        // p.jpg now appears in the list, so the index of p.png is looked up again.
        Call(f, "DoConvertImages", new List<int> { Names(f).IndexOf("p.png") }, "webp");
        Pump(() => Loaded(f));
        foreach (var name in new[] { "p.jpg", "p.webp" })
            Assert.Equal(50, ThumbnailCache.LoadImage(Path.Combine(Dir, name))!.Width);
        // JPEG data begins with byte 0xFF, and a WebP file with the RIFF tag.
        Assert.Equal(0xFF, File.ReadAllBytes(Path.Combine(Dir, "p.jpg"))[0]);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(Dir, "p.webp")), 0, 4));
    }

    [Fact]
    public void ChangesInsideZipAreRefused()
    {
        MakeImage("x/1.png");
        string zip = Path.Combine(Dir, "p.zip");
        ZipFile.CreateFromDirectory(Path.Combine(Dir, "x"), zip);
        Directory.Delete(Path.Combine(Dir, "x"), true);
        var before = File.ReadAllBytes(zip);
        var f = Open(Dir, "<ConfirmBeforeDelete>false</ConfirmBeforeDelete>");
        Call(f, "OnItemActivate", 0);
        Pump(() => Loaded(f));
        // Each change is attempted inside the zip, with any dialog it raises answered OK.
        foreach (var (name, args) in new (string, object[])[] {
            ("DoZipCompress", new object[] { new List<int> { 0 } }),
            ("DeleteFiles", new object[] { new List<int> { 0 } }),
            ("DoConvertImages", new object[] { new List<int> { 0 }, "jpg" }) })
        {
            AnswerDialog(DialogResult.OK);
            Call(f, name, args);
        }
        Assert.Equal(before, File.ReadAllBytes(zip));
        Assert.Equal(new[] { "1.png" }, Names(f));
        // The .cache entry in the test folder is left out of the comparison.
        Assert.Equal(new[] { "p.zip" }, Directory.GetFileSystemEntries(Dir).Select(Path.GetFileName).Where(n => n != ".cache"));
    }
}
