/*
 * Holds the main window's fields and the core of browsing. The constructor loads the settings,
 * builds the UI and restores the window, then opens the start folder once Load fires. LoadFolder
 * resets the selection and search, updates history and autocomplete, and hands the path to
 * BeginLoad. MakeThumbBox builds each thumbnail and wires up selection, activation, the context
 * menu and drag. Selection is a set of indices into _items, and _thumbMap maps those indices to
 * picture boxes. ThumbFlowPanel and ToolbarTextBox change layout only when running under Mono.
 */
namespace LorraVex;

public partial class MainForm : Form
{
    private System.ComponentModel.IContainer? components = null;

    // ─── 画面部品（InitializeComponent で作る） ───────────────────────────────
    private StatusStrip _statusStrip;
    private ToolStripStatusLabel _lblStatus, _lblRight;
    private ToolStripProgressBar _progress;
    private ToolStrip _toolbar, _toolbar2;
    private ToolStripTextBox _txtPath, _txtSearch;
    private ToolStripButton _btnNavBack, _btnNavForward, _btnNavUp, _btnHome, _btnRefresh, _btnSearchClear;
    private ToolStripButton _btnSortNameAsc, _btnSortNameDesc, _btnSortDateDesc, _btnSortDateAsc, _btnSortSizeDesc, _btnSortSizeAsc;
    private ToolStripButton _btnShowFileName, _btnShowExtension, _btnShowFolders, _btnShowShortcuts, _btnShowVideos, _btnShowImages, _btnShowHidden, _btnSettings;
    private ToolStripLabel _lblThumbTitle;
    private TrackBar _trkThumb;
    private ToolStripControlHost _trkThumbHost;
    private FlowLayoutPanel _thumbPanel;
    private Panel _pnlBookmark, _pnlTree;
    private Label _lblBookmarkTitle, _lblTreeTitle;
    private TreeView _bookmarkTree, _folderTree;
    private SplitContainer _splitLeft, _splitMain;
    private Font _fnameFont;

    // ─── 一覧と選択 ───────────────────────────────────────────────────────
    private string? _currentFolder;
    /// <summary>
    /// This is the current listing in display order. The selection fields below are indices into
    /// it, and LoadFolder resets them.
    /// </summary>
    private List<FolderItem> _items = new();
    private readonly Dictionary<int, PictureBox> _thumbMap = new();
    private readonly HashSet<int> _selectedIndices = new();
    private int _selectedIndex = -1;
    private int _lastClickedIndex = -1;
    /// <summary>
    /// Navigating with pushHistory pushes the previous folder onto the back stack and empties the
    /// forward stack.
    /// </summary>
    private readonly Stack<string> _navHistory = new();
    private readonly Stack<string> _navForward = new();
    private ViewerForm _viewer;
    private ContextMenuStrip? _thumbMenu;

    // ─── 読み込み ─────────────────────────────────────────────────────────
    private CancellationTokenSource _cts = new();
    private CancellationTokenSource? _thumbCts;
    private System.Windows.Forms.Timer? _uiTimer, _scrollTimer;
    private int _loadedUpto;
    private int _restoreScrollY;
    private int _pendingSelectIndex = -1;
    private int _ensureVisibleIndex = -1;
    private bool _pendingScrollToBottom;
    private bool _displayBatchActive;
    private string? _pendingRenamePath;
    private string? _selectAfterLoadPath;
    private string? _statusAfterLoad;

    // ─── クリップボード・レイアウト ────────────────────────────────────────
    private List<string>? _clipboardFiles;
    private bool _clipboardIsCut;
    private bool _suppressSplitterSave;
    private int _bookmarkSplitHeightSaved;

