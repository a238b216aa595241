/*
 * Opens the image viewer at a clicked item. Inside a zip, the path list is every image
 * ZipImageLoader reports for that zip. Otherwise it is the current list's images in their shown
 * order. Any viewer already open is closed first.
 */
namespace LorraVex;

public partial class MainForm : Form
{
    /// <summary>一覧の画像を並び順のまま、選んだ画像からビューアで開く（zip の中なら zip の画像すべて）。</summary>
    private void OpenViewer(int idx)
    {
        if (idx < 0 || idx >= _items.Count) return;
        var paths = ZipBrowser.TryParse(_currentFolder!, out var zipFile, out _)
            ? ZipImageLoader.GetImagePaths(zipFile)
            : _items.Where(i => i.Kind == ItemKind.Image).Select(i => i.Path).ToList();
        int start = paths.FindIndex(p => string.Equals(p, _items[idx].Path, StringComparison.OrdinalIgnoreCase));
        // The clicked path is matched case-insensitively; if it is not in the list, no viewer
        // opens.
        if (start < 0) return;
        if (_viewer != null && !_viewer.IsDisposed) { _viewer.Close(); _viewer = null!; }
        _viewer = new ViewerForm(paths, start);
        // When the viewer closes, the field is cleared and the main window is activated again.
        _viewer.FormClosed += (s, e) => { _viewer = null!; Activate(); };
        _viewer.Show(this);
    }
}
