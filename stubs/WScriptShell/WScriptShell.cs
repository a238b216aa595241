// STAND-IN for the Windows Script Host object "WScript.Shell" (COM), which this machine lacks.
// Mono's Interaction.CreateObject("WScript.Shell") finds this class by its ProgId when the dll lies
// beside the exe. Only what LorraVex calls: CreateShortcut(path) with TargetPath and Save().
// A .lnk written here is NOT a Windows shortcut: it is a text file of this stand-in's own format,
// a first line "[LorraVex stub shortcut]" and the target path on the second line.
using System.IO;
using System.Runtime.InteropServices;

namespace WScriptStub
{
    [ComVisible(true), ProgId("WScript.Shell")]
    public class WshShell
    {
        public WshShortcut CreateShortcut(string path) => new WshShortcut(path);
    }

    public class WshShortcut
    {
        private const string Header = "[LorraVex stub shortcut]";
        private readonly string _path;

        public WshShortcut(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var lines = File.ReadAllLines(path);
            if (lines.Length >= 2 && lines[0] == Header) TargetPath = lines[1];
        }

        public string TargetPath { get; set; } = "";

        public void Save() => File.WriteAllLines(_path, new[] { Header, TargetPath });
    }
}