    public MainForm()
    {
        AppSettings.Load();
        // The orphaned-cache cleanup runs right after the settings load and before any UI is
        // built.
        if (AppSettings.ClearOrphanedCacheOnStartup) ThumbnailCache.ClearOrphaned();
        _fnameFont = new Font("Meiryo UI", AppSettings.FileNameFontSize);
        InitializeComponent();
        StartPosition = FormStartPosition.Manual;
        Location = AppSettings.WindowLocation;
        Size     = AppSettings.WindowSize;
        if (AppSettings.WindowMaximized) WindowState = FormWindowState.Maximized;
        // The saved size is clamped because an out-of-range Value throws. The handler is then
        // called directly, since ValueChanged does not fire when the value is unchanged.
        _trkThumb.Value = Math.Max(_trkThumb.Minimum, Math.Min(_trkThumb.Maximum, AppSettings.ThumbnailSize));
        TrkThumb_ValueChanged(_trkThumb, EventArgs.Empty);
        UpdateSortButtons(AppSettings.SortMode);
        BuildBookmarkTree();
        UpdateViewButtons();
        ApplyFontSize();
        // サムネイル欄のキーはフォームのキーハンドラへ（矢印キーも入力キーとして受ける）
        _thumbPanel.PreviewKeyDown += (s, e) => e.IsInputKey = true;
        _thumbPanel.KeyDown += (s, e) => OnKeyDown(e);
        // 検索のクリアボタンが出入りしたらアドレス欄の幅を取り直す
        _btnSearchClear.VisibleChanged += (s, e) => LayoutToolbarPathBox();
        // アドレスバーの補完候補はフォルダの履歴
        _txtPath.AutoCompleteMode   = AutoCompleteMode.SuggestAppend;
        _txtPath.AutoCompleteSource = AutoCompleteSource.CustomSource;
        // The splitter distances are set in Load, once the form has its real size. An out-of-range
        // saved value throws, and the empty catch leaves the default split.
        Load += (s, e) =>
        {
            try
            {
                _splitMain.SplitterDistance = AppSettings.LeftPaneWidth;
                _splitLeft.SplitterDistance = AppSettings.BookmarkSplitHeight;
            }
            catch { }
            OpenStartFolder();
        };
    }

    /// <summary>固定フォルダ → 前回のフォルダ → ピクチャ（NavigateHome）の順に開く。</summary>
    private void OpenStartFolder()
    {
        // Both the fixed-folder case and a missing LastFolder go to NavigateHome. Only an existing
        // LastFolder is opened here, when fixed mode is off or its folder is missing.
        bool useFixed = AppSettings.StartupMode == StartupFolderMode.FixedFolder && Directory.Exists(AppSettings.FixedFolder);
        if (useFixed || !Directory.Exists(AppSettings.LastFolder)) { NavigateHome(); return; }
        ExpandTreeToFolder(AppSettings.LastFolder);
        LoadFolder(AppSettings.LastFolder, pushHistory: false);
    }

    private void LoadFolder(string path, bool pushHistory)
    {
        // Reloading the current folder does not add a history entry.
        if (pushHistory && _currentFolder != null && _currentFolder != path)
        {
            _navHistory.Push(_currentFolder);
            _navForward.Clear();
        }
        // 同じフォルダの読み直しはスクロール位置を保つ
        _restoreScrollY = path == _currentFolder ? -_thumbPanel.AutoScrollPosition.Y : 0;
        _selectedIndices.Clear();
        _selectedIndex = _lastClickedIndex = -1;
        _pendingSelectIndex = _ensureVisibleIndex = -1;
        _pendingScrollToBottom = false;
        // The search is cleared only when moving to a different folder, so a refresh keeps the
        // filter.
        if (path != _currentFolder && _searchText.Length > 0)
        {
            _searchText = _txtSearch.Text = "";
            _btnSearchClear.Visible = false;
        }
        // 前のフォルダの先読みは止める
        _thumbCts?.Cancel();
        // The cancelled source is dropped so that the next preload creates a fresh one.
        _thumbCts = null;
        _txtPath.Text = path;
        AppSettings.AddFolderHistory(path);
        _txtPath.AutoCompleteCustomSource.Clear();
        // The autocomplete list is rebuilt from the full folder history on every navigation.
        _txtPath.AutoCompleteCustomSource.AddRange(AppSettings.FolderHistory.ToArray());
        BeginLoad(path);

        // 上の階層へ戻ったときは来たフォルダ（zip）を選択する
        if (_selectAfterLoadPath != null)
        {
            // The path is looked up in _items right after BeginLoad returns. A miss gives -1 and
            // leaves nothing selected.
            int idx = IndexOfItem(_selectAfterLoadPath);
            _selectAfterLoadPath = null;
            if (idx >= 0)
            {
                SelectThumb(idx, scrollIntoView: true);
                // The index is also kept in _pendingSelectIndex, which the reset near the top of
                // LoadFolder had cleared.
                _pendingSelectIndex = idx;
            }
        }
        _btnNavBack.Enabled    = _navHistory.Count > 0;
        _btnNavForward.Enabled = _navForward.Count > 0;
    }

