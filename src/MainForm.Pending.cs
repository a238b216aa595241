namespace LorraVex;

public partial class MainForm : Form
{
    private void BookmarkTree_NodeMouseClick(object? sender, TreeNodeMouseClickEventArgs e) => throw new NotImplementedException();
    private void BookmarkTree_NodeMouseDoubleClick(object? sender, TreeNodeMouseClickEventArgs e) => throw new NotImplementedException();
    private void BookmarkTree_MouseUp(object? sender, MouseEventArgs e) => throw new NotImplementedException();
    private void BookmarkTree_AfterLabelEdit(object? sender, NodeLabelEditEventArgs e) => throw new NotImplementedException();
    private void BookmarkTree_DragOver(object? sender, DragEventArgs e) => throw new NotImplementedException();
    private void BookmarkTree_DragDrop(object? sender, DragEventArgs e) => throw new NotImplementedException();
    private void BookmarkTree_ItemDrag(object? sender, ItemDragEventArgs e) => throw new NotImplementedException();
    private void BookmarkTree_AfterExpandCollapse(object? sender, TreeViewEventArgs e) => throw new NotImplementedException();
    private void AddCurrentFolderToBookmark() => throw new NotImplementedException();
    private ToolStripMenuItem MakeAddBookmarkMenuItem(string path) => throw new NotImplementedException();
    private ToolStripMenuItem MakeBookmarkTransferMenuItem(List<int> targets, string label, bool copy) => throw new NotImplementedException();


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
