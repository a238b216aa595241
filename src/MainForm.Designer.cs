using System.Drawing;
using System.Windows.Forms;

namespace LorraVex;

public partial class MainForm : Form
{
    // ─── 対応画像拡張子 ─────────────────────────────────────────────────────
    internal static readonly string[] ImageExts = [
        ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".tif", ".webp",
    ];

    // 無効ハンドル定義（-1）
    private static readonly nint INVALID_HANDLE_VALUE = -1;

    private void InitializeComponent()
    {
        this.Text          = "LorraVex (体験版 - ブックマーク・カテゴリ数制限あり)";
        this.Size          = new Size(1400, 900);

        // アプリケーションアイコン（実行ファイルと同じフォルダの app.ico）
        try
        {
            string icoPath = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Application.ExecutablePath)!, "app.ico");
            if (System.IO.File.Exists(icoPath)) this.Icon = new Icon(icoPath);
        }
        catch { }
        this.MinimumSize   = new Size(800, 500);
        this.BackColor     = Color.FromArgb(26, 26, 26);
        this.ForeColor     = Color.FromArgb(220, 220, 220);
        this.AutoScaleMode = AutoScaleMode.Dpi;
        this.Font          = new Font("Meiryo UI", 9f);

        // ─── StatusStrip ─────────────────────────────────────────────────────
        _statusStrip = new StatusStrip
        {
            BackColor   = Color.FromArgb(28, 28, 28),
        };
        _lblStatus = new ToolStripStatusLabel
        {
            Text      = "準備完了",
            ForeColor = Color.FromArgb(150, 150, 150),
            Spring    = true,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        _progress = new ToolStripProgressBar
        {
            Width   = 180,
            Style   = ProgressBarStyle.Continuous,
            Visible = false,
            Margin  = new Padding(4, 3, 8, 3),
        };
        _lblRight = new ToolStripStatusLabel
        {
            Text      = "—",
            ForeColor = Color.FromArgb(180, 200, 255),
        };
        _statusStrip.Items.Add(_lblStatus);
        _statusStrip.Items.Add(_progress);
        _statusStrip.Items.Add(_lblRight);

        // ─── ツールバー1: アドレスバー・ナビ・検索 ───────────────────────────
        _toolbar = new ToolStrip
        {
            Dock            = DockStyle.Top,
            BackColor       = Color.FromArgb(36, 36, 36),
            GripStyle       = ToolStripGripStyle.Hidden,
            RenderMode      = ToolStripRenderMode.System,
            Padding         = new Padding(4, 2, 4, 2),
            AutoSize        = true,
        };
        _toolbar.Renderer = new DarkToolStripRenderer();

        _txtPath = new ToolbarTextBox
        {
            Alignment  = ToolStripItemAlignment.Left,
            Width      = 800,   // Resize で LayoutToolbarPathBox が上書きする
            BackColor  = Color.FromArgb(50, 50, 50),
            ForeColor  = Color.FromArgb(220, 220, 220),
            Font       = new Font("Meiryo UI", 9f),
            BorderStyle= BorderStyle.FixedSingle,
            AutoSize   = false,
        };
        _txtPath.KeyDown += TxtPath_KeyDown;
        _toolbar.Items.Add(_txtPath);
        _toolbar.Items.Add(new ToolStripSeparator());

        _btnNavBack    = MakeToolBtn("◀ 戻る");
        _btnNavBack.Click += (s, e) => NavigateBack();
        _btnNavBack.Enabled = false;
        _btnNavBack.Alignment = ToolStripItemAlignment.Left;
        _toolbar.Items.Add(_btnNavBack);

        _btnNavForward = MakeToolBtn("進む ▶");
        _btnNavForward.Click += (s, e) => NavigateForward();
        _btnNavForward.Enabled = false;
        _btnNavForward.Alignment = ToolStripItemAlignment.Left;
        _toolbar.Items.Add(_btnNavForward);

        _btnNavUp = MakeToolBtn("▲ 上へ");
        _btnNavUp.Click += (s, e) => NavigateUp();
        _btnNavUp.Alignment = ToolStripItemAlignment.Left;
        _btnNavUp.ToolTipText = "親フォルダへ移動 (Backspace)";
        _toolbar.Items.Add(_btnNavUp);

        _btnHome = MakeToolBtn("🏠 HOME");
        _btnHome.Click += (s, e) => NavigateHome();
        _btnHome.Alignment = ToolStripItemAlignment.Left;
        _btnHome.ToolTipText = "ホームフォルダへ移動";
        _toolbar.Items.Add(_btnHome);

        _btnRefresh = MakeToolBtn("⟳ 更新");
        _btnRefresh.Click += (s, e) => RefreshCurrent();
        _btnRefresh.Alignment = ToolStripItemAlignment.Left;
        _btnRefresh.ToolTipText = "現在のフォルダとフォルダツリーを最新化 (F5)";
        _toolbar.Items.Add(_btnRefresh);
        _toolbar.Items.Add(new ToolStripSeparator());

        var lblSearch = new ToolStripLabel { Text = "🔍", Alignment = ToolStripItemAlignment.Left, ForeColor = Color.FromArgb(150,150,150) };
        _toolbar.Items.Add(lblSearch);
        _txtSearch = new ToolbarTextBox
        {
            Alignment  = ToolStripItemAlignment.Left,
            Width      = 200,
            BackColor  = Color.FromArgb(50, 50, 50),
            ForeColor  = Color.FromArgb(220, 220, 220),
            Font       = new Font("Meiryo UI", 9f),
            BorderStyle= BorderStyle.FixedSingle,
            AutoSize   = false,
        };
        _txtSearch.KeyDown += TxtSearch_KeyDown;
        _toolbar.Items.Add(_txtSearch);

        _btnSearchClear = new ToolStripButton
        {
            Text = "✕",
            Alignment = ToolStripItemAlignment.Left,
            ForeColor= Color.FromArgb(180, 100, 100),
            ToolTipText = "検索をクリア",
            Visible = false,
        };
        _btnSearchClear.Click += (s, e) => ClearSearch();
        _toolbar.Items.Add(_btnSearchClear);

        _toolbar.Resize += (s, e) => LayoutToolbarPathBox();

        // ─── ツールバー2: ソート・表示オプション ────────────────────────────
        _toolbar2 = new ToolStrip
        {
            Dock         = DockStyle.Top,
            BackColor    = Color.FromArgb(36, 36, 36),
            GripStyle    = ToolStripGripStyle.Hidden,
            RenderMode   = ToolStripRenderMode.System,
            Padding      = new Padding(4, 2, 4, 2),
            AutoSize     = true,
        };
        _toolbar2.Renderer = new DarkToolStripRenderer();

        _btnSortNameAsc  = MakeSortBtn("名前▲", SortMode.NameAsc);
        _btnSortNameDesc = MakeSortBtn("名前▼", SortMode.NameDesc);
        _toolbar2.Items.Add(new ToolStripSeparator());
        _btnSortDateDesc = MakeSortBtn("日付▼", SortMode.DateDesc);
        _btnSortDateAsc  = MakeSortBtn("日付▲", SortMode.DateAsc);
        _toolbar2.Items.Add(new ToolStripSeparator());
        _btnSortSizeDesc = MakeSortBtn("容量▼", SortMode.SizeDesc);
        _btnSortSizeAsc  = MakeSortBtn("容量▲", SortMode.SizeAsc);
        _toolbar2.Items.Add(new ToolStripSeparator());
        _lblThumbTitle = new ToolStripLabel { Text="サムネイル:", ForeColor=Color.FromArgb(150,150,150), Font=new Font("Meiryo UI",8) };
        _toolbar2.Items.Add(_lblThumbTitle);
        _trkThumb = new TrackBar
        {
            Minimum = 60, Maximum = 800, Value = 160,
            TickStyle = TickStyle.None,
            BackColor = Color.FromArgb(36, 36, 36),
            Width = 110, Height = 24, AutoSize = false,
            TabStop = false,
        };
        _trkThumb.ValueChanged += TrkThumb_ValueChanged;
        _trkThumb.MouseWheel += (s, e) => ((HandledMouseEventArgs)e).Handled = true;
        _trkThumbHost = new ToolStripControlHost(_trkThumb)
        {
            Padding  = Padding.Empty,
            AutoSize = false,
            Size     = new Size(110, 24),
        };
        _toolbar2.Items.Add(_trkThumbHost);
        _toolbar2.Items.Add(new ToolStripSeparator());
        _btnShowFileName = MakeToolBtn("名前表示");
        _btnShowFileName.Click += BtnShowFileName_Click;
        _toolbar2.Items.Add(_btnShowFileName);
        _btnShowExtension = MakeToolBtn("拡張子");
        _btnShowExtension.Click += BtnShowExtension_Click;
        _toolbar2.Items.Add(_btnShowExtension);
        _toolbar2.Items.Add(new ToolStripSeparator());
        _btnShowFolders = MakeToolBtn("📁 フォルダ");
        _btnShowFolders.Click += BtnShowFolders_Click;
        _toolbar2.Items.Add(_btnShowFolders);
        _btnShowShortcuts = MakeToolBtn("🔗 ショートカット");
        _btnShowShortcuts.Click += BtnShowShortcuts_Click;
        _toolbar2.Items.Add(_btnShowShortcuts);
        _btnShowVideos = MakeToolBtn("🎬 動画");
        _btnShowVideos.Click += BtnShowVideos_Click;
        _toolbar2.Items.Add(_btnShowVideos);
        _btnShowImages = MakeToolBtn("🖼 画像");
        _btnShowImages.Click += BtnShowImages_Click;
        _toolbar2.Items.Add(_btnShowImages);
        _btnShowHidden = MakeToolBtn("隠しファイル");
        _btnShowHidden.Click += BtnShowHidden_Click;
        _toolbar2.Items.Add(_btnShowHidden);
        _toolbar2.Items.Add(new ToolStripSeparator { Alignment = ToolStripItemAlignment.Right });
        _btnSettings = MakeToolBtn("⚙ 設定");
        _btnSettings.Alignment = ToolStripItemAlignment.Right;
        _btnSettings.Click += BtnSettings_Click;
        _toolbar2.Items.Add(_btnSettings);

        // ─── サムネイルエリア（スクロール可能） ──────────────────────────────
        _thumbPanel = new ThumbFlowPanel
        {
            Dock       = DockStyle.Fill,
            BackColor  = Color.FromArgb(22, 22, 22),
            AutoScroll = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents  = true,
            Padding    = new Padding(4),
        };
        // マウスホイールでのスクロールはコンポーネント内で直接処理する
        _thumbPanel.MouseWheel += (s, e) =>
        {
            int delta = e.Delta > 0 ? -120 : 120;
            var ap = _thumbPanel.AutoScrollPosition;
            _thumbPanel.AutoScrollPosition = new Point(-ap.X, -ap.Y + delta);
        };
        // マウスが入ったとき（クリックなし）にフォーカスを移して矢印キースクロールを有効化
        _thumbPanel.MouseEnter += (s, e) => { if (!IsRenaming()) _thumbPanel.Focus(); };
        _thumbPanel.MouseMove  += (s, e) =>
        {
            if (!_thumbPanel.Focused && !IsRenaming()) _thumbPanel.Focus();
        };
        _thumbPanel.MouseUp += ThumbPanel_MouseUp;

        // ─── ブックマーク部品 ─────────────────────────────────────────────────
        _pnlBookmark = new Panel
        {
            Dock      = DockStyle.Fill,
            BackColor = Color.FromArgb(28, 28, 32),
        };
        _lblBookmarkTitle = new Label
        {
            Text      = "★ ブックマーク",
            Dock      = DockStyle.Top,
            Height    = 24,
            Font      = new Font("Meiryo UI", 8.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(200, 200, 100),
            BackColor = Color.FromArgb(35, 35, 42),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding   = new Padding(6, 0, 0, 0),
        };
        _bookmarkTree = new TreeView
        {
            Dock           = DockStyle.Fill,
            BackColor      = Color.FromArgb(28, 28, 32),
            ForeColor      = Color.FromArgb(200, 200, 200),
            Font           = new Font("Meiryo UI", 8f),
            BorderStyle    = BorderStyle.None,
            ShowLines      = true,
            ShowPlusMinus  = true,
            ShowRootLines  = true,
            HideSelection  = false,
            AllowDrop      = true,
            LabelEdit      = true,
        };
        _bookmarkTree.NodeMouseClick      += BookmarkTree_NodeMouseClick;
        _bookmarkTree.NodeMouseDoubleClick += BookmarkTree_NodeMouseDoubleClick;
        _bookmarkTree.MouseUp             += BookmarkTree_MouseUp;
        _bookmarkTree.AfterLabelEdit      += BookmarkTree_AfterLabelEdit;
        _bookmarkTree.DragOver            += BookmarkTree_DragOver;
        _bookmarkTree.DragDrop            += BookmarkTree_DragDrop;
        _bookmarkTree.ItemDrag            += BookmarkTree_ItemDrag;
        _bookmarkTree.AfterExpand         += BookmarkTree_AfterExpandCollapse;
        _bookmarkTree.AfterCollapse       += BookmarkTree_AfterExpandCollapse;
        _pnlBookmark.Controls.Add(_bookmarkTree);
        _pnlBookmark.Controls.Add(_lblBookmarkTitle);

        // ─── フォルダツリー部品 ──────────────────────────────────────────────
        _pnlTree = new Panel
        {
            Dock      = DockStyle.Fill,
            BackColor = Color.FromArgb(24, 24, 28),
        };
        _lblTreeTitle = new Label
        {
            Text      = "📁 フォルダ",
            Dock      = DockStyle.Top,
            Height    = 24,
            Font      = new Font("Meiryo UI", 8.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(180, 200, 255),
            BackColor = Color.FromArgb(30, 30, 38),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding   = new Padding(6, 0, 0, 0),
        };
        _folderTree = new TreeView
        {
            Dock         = DockStyle.Fill,
            BackColor    = Color.FromArgb(24, 24, 28),
            ForeColor    = Color.FromArgb(200, 200, 200),
            Font         = new Font("Meiryo UI", 9f),
            BorderStyle  = BorderStyle.None,
            ShowLines    = true,
            ShowPlusMinus= true,
            ShowRootLines= true,
            HideSelection= false,
            AllowDrop    = true,
            LabelEdit    = true,
        };
        _folderTree.BeforeExpand    += FolderTree_BeforeExpand;
        _folderTree.AfterSelect     += FolderTree_AfterSelect;
        _folderTree.DragOver        += FolderTree_DragOver;
        _folderTree.DragDrop        += FolderTree_DragDrop;
        _folderTree.MouseUp         += FolderTree_MouseUp;
        _folderTree.AfterLabelEdit  += FolderTree_AfterLabelEdit;

        _pnlTree.Controls.Add(_folderTree);
        _pnlTree.Controls.Add(_lblTreeTitle);

        // ─── 左パネル: 上=ブックマーク / 下=フォルダ ─────────────────────
        _splitLeft = new SplitContainer
        {
            Dock             = DockStyle.Fill,
            Orientation      = Orientation.Horizontal,
            SplitterWidth    = 5,
            BackColor        = Color.FromArgb(40, 40, 40),
            Panel1MinSize    = 10,
            Panel2MinSize    = 10,
        };
        _splitLeft.Panel1.Controls.Add(_pnlBookmark);
        _splitLeft.Panel2.Controls.Add(_pnlTree);
        _splitLeft.SplitterMoved += (s, e) =>
        {
            if (_suppressSplitterSave) return;
            _bookmarkSplitHeightSaved = _splitLeft.SplitterDistance;
        };

        // ─── メインスプリッター: 左=ブックマーク/フォルダ / 右=サムネイル ─
        _splitMain = new SplitContainer
        {
            Dock          = DockStyle.Fill,
            Orientation   = Orientation.Vertical,
            SplitterWidth = 6,
            BackColor     = Color.FromArgb(40, 40, 40),
            Panel1MinSize = 10,
            Panel2MinSize = 10,
            TabStop       = false,
        };
        _splitMain.Panel1.Controls.Add(_splitLeft);
        _splitMain.Panel1.BackColor = Color.FromArgb(24, 24, 28);

        // ─── サムネイル表示パネル（ツールバー1・2 + サムネイルエリア） ─
        var thumbContainer = new TableLayoutPanel
        {
            Dock       = DockStyle.Fill,
            RowCount   = 3,
            ColumnCount= 1,
            BackColor  = Color.FromArgb(22, 22, 22),
            Padding    = new Padding(0), Margin = new Padding(0),
        };
        thumbContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        thumbContainer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        thumbContainer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        thumbContainer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        thumbContainer.Controls.Add(_toolbar,    0, 0);
        thumbContainer.Controls.Add(_toolbar2,   0, 1);
        thumbContainer.Controls.Add(_thumbPanel, 0, 2);

        _splitMain.Panel2.Controls.Add(thumbContainer);
        _splitMain.Panel2.BackColor = Color.FromArgb(22, 22, 22);

        this.Controls.Add(_splitMain);
        this.Controls.Add(_statusStrip);

        // フォルダツリー初期化
        BuildTree(null);
    }

    // ── ヘルパー ─────────────────────────────────────────────────────────────
    // アドレス欄の幅を ToolStrip 内の残り幅に合わせて調整する
    internal void LayoutToolbarPathBox()
    {
        // Runs from the toolbar Resize event, which can fire before both controls exist; skip
        // until they do.
        if (_toolbar == null || _txtPath == null) return;
        int others = 0;
        foreach (ToolStripItem item in _toolbar.Items)
        {
            // Sums every visible item except the path box itself, so the path box gets whatever
            // width is left over.
            if (item == _txtPath) continue;
            // Hidden items such as the search-clear button take no space, so they are left out of
            // the sum.
            if (!item.Available) continue;
            others += item.Width + item.Margin.Horizontal;
        }
        int right = _toolbar.ClientSize.Width - _toolbar.Padding.Horizontal
                    - others - _txtPath.Margin.Horizontal - 8;
        // Clamped to 180..460. Example: a 1200 px toolbar with 700 px of other items gives
        // 1200-8-700-4-8 = 480, which is capped to 460.
        _txtPath.Width = Math.Max(180, Math.Min(right, 460));
    }

    private ToolStripButton MakeToolBtn(string text)
    {
        return new ToolStripButton
        {
            Text         = text,
            BackColor    = Color.FromArgb(56, 56, 56),
            ForeColor    = Color.White,
            Font         = new Font("Meiryo UI", 7.5f, FontStyle.Bold),
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            AutoSize     = true,
            Margin       = new Padding(1, 2, 1, 2),
        };
    }

    /// <summary>
    /// Adds the button to _toolbar2 here, so the order of calls sets the button order around the
    /// separators.
    /// </summary>
    private ToolStripButton MakeSortBtn(string text, SortMode mode)
    {
        var btn = MakeToolBtn(text);
        btn.Click += (s, e) => SetSortMode(mode);
        _toolbar2.Items.Add(btn);
        return btn;
    }

    /// <summary>
    /// Exactly one sort button, the one matching current, is highlighted; the rest are reset to the
    /// normal colour.
    /// </summary>
    internal void UpdateSortButtons(SortMode current)
    {
        Color activeBtn = Color.FromArgb(91, 141, 239);
        Color inactBtn  = Color.FromArgb(56, 56, 56);
        _btnSortNameAsc.BackColor  = current == SortMode.NameAsc  ? activeBtn : inactBtn;
        _btnSortNameDesc.BackColor = current == SortMode.NameDesc ? activeBtn : inactBtn;
        _btnSortDateDesc.BackColor = current == SortMode.DateDesc ? activeBtn : inactBtn;
        _btnSortDateAsc.BackColor  = current == SortMode.DateAsc  ? activeBtn : inactBtn;
        _btnSortSizeDesc.BackColor = current == SortMode.SizeDesc ? activeBtn : inactBtn;
        _btnSortSizeAsc.BackColor  = current == SortMode.SizeAsc  ? activeBtn : inactBtn;
    }
}