    private int IndexOfItem(string path) =>
        _items.FindIndex(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each thumbnail takes size + 8 pixels: the wrapper's size + 2 plus a margin of 3 on each
    /// side. A panel 1000 wide with size 160 fits 1000 / 168 = 5 columns, and a narrow panel still
    /// gets 1.
    /// </summary>
    private int ThumbColumns() => Math.Max(1, _thumbPanel.ClientSize.Width / (AppSettings.ThumbnailSize + 8));

    private static Bitmap ScaleToFit(Bitmap bmp, int size) => ThumbnailCache.ScaleToFit(bmp, size);

    /// <summary>1 件分のサムネイル（PictureBox・選択マーク・ファイル名）を包むパネル。</summary>
    private Panel MakeThumbBox(int index, int size, Bitmap? img)
    {
        var item = _items[index];
        bool selected = _selectedIndices.Contains(index);
        // The wrapper leaves a 1-pixel border around the picture box and a 20-pixel strip below it
        // for the name.
        var wrapper = new Panel { Tag = index, Size = new Size(size + 2, size + 22), Margin = new Padding(3), BackColor = Color.FromArgb(22, 22, 22) };
        var pb = new PictureBox
        {
            Bounds    = new Rectangle(1, 1, size, size),
            SizeMode  = PictureBoxSizeMode.CenterImage,
            Image     = img,
            BackColor = selected ? Color.FromArgb(40, 60, 110) : GetBgColor(index),
        };
        // The "chk" and "fname" Tag strings mark these children apart from the picture box, which
        // has no Tag.
        var chk = new Panel { Tag = "chk", Bounds = new Rectangle(5, 5, 14, 14), BackColor = Color.FromArgb(91, 141, 239), Visible = selected };
        var lbl = new Label
        {
            Tag       = "fname",
            Text      = ThumbLabelText(item),
            Bounds    = new Rectangle(0, size + 2, size + 2, 20),
            ForeColor = GetNameColor(item.Kind),
            Font      = _fnameFont,
            TextAlign = ContentAlignment.TopCenter,
            AutoEllipsis = true,
            Visible   = AppSettings.ShowFileName,
        };
        // The check mark is added first, which puts it at the top of the z-order, above the
        // picture box.
        wrapper.Controls.Add(chk);
        wrapper.Controls.Add(pb);
        wrapper.Controls.Add(lbl);
        _thumbMap[index] = pb;

        // downAt is shared by the handlers of all three controls. It is in the coordinates of
        // whichever control received the press.
        Point downAt = Point.Empty;
        foreach (Control c in new Control[] { wrapper, pb, lbl })
        {
            c.MouseDown += (s, e) =>
            {
                downAt = e.Location;
                if (e.Button == MouseButtons.Left && e.Clicks >= 2)
                    BeginInvoke(new Action(() => OnItemActivate(index)));
                else if (e.Button == MouseButtons.Left)
                    SelectThumb(index, (ModifierKeys & Keys.Control) != 0, (ModifierKeys & Keys.Shift) != 0, scrollIntoView: false);
                else if (e.Button == MouseButtons.Right && !_selectedIndices.Contains(index))
                    SelectThumb(index, scrollIntoView: false);
            };
            c.MouseUp += (s, e) =>
            {
                if (e.Button == MouseButtons.Right) ShowThumbContextMenu((Control)s!, e.Location, index);
            };
            // ドラッグ元: 選択中の項目をファイルとして渡す（フォルダツリー・ブックマークへ移動/コピー）
            c.MouseMove += (s, e) =>
            {
                if (e.Button != MouseButtons.Left || InZip) return;
                var drag = SystemInformation.DragSize;
                // The drag starts only once the pointer moves past the system drag size on either
                // axis. Nothing inside a zip can be dragged.
                if (Math.Abs(e.X - downAt.X) < drag.Width && Math.Abs(e.Y - downAt.Y) < drag.Height) return;
                // Indices past the end of _items are skipped, in case the selection outlived a
                // change to the list.
                var paths = _selectedIndices.Where(i => i < _items.Count).Select(i => _items[i].Path).ToArray();
                if (paths.Length > 0)
                    DoDragDrop(new DataObject(DataFormats.FileDrop, paths), DragDropEffects.Copy | DragDropEffects.Move);
            };
        }
        return wrapper;
    }

    /// <summary>サムネイルの無い所のクリック: 左は選択解除、右は貼り付けメニュー。</summary>
    private void ThumbPanel_MouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            _selectedIndices.Clear();
            _selectedIndex = -1;
            HighlightThumb(-1, false);
            UpdateStatusBar();
        }
        else if (e.Button == MouseButtons.Right && !InZip)
        {
            var menu = new ContextMenuStrip();
            // Paste is disabled while the internal clipboard list is null or empty.
            var paste = new ToolStripMenuItem("貼り付け (Ctrl+V)") { Enabled = _clipboardFiles != null && _clipboardFiles.Count > 0 };
            paste.Click += (s, ev) => DoPaste();
            menu.Items.Add(paste);
            menu.Items.Add("更新 (F5)", null, (s, ev) => RefreshCurrent());
            menu.Show(_thumbPanel, e.Location);
        }
    }

    private void SetStatus(string text) => _lblStatus.Text = text;

    /// <summary>一覧の読み直しが終わっても残す操作結果。</summary>
    private void SetStatusAfterLoad(string text) => SetStatus(_statusAfterLoad = text);

    private void UpdateStatusBar()
    {
        _lblRight.Text = _selectedIndices.Count > 0
            ? $"{_selectedIndices.Count} 件選択 / {_items.Count} 件"
            : $"{_items.Count} 件";
    }

    private void SetProgress(int done, int total)
    {
        // The maximum is kept at least 1, and the value is clamped into range: done 12 of total 10
        // shows a full bar. A total of 0 hides the bar.
        _progress.Maximum = Math.Max(1, total);
        _progress.Value   = Math.Max(0, Math.Min(done, _progress.Maximum));
        _progress.Visible = total > 0;
    }

    private void HideProgress() => _progress.Visible = false;

    /// <summary>
    /// This is recomputed from _currentFolder on every read.
    /// </summary>
    private bool InZip => ZipBrowser.IsZipPath(_currentFolder);

    /// <summary>zip の中では変更できない。拒否したら true。</summary>
    private bool RejectIfInZip()
    {
        // The message is shown and the method returns true, so the calling command stops without
        // changing anything.
        if (!InZip) return false;
        MessageBox.Show("zipの中身は読み取り専用です。", "MIB", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }
}

