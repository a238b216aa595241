/*
 * Applies the settings dialog and runs the background thumbnail preload. ShowPreloadProgress
 * starts one thread-pool worker while _thumbCts is null and, on each later call, reads that
 * worker's counters into the status bar.
 */
namespace LorraVex;

public partial class MainForm : Form
{
    // サムネイルの先読み（PreloadAllThumbnails）の進み具合
    private int _preloadDone, _preloadTotal;

    private void BtnSettings_Click(object? sender, EventArgs e)
    {
        using var dlg = new SettingsForm();
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        AppSettings.Save();
        // A new Font is built because a Font's size cannot be changed in place.
        _fnameFont = new Font(_fnameFont.FontFamily, AppSettings.FileNameFontSize);
        ApplyFontSize();
        Reload(keepScroll: true);
    }

    /// <summary>
    /// 最初の表示が終わったら、残りの画像のサムネイルを裏でディスクキャッシュに作る（表示中の読み込みの間は待つ）。
    /// 先読み中はその進み具合をステータスバーに出して true を返す。
    /// </summary>
    private bool ShowPreloadProgress()
    {
        if (!AppSettings.PreloadAllThumbnails) return false;
        if (_thumbCts == null)
        {
            // Only images after _loadedUpto are preloaded; once _thumbCts is set, later calls just
            // report progress.
            var paths = _items.Skip(_loadedUpto).Where(i => i.Kind == ItemKind.Image).Select(i => i.Path).ToList();
            var cts = _thumbCts = new CancellationTokenSource();
            _preloadDone  = 0;
            _preloadTotal = paths.Count;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                foreach (string p in paths)
                {
                    while (_displayBatchActive && !cts.IsCancellationRequested) Thread.Sleep(50);
                    if (cts.IsCancellationRequested) return;
                    ThumbnailCache.Preload(p);
                    // The worker increments with Interlocked and the UI thread reads with
                    // VolatileRead, so the count is shared without a lock.
                    Interlocked.Increment(ref _preloadDone);
                }
            });
        }
        int done = Thread.VolatileRead(ref _preloadDone);
        // Cancellation or completion restores the normal status bar and returns false.
        if (_thumbCts.IsCancellationRequested || done >= _preloadTotal) { UpdateStatusBar(); return false; }
        SetProgress(done, _preloadTotal);
        _lblRight.Text = $"先読み {done} / {_preloadTotal}";
        return true;
    }
}
