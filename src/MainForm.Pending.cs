namespace LorraVex;

public partial class MainForm : Form
{


    private string? ResolveLnk(string path) => throw new NotImplementedException();
    private void DoCreateShortcut(string path) => throw new NotImplementedException();
    private static bool ShellExecuteEx(ref SHELLEXECUTEINFO info) => throw new NotImplementedException();

    private void OpenViewer(int idx) => throw new NotImplementedException();

    private void SetSortMode(SortMode mode) => throw new NotImplementedException();
    private void BtnShowFileName_Click(object? sender, EventArgs e) => throw new NotImplementedException();
    private void BtnShowExtension_Click(object? sender, EventArgs e) => throw new NotImplementedException();
    private void BtnShowFolders_Click(object? sender, EventArgs e) => throw new NotImplementedException();
    private void BtnShowShortcuts_Click(object? sender, EventArgs e) => throw new NotImplementedException();
    private void BtnShowVideos_Click(object? sender, EventArgs e) => throw new NotImplementedException();
    private void BtnShowImages_Click(object? sender, EventArgs e) => throw new NotImplementedException();
    private void BtnShowHidden_Click(object? sender, EventArgs e) => throw new NotImplementedException();
    private void TrkThumb_ValueChanged(object? sender, EventArgs e) => throw new NotImplementedException();
    private void TxtSearch_KeyDown(object? sender, KeyEventArgs e) => throw new NotImplementedException();
    private void ClearSearch() => throw new NotImplementedException();
    private void SavePreset(string name) => throw new NotImplementedException();
    private void ApplyPreset(string name) => throw new NotImplementedException();

    private void BtnSettings_Click(object? sender, EventArgs e) => throw new NotImplementedException();
    private bool ShowPreloadProgress() => false;

}