/// <summary>
/// サムネイル欄。Mono の FlowLayoutPanel はレイアウトのたびに子を先頭の位置に並べ直してスクロールを失うので、
/// Mono では先頭に戻してからレイアウトし、元のスクロール位置に戻す（.NET ではそのまま）。
/// </summary>
internal class ThumbFlowPanel : FlowLayoutPanel
{
    /// <summary>
    /// Mono is detected once, by checking whether the Mono.Runtime type exists.
    /// </summary>
    internal static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;
    private bool _relayout;

    protected override void OnLayout(LayoutEventArgs levent)
    {
        int y = VerticalScroll.Value;
        // The workaround is skipped when not on Mono, when already at the top, or on re-entry.
        // Setting AutoScrollPosition triggers another layout, and _relayout passes that one
        // straight to the base.
        if (!IsMono || _relayout || y == 0) { base.OnLayout(levent); return; }
        _relayout = true;
        try
        {
            // The panel is scrolled to the top, laid out there, and then scrolled back to the
            // saved offset y.
            AutoScrollPosition = Point.Empty;
            base.OnLayout(levent);
            AutoScrollPosition = new Point(0, y);
        }
        finally { _relayout = false; }
    }
}

/// <summary>
/// ツールバーの入力欄。Mono のツールバーは AutoSize = false の項目も推奨サイズ（文字の幅）で並べるので、
/// Mono では設定した幅を推奨サイズとして返す（.NET ではそのまま）。
/// </summary>
internal class ToolbarTextBox : ToolStripTextBox
{
    /// <summary>
    /// Under Mono, with AutoSize off, this returns the current Size, so a width assigned in code is
    /// kept rather than replaced by the text's width.
    /// </summary>
    public override Size GetPreferredSize(Size constrainingSize) =>
        ThumbFlowPanel.IsMono && !AutoSize ? Size : base.GetPreferredSize(constrainingSize);
}
