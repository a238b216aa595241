namespace LorraVex;

public partial class MainForm : Form
{


    private string? ResolveLnk(string path) => throw new NotImplementedException();
    private void DoCreateShortcut(string path) => throw new NotImplementedException();
    private static bool ShellExecuteEx(ref SHELLEXECUTEINFO info) => throw new NotImplementedException();



    private void BtnSettings_Click(object? sender, EventArgs e) => throw new NotImplementedException();
    private bool ShowPreloadProgress() => false;

}
