/*
 * Handles the main form's keyboard input and saves the window layout on close. OnKeyDown checks
 * keys through one else-if chain, so the Ctrl+Shift variants must stay ahead of the plain Ctrl
 * variants of the same key. Selection, clipboard and scroll state live in shared fields.
 * _selectedIndex, _selectedIndices and _lastClickedIndex give the base position for MoveSelection
 * and the scroll helpers. Copy and cut store file paths in _clipboardFiles and _clipboardIsCut,
 * and PasteFiles uses them later.
 */
using LorraVex.App;
using LorraVex.Archive;
using LorraVex.Index;
using LorraVex.Thumbnails;
using LorraVex.Viewer;

namespace LorraVex;

public partial class MainForm : Form
{
    // キーハンドラ
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // While IsRenaming is true, no shortcut is acted on and the key goes only to the base
        // handler.
        if (IsRenaming())
        {
            base.OnKeyDown(e);
            return;
        }

        if (e.KeyCode == Keys.Delete && _selectedIndices.Count > 0)
        {
            // Indices are sorted and any that fall outside _items are dropped. For example, a
            // selection of {5, 2, 9} with 8 items gives [2, 5].
            var indices = _selectedIndices.OrderBy(i => i).Where(i => i >= 0 && i < _items.Count).ToList();
            DeleteFiles(indices);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.F1)
        {
            using var dlg = new ShortcutHelpForm();
            dlg.ShowDialog(this);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.F2 && _selectedIndex >= 0)
        { StartRename(_selectedIndex); e.Handled = true; }
        else if (e.KeyCode == Keys.F5)           { RefreshCurrent(); e.Handled = true; }
        else if (e.KeyCode == Keys.Enter && _selectedIndex >= 0)
        { OnItemActivate(_selectedIndex); e.Handled = true; }
        else if (e.KeyCode == Keys.Back || (e.KeyCode == Keys.Escape && (_viewer == null || _viewer.IsDisposed)))
        { NavigateUp(); e.Handled = true; }
        else if (e.KeyCode == Keys.Up && (e.Modifiers & Keys.Control) != 0)
        { NavigateUp(); e.Handled = true; }
        else if (e.KeyCode == Keys.B && (e.Modifiers & Keys.Control) != 0)
        { AddCurrentFolderToBookmark(); e.Handled = true; }
        else if (e.KeyCode == Keys.D4 && (e.Modifiers & Keys.Control) != 0 && (e.Modifiers & Keys.Shift) != 0)
        { SavePreset("4K"); e.Handled = true; }
        else if (e.KeyCode == Keys.D4 && (e.Modifiers & Keys.Control) != 0)
        { ApplyPreset("4K"); e.Handled = true; }
        else if (e.KeyCode == Keys.F && (e.Modifiers & Keys.Control) != 0 && (e.Modifiers & Keys.Shift) != 0)
        { SavePreset("FHD"); e.Handled = true; }
        else if (e.KeyCode == Keys.F && (e.Modifiers & Keys.Control) != 0)
        { ApplyPreset("FHD"); e.Handled = true; }
        // 全選択 (Ctrl+A)
        else if (e.KeyCode == Keys.A && (e.Modifiers & Keys.Control) != 0)
        { SelectAll(); e.Handled = true; }
        // コピー (Ctrl+C)
        else if (e.KeyCode == Keys.C && (e.Modifiers & Keys.Control) != 0 && _selectedIndices.Count > 0)
        {
            // Paths are stored rather than indices, in the same sorted and filtered order used for
            // delete.
            _clipboardFiles = _selectedIndices.OrderBy(i => i).Where(i => i >= 0 && i < _items.Count).Select(i => _items[i].Path).ToList();
            _clipboardIsCut = false;
            HighlightThumb(-1, true);
            // Inside an archive, the status text says the copied entries are extracted when
            // pasted.
            SetStatus(InZip ? $"{_clipboardFiles.Count}件をコピー（貼り付け先で取り出されます）" : $"{_clipboardFiles.Count}件をコピー");
            e.Handled = true;
        }
        // 切り取り (Ctrl+X)
        else if (e.KeyCode == Keys.X && (e.Modifiers & Keys.Control) != 0 && _selectedIndices.Count > 0)
        {
            // Cut is refused inside an archive. This early return skips base.OnKeyDown.
            if (InZip)
            {
                RejectIfInZip();
                e.Handled = true;
                return;
            }
            _clipboardFiles = _selectedIndices.OrderBy(i => i).Where(i => i >= 0 && i < _items.Count).Select(i => _items[i].Path).ToList();
            _clipboardIsCut = true;
            HighlightThumb(-1, true);
            SetStatus($"{_clipboardFiles.Count}件を切り取り");
            e.Handled = true;
        }
        // 貼り付け (Ctrl+V)
        else if (e.KeyCode == Keys.V && (e.Modifiers & Keys.Control) != 0)
        {
            // Paste does not need a selection, because it works from the stored clipboard paths.
            PasteFiles();
            e.Handled = true;
        }
        // Ctrl+Left: 戻る
        else if (e.KeyCode == Keys.Left  && (e.Modifiers & Keys.Control) != 0) { NavigateBack();   e.Handled = true; }
        // Ctrl+Right: 進む
        else if (e.KeyCode == Keys.Right && (e.Modifiers & Keys.Control) != 0) { NavigateForward(); e.Handled = true; }
        // Ctrl+Home: 最上部へ
        else if (e.KeyCode == Keys.Home && (e.Modifiers & Keys.Control) != 0) { ScrollToTop(); e.Handled = true; }
        // Ctrl+End: 最下部へ
        else if (e.KeyCode == Keys.End && (e.Modifiers & Keys.Control) != 0) { ScrollToBottom(); e.Handled = true; }
        else if (e.KeyCode == Keys.Left  || e.KeyCode == Keys.Right ||
         e.KeyCode == Keys.Up    || e.KeyCode == Keys.Down)
        { MoveSelection(e.KeyCode, (e.Modifiers & Keys.Shift) != 0); e.Handled = true; }

