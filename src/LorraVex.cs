using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Collections.Concurrent;
using System.Windows.Forms;

namespace LorraVex;

public partial class MainForm : Form
{
    /// <summary>
    /// サムネイル表示用 WM_TIMER ループ。
    /// 画像はバックグラウンドスレッドで事前デコードして ConcurrentQueue に積み、
    /// このループのたびに最大 N 件ずつ PictureBox.Image に設定する。
    /// スクロールには Timer ベースの遅延読み込みを適用。
    /// </summary>
    private void BeginLoad(string folder, int startIndex = 0)
    {
        // 前フォルダのタイマー・スレッドを完全に止める
        _uiTimer?.Stop();
        _uiTimer?.Dispose();
        _uiTimer = null;
        _scrollTimer?.Stop();
        _scrollTimer?.Dispose();
        _scrollTimer = null;
        // Cancel must come before the rebuild so the old worker stops enqueueing into the panel
        // being cleared.
        try { _cts.Cancel(); } catch { }

        _currentFolder = folder;
        if (startIndex == 0)
            _items = DirectoryScanner.Scan(folder, includeAllFiles: false, SortOrder.Name);
        // 検索中は名前に検索語を含むものだけ
        if (startIndex == 0 && _searchText.Length > 0)
            _items = _items.Where(i => i.Name.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

        // 開始位置以降のサムネイルを破棄して再構築
        _thumbPanel.SuspendLayout();
        // Controls without an int Tag are removed too; only thumbnails before startIndex survive
        // for an incremental reload.
        foreach (Control ctrl in _thumbPanel.Controls.Cast<Control>().Where(c => c.Tag is not int t || t >= startIndex).ToArray())
        {
            _thumbPanel.Controls.Remove(ctrl);
            ctrl.Dispose();
        }
        foreach (int key in _thumbMap.Keys.Where(k => k >= startIndex).ToArray())
            _thumbMap.Remove(key);
        if (startIndex == 0)
            _thumbPanel.AutoScrollPosition = new Point(0, 0);
        // Layout is not forced here; the first tick resumes with layout once boxes are added.
        _thumbPanel.ResumeLayout(performLayout: false);

        // Each load gets a fresh token captured in cts; closures from an earlier load keep their
        // own cancelled token and stop on their next check.
        _cts = new CancellationTokenSource();
        var cts    = _cts;
        var files  = _items.ToArray();
        int total  = files.Length;
        int size   = AppSettings.ThumbnailSize;

        int itemW  = size + 8;
        int itemH  = size + 28;
        int cols   = Math.Max(1, _thumbPanel.ClientSize.Width / itemW);
        int rows   = Math.Max(1, _thumbPanel.ClientSize.Height / itemH + 1);

        var pendingImages = new ConcurrentQueue<(int Index, Bitmap? Img)>();
        int done = startIndex;
        int lastScrollY = -_thumbPanel.AutoScrollPosition.Y;
        bool batchWasDone = false;
        // Initial window: rows*4 screen-heights of rows, rounded to whole rows. E.g. startIndex 0,
        // cols 5, rows 4 gives 80 items; startIndex 23 gives (4+16)*5 = 100.
        _loadedUpto = Math.Min(total, (startIndex / cols + rows * 4) * cols);

        SetProgress(0, total);
        UpdateStatusBar();

        // ---- バックグラウンドスレッド ----
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // 画像読み込みをサムネイルサイズに合わせて 1 件分デコード
            Func<FolderItem, Bitmap?> decodeItem = item =>
            {
                Bitmap? bmp = null;

                if (item.Kind == ItemKind.Image)
                {
                    bmp = ThumbnailCache.Get(item.Path);
                }
                else if (item.Kind == ItemKind.Folder)
                {
                    if (!ZipBrowser.IsZipPath(item.Path))
                    {
                        bmp = WindowsThumbnailProvider.GetThumbnail(item.Path, AppSettings.ThumbnailSize, true);
                        if (bmp == null)
                            bmp = ThumbnailCache.GetFolderPreview(item.Path);
                    }
                }
                else if (item.Kind == ItemKind.Zip)
                {
                    bmp = ThumbnailCache.GetZipPreview(item.Path);
                }
                else if (item.Kind == ItemKind.Shortcut)
                {
                    var target = ResolveLnk(item.Path);
                    if (!string.IsNullOrEmpty(target) && target.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && File.Exists(target))
                        bmp = ThumbnailCache.GetZipPreview(target);
                    if (bmp == null)
                        bmp = GetShortcutIcon(item.Path, size);
                }
                else if (item.Kind == ItemKind.Other &&
                         Path.GetExtension(item.Path).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
                {
                    // 動画ファイルは Windows Shell から取得
                    bmp = WindowsThumbnailProvider.GetThumbnail(item.Path, AppSettings.ThumbnailSize, false);
                }

                if (bmp == null) return null;
                // The source bitmap may be shared through the cache, so scaling holds its lock to
                // avoid concurrent GDI+ access.
                lock (bmp)
                    return ScaleToFit(bmp, size);
            };

            try
            {
                int i = startIndex;
                while (!cts.IsCancellationRequested)
                {
                    // The worker only decodes below _loadedUpto; the scroll timer raises it, so
                    // idle waits are polling rather than blocking.
                    if (i >= Thread.VolatileRead(ref _loadedUpto))
                    {
                        Thread.Sleep(50);
                        continue;
                    }

                    // キューが一定量溜まるまで待つ（UI スレッドへの詰まりすぎ防止）
                    while (pendingImages.Count >= 50 && !cts.IsCancellationRequested)
                        Thread.Sleep(10);

                    if (cts.IsCancellationRequested) break;

                    var bmp = decodeItem(files[i]);
                    // done counts decoded items, including null results, so the batch-complete
                    // test compares it with _loadedUpto even when nothing is shown.
                    Interlocked.Increment(ref done);
                    // A bitmap decoded after cancellation is disposed here, because no tick will
                    // dequeue it once the token is cancelled.
                    if (cts.IsCancellationRequested) { bmp?.Dispose(); break; }

                    pendingImages.Enqueue((i, bmp));
                    i++;
                }
            }
            catch (OperationCanceledException) { }
            // Once cancelled no tick dequeues again, so what is left in the queue is disposed here.
            while (cts.IsCancellationRequested && pendingImages.TryDequeue(out var q)) q.Img?.Dispose();
        });

        // ---- UI タイマー ----
        int restoreStall = 0, restoreLastY = 0;
        _uiTimer = new System.Windows.Forms.Timer { Interval = 100 };
        _uiTimer.Tick += (_, _) =>
        {
            if (cts.IsCancellationRequested) { _uiTimer?.Stop(); return; }

            // スクロール位置変化を監視してタイマーリセット（スクロール停止まで更新止め）
            int curScrollY = -_thumbPanel.AutoScrollPosition.Y;
            if (curScrollY != lastScrollY)
            {
                lastScrollY = curScrollY;
                _scrollTimer?.Stop();
                _scrollTimer?.Dispose();
                // Every scroll change restarts a 300 ms timer, so loading is extended only after
                // scrolling has paused.
                _scrollTimer = new System.Windows.Forms.Timer { Interval = 300 };
                _scrollTimer.Tick += (_, _) =>
                {
                    _scrollTimer?.Stop();
                    _scrollTimer?.Dispose();
                    _scrollTimer = null;
                    int scrollY = -_thumbPanel.AutoScrollPosition.Y;
                    // One row of margin above the first visible row; the window only grows, never
                    // shrinks, so scrolling up reloads nothing.
                    int firstVisible = Math.Max(0, scrollY / itemH - 1);
                    int want = Math.Min(total, (firstVisible + rows * 4) * cols);
                    if (want > Thread.VolatileRead(ref _loadedUpto))
                        Interlocked.Exchange(ref _loadedUpto, want);
                };
                _scrollTimer.Start();
            }

            // While a scroll position is being restored, the tick runs by time (12 ms) instead of
            // 10 items, so the panel grows tall enough quickly.
            bool fastRestore = _restoreScrollY > 0;
            var sw = Stopwatch.StartNew();
            int processed = 0;
            // 描画を一時停止して一括適用（フラッシュ防止）
            _thumbPanel.SuspendLayout();
            try
            {
                while (pendingImages.TryDequeue(out var p))
                {
                    if (cts.IsCancellationRequested) { p.Img?.Dispose(); break; }

                    if (_thumbMap.ContainsKey(p.Index))
                    {
                        if (_thumbMap.TryGetValue(p.Index, out var pb) && !pb.IsDisposed)
                        {
                            var oldImg = pb.Image;
                            // A queued image for an index that already has a box replaces its
                            // image; the old one is disposed after the swap so the box never holds
                            // a disposed image.
                            pb.Image = p.Img!;
                            oldImg?.Dispose();
                        }
                    }
                    else
                    {
                        var box = MakeThumbBox(p.Index, size, p.Img);
                        _thumbPanel.Controls.Add(box);
                    }
                    processed++;
                    if (fastRestore ? sw.ElapsedMilliseconds >= 12 : processed >= 10) break;
                }
            }
            finally { _thumbPanel.ResumeLayout(true); }

            // サムネイル高さ確定後のスクロール位置復元
            if (_restoreScrollY > 0 && processed > 0)
            {
                _thumbPanel.AutoScrollPosition = new Point(0, _restoreScrollY);
                int actualY = -_thumbPanel.AutoScrollPosition.Y;
                if (actualY >= _restoreScrollY)
                {
                    _restoreScrollY = 0;
                }
                else
                {
                    // Restore gives up after 20 ticks without progress, e.g. when the folder is
                    // shorter than the saved position.
                    restoreStall = actualY <= restoreLastY ? restoreStall + 1 : 0;
                    restoreLastY = actualY;
                    if (restoreStall >= 20) _restoreScrollY = 0;
                }
                // Programmatic scrolling updates lastScrollY so the next tick does not read it as
                // a user scroll and restart the scroll timer.
                lastScrollY = actualY; // スクロールタイマー誤発火防止
            }

            // 画像到着ごとに追随して対象サムネイルが見切れないようにする
            if (_ensureVisibleIndex >= 0 && _restoreScrollY == 0)
            {
                if (_thumbMap.TryGetValue(_ensureVisibleIndex, out var ev) && !ev.IsDisposed && ev.Parent != null)
                {
                    var cell = ev.Parent;
                    // cell が既に可視範囲内ならスクロール不要
                    if (cell.Top >= 0 && cell.Bottom <= _thumbPanel.ClientSize.Height)
                        _ensureVisibleIndex = -1;
                    else
                    {
                        _thumbPanel.ScrollControlIntoView(cell);
                        lastScrollY = -_thumbPanel.AutoScrollPosition.Y;
                    }
                }
                else
                    _ensureVisibleIndex = -1;
            }

            // スクロール位置が設定されたらサムネ追加のたびにスクロールを末尾へ追随させる
            if (_pendingScrollToBottom && processed > 0)
            {
                _thumbPanel.AutoScrollPosition = new Point(0, _thumbPanel.DisplayRectangle.Height);
                lastScrollY = -_thumbPanel.AutoScrollPosition.Y;
            }

            // サムネイルが揃ったらペンディングのハイライトを適用
            if (_pendingSelectIndex >= 0 && _thumbMap.ContainsKey(_pendingSelectIndex))
            {
                int idx = _pendingSelectIndex;
                _pendingSelectIndex = -1;
                HighlightThumb(idx, scroll: true);
            }

            // リネームペンディング
            if (_pendingRenamePath != null)
            {
                // Lookup by path, since indices can change after a rename; the request waits until
                // that thumbnail exists.
                int targetIdx = IndexOfItem(_pendingRenamePath);
                if (targetIdx >= 0 && _thumbMap.ContainsKey(targetIdx))
                {
                    _pendingRenamePath = null;
                    SelectThumb(targetIdx, ctrl: false, shift: false, scrollIntoView: true);
                    StartRename(targetIdx);
                }
            }

            int doneNow = Thread.VolatileRead(ref done);
            int upto = Thread.VolatileRead(ref _loadedUpto);
            // A batch is done only when every decode up to the window is counted and nothing is
            // queued for display.
            bool batchDone = doneNow >= upto && pendingImages.IsEmpty;

            _displayBatchActive = !batchDone;
            if (batchDone)
            {
                // Reaching total means the worker has nothing left; the timer stops and all
                // pending UI requests are cleared.
                if (upto >= total)
                {
                    // 全ファイル表示完了
                    _uiTimer?.Stop();
                    _uiTimer?.Dispose();
                    _uiTimer = null;
                    _restoreScrollY      = 0;
                    _pendingRenamePath   = null;
                    _pendingSelectIndex  = -1;
                    _pendingScrollToBottom = false;
                    _ensureVisibleIndex  = -1;
                    if (!cts.IsCancellationRequested)
                    {
                        // 読み直しの前の操作結果があれば、一覧の件数の代わりにそれを残す
                        SetStatus(_statusAfterLoad ?? $"{total} 枚  [{Path.GetFileName(_currentFolder)}]");
                        _statusAfterLoad = null;
                        UpdateStatusBar();
                    }
                    if (!ShowPreloadProgress())
                        HideProgress();
                }
                else
                {
                    // 初回バッチ表示完了 ⇒ 残りのバックグラウンドプリロードは継続
                    if (!batchWasDone)
                    {
                        batchWasDone = true;
                        SetStatus($"{Math.Min(upto, total)} / {total} 件表示済み（スクロールで続きを読み込み）");
                    }
                    // The ensure-visible request is dropped at the end of a partial batch so it
                    // cannot pull the view when later loads arrive.
                    _ensureVisibleIndex = -1;
                    if (!ShowPreloadProgress())
                        HideProgress();
                }
            }
            else if (doneNow > 0)
            {
                // Reset so the partial-batch status is shown again after the next extension
                // completes.
                batchWasDone = false;
                SetStatus($"{doneNow} / {upto} 件読み込み中...");
                SetProgress(doneNow, upto);
            }
        };
        _uiTimer.Start();
    }

