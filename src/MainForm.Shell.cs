/*
 * Shell helpers that drive WScript.Shell through late-bound COM: reading the target of a .lnk file
 * and creating a shortcut in the current folder, then starting its rename. ShellExecuteEx is
 * declared as a P/Invoke into shell32.
 */
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;

namespace LorraVex;

public partial class MainForm : Form
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "ShellExecuteExW", SetLastError = true)]
    private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

    /// <summary>ショートカット（.lnk）のリンク先。読めなければ null（Windows Script Host の WScript.Shell）。</summary>
    private static string? ResolveLnk(string path)
    {
        try
        {
            // Any COM failure, including WScript.Shell not being available, yields null like an
            // empty target.
            dynamic shell = Interaction.CreateObject("WScript.Shell");
            dynamic link  = shell.CreateShortcut(path);
            string target = link.TargetPath;
            return string.IsNullOrEmpty(target) ? null : target;
        }
        catch { return null; }
    }

    /// <summary>「名前 - ショートカット.lnk」を現在のフォルダに作り、その名前の変更を始める。</summary>
    private void DoCreateShortcut(string path)
    {
        if (_currentFolder == null || RejectIfInZip()) return;
        // A trailing separator is trimmed so a folder target still gives a name; FreePath adds "
        // (2)" and so on when the shortcut name is taken.
        string lnkPath = FreePath(_currentFolder, $"{Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar))} - ショートカット.lnk");
        try
        {
            dynamic shell = Interaction.CreateObject("WScript.Shell");
            dynamic link  = shell.CreateShortcut(lnkPath);
            // CreateShortcut only builds the object; the .lnk file is written by Save.
            link.TargetPath = path;
            link.Save();
        }
        catch (Exception ex)
        {
            SetStatus($"ショートカットを作成できませんでした: {ex.Message}");
            return;
        }
        // Remembered so the reload can start renaming the new shortcut.
        _pendingRenamePath = lnkPath;
        LoadFolder(_currentFolder, pushHistory: false);
    }
}
