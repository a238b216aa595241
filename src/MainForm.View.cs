/*
 * Handles the view controls of the main window: file-name and extension display, type filters,
 * sort buttons, thumbnail size, search, font size and layout presets. Each handler writes the new
 * value into AppSettings and then takes one of two paths. Settings that only change label text
 * repaint the existing labels in place. Settings that change which items are listed or how large
 * they are go through Reload, which reloads the current folder without adding a history entry.
 */
namespace LorraVex;

public partial class MainForm : Form
{
    // 検索中の語（空なら全件）
    private string _searchText = "";
    // スライダーが止まってからサムネイルサイズを変えて読み直す
    private System.Windows.Forms.Timer? _thumbSizeTimer;

    /// <summary>現在のフォルダを読み直す。keepScroll が false なら先頭から。</summary>
    private void Reload(bool keepScroll)
    {
        // Nothing happens while no folder is open. The stored scroll position is cleared to 0 only
        // after LoadFolder has been called, and only when keepScroll is false.
        if (_currentFolder == null) return;
        LoadFolder(_currentFolder, pushHistory: false);
        if (!keepScroll) _restoreScrollY = 0;
    }

    /// <summary>
    /// Stores the new order, recolours the sort buttons and reloads the list from the top.
    /// </summary>
    private void SetSortMode(SortMode mode)
    {
        AppSettings.SortMode = mode;
        UpdateSortButtons(mode);
        Reload(keepScroll: false);
    }

    /// <summary>表示切り替えボタンの色をオン・オフに合わせる。</summary>
    private void UpdateViewButtons()
    {
        // Each view button shows the blue colour while its setting is on and the dark grey while
        // it is off.
        Color on = Color.FromArgb(91, 141, 239), off = Color.FromArgb(56, 56, 56);
        _btnShowFileName.BackColor  = AppSettings.ShowFileName    ? on : off;
        _btnShowExtension.BackColor = AppSettings.ShowExtension   ? on : off;
        _btnShowFolders.BackColor   = AppSettings.ShowFolders     ? on : off;
        _btnShowShortcuts.BackColor = AppSettings.ShowShortcuts   ? on : off;
        _btnShowVideos.BackColor    = AppSettings.ShowVideos      ? on : off;
        _btnShowImages.BackColor    = AppSettings.ShowImages      ? on : off;
        _btnShowHidden.BackColor    = AppSettings.ShowHiddenFiles ? on : off;
    }

    /// <summary>
    /// Only non-folders lose their extension. With ShowExtension off, "photo.png" shows as "photo",
    /// but a folder named "my.dir" keeps its full name.
    /// </summary>
    private static string ThumbLabelText(FolderItem item) =>
        AppSettings.ShowExtension || item.Kind == ItemKind.Folder ? item.Name : Path.GetFileNameWithoutExtension(item.Name);

    /// <summary>表示中のファイル名ラベルを設定（表示・拡張子・色・フォント）に合わせる。</summary>
    private void UpdateNameLabels()
    {
        // Updates the existing wrappers instead of reloading. Each wrapper's Tag holds its index
        // into _items, so a wrapper whose Tag is not an int, or whose index is past the end of the
        // list, is skipped.
        foreach (Control wrapper in _thumbPanel.Controls)
        {
            if (wrapper.Tag is not int idx || idx >= _items.Count) continue;
            // Only labels tagged "fname" are changed; the other child controls of the wrapper are
            // left alone.
            foreach (Control c in wrapper.Controls)
                if (c is Label lbl && "fname".Equals(lbl.Tag))
                {
                    lbl.Visible   = AppSettings.ShowFileName;
                    lbl.Text      = ThumbLabelText(_items[idx]);
                    lbl.ForeColor = GetNameColor(_items[idx].Kind);
                    lbl.Font      = _fnameFont;
                }
        }
    }

    /// <summary>
    /// Showing or hiding names changes only label text, so the folder is not reloaded.
    /// </summary>
    private void BtnShowFileName_Click(object? sender, EventArgs e)
    {
        AppSettings.ShowFileName = !AppSettings.ShowFileName;
        UpdateViewButtons();
        UpdateNameLabels();
    }

    private void BtnShowExtension_Click(object? sender, EventArgs e)
    {
        AppSettings.ShowExtension = !AppSettings.ShowExtension;
        UpdateViewButtons();
        UpdateNameLabels();
    }

    /// <summary>
    /// Filters change which items are listed, so, unlike the label toggles, they reload the folder
    /// while keeping the scroll position. flip runs first so that the button colours and the reload
    /// both see the new value.
    /// </summary>
    private void ToggleFilter(Action flip)
    {
        flip();
        UpdateViewButtons();
        Reload(keepScroll: true);
    }

    private void BtnShowFolders_Click(object? sender, EventArgs e)   => ToggleFilter(() => AppSettings.ShowFolders     = !AppSettings.ShowFolders);
    private void BtnShowShortcuts_Click(object? sender, EventArgs e) => ToggleFilter(() => AppSettings.ShowShortcuts   = !AppSettings.ShowShortcuts);
    private void BtnShowVideos_Click(object? sender, EventArgs e)    => ToggleFilter(() => AppSettings.ShowVideos      = !AppSettings.ShowVideos);
    private void BtnShowImages_Click(object? sender, EventArgs e)    => ToggleFilter(() => AppSettings.ShowImages      = !AppSettings.ShowImages);
    private void BtnShowHidden_Click(object? sender, EventArgs e)    => ToggleFilter(() => AppSettings.ShowHiddenFiles = !AppSettings.ShowHiddenFiles);