    /// <summary>
    /// Layout follows the native struct field order; strings marshal as UTF-16.
    /// </summary>
    private struct SHELLEXECUTEINFO
    {
        public int cbSize;
        public uint fMask;
        public nint hwnd;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpVerb;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpFile;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpParameters;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpDirectory;
        public int nShow;
        public nint hInstApp;
        public nint lpIDList;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpClass;
        public nint hkeyClass;
        public uint dwHotKey;
        public nint hIcon;
        public nint hProcess;
    }

    /// <summary>
    /// 260 and 14 are the fixed character buffer sizes of the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct WIN32_FIND_DATA
    {
        public uint dwFileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint dwReserved0;
        public uint dwReserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string cAlternateFileName;
    }
}

// ---- カスタム ToolStrip レンダラー ----

/// <summary>
/// ダークテーマ用レンダラー。
/// Windows 11 モダンビジュアルスタイルで発生するホバーアウトライン（緑の枠線）を抑制し、
/// 背景ハイライト（灰色）のみに切り替える。
/// </summary>
internal class DarkToolStripRenderer : ToolStripProfessionalRenderer
{
    public DarkToolStripRenderer() : base(new DarkColorTable()) { }

    /// <summary>
    /// Left empty on purpose so no border is painted.
    /// </summary>
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        // 上部の緑ライン（ツールストリップのビジュアルスタイル枠線）を抑制
    }

    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
    {
        if (e.Item is not ToolStripButton btn)
        {
            base.OnRenderButtonBackground(e);
            return;
        }

        // ボタンの背景をそのまま描画して — ビジュアルスタイルの枠線（緑）を上書きしない
        var g = e.Graphics;
        // A one-pixel inset keeps the fill inside the item bounds.
        var r = new Rectangle(1, 1, e.Item.Width - 2, e.Item.Height - 2);
        using var bg = new SolidBrush(btn.Pressed ? ColorTable.ButtonPressedHighlight
            : btn.Selected ? ColorTable.ButtonSelectedHighlight : btn.BackColor);
        g.FillRectangle(bg, r);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        // 縦線: セパレータの中央に小さな縦線を描く
        var g = e.Graphics;
        // Drawn by hand in the separator colour, 4 px in from top and bottom.
        int cx = e.Item.Width / 2;
        using var pen = new Pen(ColorTable.SeparatorDark);
        g.DrawLine(pen, cx, 4, cx, e.Item.Height - 4);
    }
}

