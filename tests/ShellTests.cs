/*
 * Exercises two shell features: creating and resolving a shortcut, and launching a configured
 * external program on a thumbnail's file.
 */
using System.Diagnostics;

namespace LorraVex.Tests;

public class ShellTests : UiTest
{
    [Fact]
    public void CreatedShortcutResolvesToItsTarget()
    {
        string target = MakeImage("t.png");
        var f = Open(Dir);
        Call(f, "DoCreateShortcut", target);
        Pump(() => Loaded(f));
        // The shortcut is expected in the same folder, named after the target plus a fixed suffix.
        // ResolveLnk gives the target for a .lnk and null for an ordinary image.
        string lnk = Path.Combine(Dir, "t.png - ショートカット.lnk");
        Assert.Contains("t.png - ショートカット.lnk", Names(f));
        Assert.Equal(target, Call(f, "ResolveLnk", lnk));
        Assert.Null(Call(f, "ResolveLnk", target));
    }

    [Fact]
    public void ExternalProgramReceivesTheSelectedFile()
    {
        string img = MakeImage("a b.png");
        string script = Path.Combine(Dir, "prog.sh"), got = Path.Combine(Dir, "got.txt");
        // The script writes its first argument to got.txt. The space in "a b.png" checks that the
        // path arrives as a single argument. It needs /bin/sh and chmod.
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" > '{got}'\n");
        Process.Start("chmod", $"+x \"{script}\"")!.WaitForExit();
        var f = Open(Dir, $"<ExternalPrograms><Program><Name>Edit</Name><Path>{script}</Path></Program></ExternalPrograms>");
        var box = Get<Dictionary<int, PictureBox>>(f, "_thumbMap")[0];
        Call(f, "ShowThumbContextMenu", box, new Point(5, 5), 0);
        MenuItem("プログラムから開く", "Edit").PerformClick();
        // The program runs asynchronously, so the test pumps until the output file has content.
        Pump(() => File.Exists(got) && File.ReadAllText(got).Length > 0);
        Assert.Equal(img, File.ReadAllText(got).Trim());
    }
}