    /// <summary>
    /// The caption follows every slider move. A value equal to the stored size returns early. Each
    /// new value disposes any pending timer and starts a fresh 400 ms one, so the reload runs once,
    /// 400 ms after the last move. The Tick handler disposes its own timer, so it fires only once.
    /// </summary>
    private void TrkThumb_ValueChanged(object? sender, EventArgs e)
    {
        _lblThumbTitle.Text = $"サムネイル: {_trkThumb.Value}";
        if (_trkThumb.Value == AppSettings.ThumbnailSize) return;
        AppSettings.ThumbnailSize = _trkThumb.Value;
        _thumbSizeTimer?.Dispose();
        _thumbSizeTimer = new System.Windows.Forms.Timer { Interval = 400 };
        _thumbSizeTimer.Tick += (s, ev) =>
        {
            _thumbSizeTimer?.Dispose();
            _thumbSizeTimer = null;
            Reload(keepScroll: false);
        };
        _thumbSizeTimer.Start();
    }

    /// <summary>
    /// Escape clears the search and Enter commits it. Any other key is normal typing and does not
    /// change the search yet. Setting Handled and SuppressKeyPress keeps Escape and Enter from
    /// reaching the text box.
    /// </summary>
    private void TxtSearch_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) { ClearSearch(); e.Handled = e.SuppressKeyPress = true; return; }
        if (e.KeyCode != Keys.Enter) return;
        e.Handled = e.SuppressKeyPress = true;
        _searchText = _txtSearch.Text.Trim();
        _btnSearchClear.Visible = _searchText.Length > 0;
        Reload(keepScroll: false);
    }

    private void ClearSearch()
    {
        // A reload happens only when a search was active, so pressing Escape on an empty search
        // does not reload the folder.
        bool searching = _searchText.Length > 0;
        _searchText = "";
        _txtSearch.Text = "";
        _btnSearchClear.Visible = false;
        if (searching) Reload(keepScroll: false);
    }

    /// <summary>フォルダツリー・ブックマーク・ウィンドウの文字の大きさ（FontSize）。</summary>
    private void ApplyFontSize()
    {
        // Each control gets a new Font with the same family. The bookmark tree is one point
        // smaller but never below 6: a FontSize of 12 gives 11, and a FontSize of 6 gives 6.
        Font = new Font(Font.FontFamily, AppSettings.FontSize);
        _folderTree.Font   = new Font(_folderTree.Font.FontFamily, AppSettings.FontSize);
        _bookmarkTree.Font = new Font(_bookmarkTree.Font.FontFamily, Math.Max(6f, AppSettings.FontSize - 1f));
    }

    /// <summary>
    /// Any name other than "4K" selects the FHD preset.
    /// </summary>
    private static LayoutPreset PresetOf(string name) => name == "4K" ? AppSettings.Preset4K : AppSettings.PresetFHD;

    /// <summary>Ctrl+Shift+4 / Ctrl+Shift+F: 今のレイアウトをプリセットに保存する。</summary>
    private void SavePreset(string name)
    {
        // p is the preset object held by AppSettings, so these assignments change the settings
        // directly, and Save then writes them.
        var p = PresetOf(name);
        p.IsSet               = true;
        p.LeftPaneWidth       = _splitMain.SplitterDistance;
        p.BookmarkSplitHeight = _splitLeft.SplitterDistance;
        p.ThumbnailSize       = AppSettings.ThumbnailSize;
        p.FontSize            = AppSettings.FontSize;
        AppSettings.Save();
        SetStatus($"レイアウトを {name} に保存しました");
    }

    /// <summary>Ctrl+4 / Ctrl+F: 保存したプリセットをすぐに適用する。</summary>
    private void ApplyPreset(string name)
    {
        var p = PresetOf(name);
        // If the preset has never been saved, this is reported and nothing else changes.
        if (!p.IsSet) { SetStatus($"{name} のレイアウトは保存されていません（Ctrl+Shift で保存）"); return; }
        AppSettings.LeftPaneWidth       = p.LeftPaneWidth;
        AppSettings.BookmarkSplitHeight = _bookmarkSplitHeightSaved = p.BookmarkSplitHeight;
        AppSettings.FontSize            = p.FontSize;
        AppSettings.ThumbnailSize       = p.ThumbnailSize;
        // The SplitterDistance setter throws when a value falls outside the range the current
        // window allows. Those errors are ignored so that the font and thumbnail parts of the
        // preset still apply.
        try
        {
            _splitMain.SplitterDistance = p.LeftPaneWidth;
            _splitLeft.SplitterDistance = p.BookmarkSplitHeight;
        }
        catch { }
        // The size is clamped into the slider's range, so a stored 900 with a maximum of 800 gives
        // 800. In that case ValueChanged stores 800 and starts its delayed reload; when the value
        // is already in range, the handler returns early.
        _trkThumb.Value = Math.Max(_trkThumb.Minimum, Math.Min(_trkThumb.Maximum, p.ThumbnailSize));
        ApplyFontSize();
        Reload(keepScroll: false);
        SetStatusAfterLoad($"レイアウト {name} を適用しました");
    }
}