/// <summary>
/// ダークテーマ用カラーテーブル。
/// ホバー時のモダン枠線を背景と同色にして目立たないようにする。
/// </summary>
internal class DarkColorTable : ProfessionalColorTable
{
    public override Color ToolStripGradientBegin => Color.FromArgb(0x24, 0x24, 0x24);
    public override Color ToolStripGradientMiddle=> Color.FromArgb(0x24, 0x24, 0x24);
    public override Color ToolStripGradientEnd  => Color.FromArgb(0x24, 0x24, 0x24);

    // ホバー
    public override Color ButtonSelectedHighlight => Color.FromArgb(0x46, 0x46, 0x5A);
    public override Color ButtonSelectedBorder    => Color.FromArgb(0x46, 0x46, 0x5A);

    // 押下中
    public override Color ButtonPressedHighlight => Color.FromArgb(0x32, 0x50, 0x96);
    public override Color ButtonPressedBorder    => Color.FromArgb(0x32, 0x50, 0x96);

    // セパレータ
    public override Color SeparatorDark  => Color.FromArgb(0x3C, 0x3C, 0x3C);
    public override Color SeparatorLight => Color.FromArgb(0x3C, 0x3C, 0x3C);
}

internal static class Program
{
    [STAThread]
    static void Main()
    {
        // Must be set before any window is created.
#if NET
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