        // The base handler runs for every key that reaches here, including keys already marked
        // handled.
        base.OnKeyDown(e);
    }

    private void ScrollToTop()
    {
        // Clearing the saved restore offset keeps it from overriding this jump.
        _restoreScrollY = 0;
        _pendingScrollToBottom = false;  // 別操作で末尾スクロールを中止
        _thumbPanel.AutoScrollPosition = new Point(0, 0);
        // With nothing selected, the next arrow key starts from the first item, because
        // MoveSelection falls back to _lastClickedIndex.
        if (_selectedIndices.Count == 0 && _items.Count > 0)
            _lastClickedIndex = 0;
    }

    private void ScrollToBottom()
    {
        if (_items.Count == 0) return;
        _restoreScrollY = 0;
        // The index of the last item, used as the scroll target and as the fallback base for arrow
        // keys.
        int lastIdx = _items.Count - 1;

        // 全件読み込み済みにしてから末尾アイテムにスクロール
        if (Thread.VolatileRead(ref _loadedUpto) < _items.Count)
            Interlocked.Exchange(ref _loadedUpto, _items.Count);

        // 末尾アイテムが存在すれば即座にスクロール、なければペンディングスクロールを予約
        if (_thumbMap.TryGetValue(lastIdx, out var pb) && !pb.IsDisposed && pb.Parent != null)
        {
            _pendingScrollToBottom = false;
            // Scrolling the parent container brings the whole thumbnail cell into view, not just
            // the image.
            _thumbPanel.ScrollControlIntoView(pb.Parent);
        }
        else
        {
            _pendingScrollToBottom = true;
        }

        // As in ScrollToTop, this sets the base for the next arrow key when nothing is selected.
        if (_selectedIndices.Count == 0)
            _lastClickedIndex = lastIdx;
    }

    private void MoveSelection(Keys key, bool extend = false)
    {
        if (_items.Count == 0) return;

        // 基準位置：選択中なら selectedIndex、なければ lastClicked か 先頭
        int cur;
        if (_selectedIndex >= 0)
            cur = _selectedIndex;
        else if (_lastClickedIndex >= 0 && _lastClickedIndex < _items.Count)
            cur = _lastClickedIndex;
        else
            cur = 0;

        // When nothing is selected, the first arrow press only selects the base position and does
        // not move.
        if (_selectedIndex < 0)
        {
            // 未選択なら基準位置を選択するだけ
            SelectThumb(Math.Max(0, Math.Min(_items.Count - 1, cur)), ctrl: false, shift: false, scrollIntoView: true);
            return;
        }

        // Up and Down move by one full row, so the step equals the column count.
        int cols = ThumbColumns();

        int newIdx = cur;
        switch (key)
        {
            case Keys.Left:  newIdx = cur - 1;      break;
            case Keys.Right: newIdx = cur + 1;      break;
            case Keys.Up:    newIdx = cur - cols;    break;
            case Keys.Down:  newIdx = cur + cols;    break;
        }

        // Indices are linear, so Left and Right wrap across rows, and the result is clamped to the
        // list. For example, with 10 items and 4 columns, Down from 8 gives 12, which clamps to 9.
        newIdx = Math.Max(0, Math.Min(_items.Count - 1, newIdx));
        // The Shift state passes through so that Shift+arrow extends the selection.
        SelectThumb(newIdx, ctrl: false, shift: extend, scrollIntoView: true);
    }

    // 終了時の保存
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _suppressSplitterSave = true;  // 破棄中のSplitterMoved保存を防ぐ
        // Thumbnail work is cancelled before the cache is disposed.
        _thumbCts?.Cancel();
        ThumbnailCache.DisposeAll();
        AppSettings.WindowMaximized = WindowState == FormWindowState.Maximized;
        // Location and size are stored only in the normal state, so maximized or minimized bounds
        // never overwrite them.
        if (WindowState == FormWindowState.Normal)
        {
            AppSettings.WindowLocation = Location;
            AppSettings.WindowSize     = Size;
        }
        AppSettings.LeftPaneWidth = _splitMain.SplitterDistance;
        try
        {
            // A positive saved height takes priority over the live splitter distance. Any
            // exception from reading the splitter is ignored, so the save still happens.
            if (_bookmarkSplitHeightSaved > 0)
                AppSettings.BookmarkSplitHeight = _bookmarkSplitHeightSaved;
            else
                AppSettings.BookmarkSplitHeight = _splitLeft.SplitterDistance;
        }
        catch { }
        // Settings are written once, after all values have been assigned.
        AppSettings.Save();
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }
}
