/*
 * Drives the thumbnail grid of the main window: the right-click menu for one item or a selection,
 * selection tracking, highlight and scroll, inline rename, and folder navigation. Selection
 * methods change the shared `_selectedIndices`, `_selectedIndex` and `_lastClickedIndex`, then
 * call `HighlightThumb`. `HighlightThumb` reads that state together with the clipboard cut state
 * to color each wrapper panel. Every navigation path ends in `LoadFolder`. Back and forward stacks
 * are kept around those calls, and the folder tree is expanded only for paths outside zip
 * archives. Paths inside an archive, recognized through `ZipBrowser`, get a reduced read-only
 * menu.
 */
using System.Diagnostics;

namespace LorraVex;

public partial class MainForm : Form
{
    /// <summary>
    /// Builds a new menu for item `idx` each time. `targets` is the selection in ascending order,
    /// with indices at or beyond the current item count dropped. If the right-clicked item is not
    /// in the selection, the menu acts on that item alone. Example: with {5, 2} selected,
    /// right-clicking 7 gives targets [7] and the single-item menu, while right-clicking 5 gives
    /// [2, 5] and the multi-item menu.
    /// </summary>
    private void ShowThumbContextMenu(Control ctrl, Point pos, int idx)
    {
        if(idx < 0 || idx >= _items.Count) return;
        var item       = _items[idx];
        bool multiSel  = _selectedIndices.Count > 1;
        // The `Where` filter drops indices left over from a longer item list, so later `_items[i]`
        // lookups stay in range.
        var targets    = _selectedIndices.OrderBy(i => i).Where(i => i < _items.Count).ToList();
        if(!targets.Contains(idx)) { targets = new() { idx }; multiSel = false; }
        if(targets.Count == 0) return;

        // The previous right-click's menu is disposed when the next one is made.
        _thumbMenu?.Dispose();
        // Kept in `_thumbMenu` so the next call can dispose this menu.
        var menu = _thumbMenu = new ContextMenuStrip();

        // Inside an archive the menu offers only bookmark copy, copy out, open, select all and a
        // disabled notice. There is no move, delete, rename or paste, and the method returns
        // before the file-system menus are built.
        if(InZip)
        {
            // ── zip内用メニュー ─────────────────────────────
            menu.Items.Add(MakeBookmarkTransferMenuItem(targets, "", true));
            // Copies every target out of the archive to a folder the user picks.
            menu.Items.Add("取り出し先を選択してコピー...", null,
                (s,e) => DoCopyFromZipTo(targets));
            menu.Items.Add(new ToolStripSeparator());

            // Open entries appear only when a single item is targeted.
            if(!multiSel && item.Kind == ItemKind.Image)
            {
                menu.Items.Add("開く（ビューア）", null,
                    (s,e) => OpenViewer(idx));
                menu.Items.Add(new ToolStripSeparator());
            }
            else if(!multiSel && item.Kind == ItemKind.Folder)
            {
                menu.Items.Add("フォルダを開く", null,
                    (s,e) => OnItemActivate(idx));
                menu.Items.Add(new ToolStripSeparator());
            }

            menu.Items.Add("すべて選択", null,
                (s,e) => SelectAll());

            // zip内は読み取り専用である旨を表示
            menu.Items.Add("（zipの中身は読み取り専用です）").Enabled = false;
            // The early return keeps the ordinary file menu below from being appended to the zip
            // menu.
            menu.Show(ctrl, pos);
            return;
        }

        // Single-target menu. In this branch `targets` is exactly [idx], so entries using
        // `targets` and entries using `filePath` act on the same item.
        if(!multiSel)
        {
            // ── 単一選択メニュー ────────────────────────────
            string filePath = item.Path;
            bool isImg = item.Kind == ItemKind.Image;
            bool isDir = item.Kind == ItemKind.Folder;

            if(isImg)
            {
                menu.Items.Add("開く（ビューア）", null,
                    (s,e) => OpenViewer(idx));
            }
            else if(isDir)
            {
                menu.Items.Add("フォルダを開く", null,
                    (s,e) => OnItemActivate(idx));
            }
            else if(item.Kind == ItemKind.Zip)
            {
                menu.Items.Add("zipの中を開く", null,
                    (s,e) => OnItemActivate(idx));
                // Opens the archive's images straight in the viewer, without navigating into the
                // archive as "zipの中を開く" does.
                menu.Items.Add("ビューアで通し読み", null,
                    (s,e) => OpenZipViewer(filePath));
            }
            // Adding a bookmark is offered only for folders that still exist on disk.
            if(isDir && Directory.Exists(filePath))
            {
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(MakeAddBookmarkMenuItem(filePath));
            }

            menu.Items.Add(new ToolStripSeparator());
            // The multi-target branch labels the `false` call as move and the `true` call as copy.
            // The same pair is added here with empty text.
            menu.Items.Add(MakeBookmarkTransferMenuItem(targets, "", false));

            menu.Items.Add(MakeBookmarkTransferMenuItem(targets, "", true));
            // Move and copy through a dialog receive the path string, not the index list.
            menu.Items.Add("移動先を選択...", null,
                (s,e) => DoMoveWithDialog(new[] { filePath }));
            menu.Items.Add("コピー先を選択...", null,
                (s,e) => DoCopyWithDialog(new[] { filePath }));
            menu.Items.Add(new ToolStripSeparator());

            menu.Items.Add("コピー (Ctrl+C)", null,
                (s,e) => CopyToClipboard(targets, false));
            menu.Items.Add("切り取り (Ctrl+X)", null,
                (s,e) => CopyToClipboard(targets, true));

            var pasteItem = new ToolStripMenuItem("貼り付け (Ctrl+V)");
            // Enabled state is fixed when the menu is built. It is on only if the clipboard list
            // exists and is non-empty.
            pasteItem.Enabled = _clipboardFiles != null && _clipboardFiles.Count > 0;
            pasteItem.Click += (s,e) => DoPaste();
            menu.Items.Add(pasteItem);
            menu.Items.Add(new ToolStripSeparator());

            menu.Items.Add("ゴミ箱に削除", null,
                (s,e) => { List<int> i = targets; DoDeleteToRecycleBin(ref i); });
            menu.Items.Add(new ToolStripSeparator());

            menu.Items.Add("エクスプローラーで表示", null,
                (s,e) => Process.Start("explorer.exe", $"/select,\"{filePath}\""));
            menu.Items.Add("プロパティ", null,
                (s,e) => ShowProperties(filePath));

            // ── プログラムから開く ───────────────────────
            if(AppSettings.ExternalPrograms.Count > 0)
            {
                var progMenu = new ToolStripMenuItem("プログラムから開く");
                foreach(var p in AppSettings.ExternalPrograms)
                {
                    // Paths are resolved when the menu is built, so later changes to `_items`
                    // don't change which files a click launches.
                    var files = targets.Select(i => _items[i].Path).ToList();
                    progMenu.DropDownItems.Add(p.Name, null, (s,e) => {
                        foreach(string f in files)
                        {
                            try
                            {
                                // One process is started per file. `%F` in the argument template
                                // is replaced with the quoted path. A template without `%F` starts
                                // the program with no path. A failure for one file shows its
                                // message and the loop moves on to the next file.
                                Process.Start(new ProcessStartInfo {
                                    FileName        = p.Executable,
                                    Arguments       = p.Arguments.Replace("%F", $"\"{f}\""),
                                    UseShellExecute = false,
                                    CreateNoWindow  = true
                                });
                            }
                            catch(Exception ex) { MessageBox.Show(ex.Message); }
                        }
                    });
                }
                menu.Items.Add(progMenu);
            }
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("ショートカットを作成", null,
                (s,e) => DoCreateShortcut(filePath));
            menu.Items.Add(new ToolStripSeparator());

            // ── 画像変換サブメニュー ─────────────────────────
            var convertMenu = new ToolStripMenuItem("画像変換");
            // Conversion is offered here for any item kind.
            convertMenu.DropDownItems.Add("→ JPGに変換", null, (s,e) => DoConvertImages(targets, "jpg"));
            convertMenu.DropDownItems.Add("→ WebPに変換", null, (s,e) => DoConvertImages(targets, "webp"));
            menu.Items.Add(convertMenu);
            menu.Items.Add(new ToolStripSeparator());

            // ── zip操作サブメニュー ──────────────────────────
            var zipMenu = new ToolStripMenuItem("zip");
            zipMenu.DropDownItems.Add("圧縮", null, (s,e) => DoZipCompress(targets));
            // Extraction is added only when the clicked item is a zip.
            if(item.Kind == ItemKind.Zip)
                zipMenu.DropDownItems.Add("解凍", null, (s,e) => DoZipExtract(idx));
            menu.Items.Add(zipMenu);
        }
        else
        {
            // ── 複数選択メニュー ────────────────────────────
            menu.Items.Add(MakeBookmarkTransferMenuItem(targets, $"ブックマークへ移動 ({targets.Count}件)", false));
            menu.Items.Add(MakeBookmarkTransferMenuItem(targets, $"ブックマークへコピー ({targets.Count}件)", true));
            // The multi-target menu uses the `*Multi` helpers, which take indices rather than path
            // arrays.
            menu.Items.Add($"移動先を選択... ({targets.Count}件)", null,
                (s,e) => DoMoveToFolderMulti(targets));
            menu.Items.Add($"コピー先を選択... ({targets.Count}件)", null,
                (s,e) => DoCopyToFolderMulti(targets));
            menu.Items.Add(new ToolStripSeparator());

            menu.Items.Add($"ゴミ箱に削除 ({targets.Count}件)", null,
                (s,e) => DoDeleteToRecycleBin(ref targets));
            menu.Items.Add(new ToolStripSeparator());

            var convertMenu = new ToolStripMenuItem("画像変換");
            convertMenu.DropDownItems.Add("→ JPGに変換", null, (s,e) => DoConvertImages(targets, "jpg"));
            convertMenu.DropDownItems.Add("→ WebPに変換", null, (s,e) => DoConvertImages(targets, "webp"));
            menu.Items.Add(convertMenu);
            menu.Items.Add(new ToolStripSeparator());

            var zipMenu = new ToolStripMenuItem("zip");
            // The multi-target zip submenu has compression only, no extraction.
            zipMenu.DropDownItems.Add($"圧縮 ({targets.Count}件)", null, (s,e) => DoZipCompress(targets));
            menu.Items.Add(zipMenu);

            // ── プログラムから開く ───────────────────────
            if(AppSettings.ExternalPrograms.Count > 0)
            {
                var progMenu = new ToolStripMenuItem($"プログラムから開く ({targets.Count}件)");
                foreach(var p in AppSettings.ExternalPrograms)
                {
                    var files = targets.Select(i => _items[i].Path).ToList();
                    progMenu.DropDownItems.Add(p.Name, null, (s,e) => {
                        foreach(string f in files)
                        {
                            try
                            {
                                Process.Start(new ProcessStartInfo {
                                    FileName        = p.Executable,
                                    Arguments       = p.Arguments.Replace("%F", $"\"{f}\""),
                                    UseShellExecute = false,
                                    CreateNoWindow  = true
                                });
                            }
                            catch(Exception ex) { MessageBox.Show(ex.Message); }
                        }
                    });
                }
                menu.Items.Add(progMenu);
            }
        }

        menu.Show(ctrl, pos);
    }



    /// <summary>
    /// Marks every index as selected and moves `_selectedIndex` to the last item, so the highlight
    /// pass scrolls there. `_lastClickedIndex` is left unchanged, so a later shift-click ranges
    /// from the previous anchor. With no items, `_selectedIndex` becomes -1.
    /// </summary>
    private void SelectAll()
    {
        _selectedIndices.Clear();
        for(int i = 0; i < _items.Count; i++)
            _selectedIndices.Add(i);
        _selectedIndex = _items.Count - 1;
        HighlightThumb(-1, true);
        UpdateStatusBar();
    }

    /// <summary>
    /// Handles three click modes. Shift with an anchor selects the inclusive range from the anchor
    /// to `index`, replacing the selection unless ctrl is also held. Ctrl toggles one index. A
    /// plain click selects one index. Shift leaves the anchor in place. Example: anchor 3,
    /// shift-click 7 gives {3,4,5,6,7}; shift-click 1 next gives {1,2,3}.
    /// </summary>
    private void SelectThumb(int index, bool ctrl = false, bool shift = false, bool scrollIntoView = true)
    {
        // When there is no anchor yet (-1), shift falls through to the ctrl or plain handling.
        if(shift && _lastClickedIndex >= 0)
        {
            // Shift: 範囲選択
            int from = Math.Min(_lastClickedIndex, index);
            int to   = Math.Max(_lastClickedIndex, index);
            if(!ctrl) _selectedIndices.Clear();
            for(int i = from; i <= to; i++) _selectedIndices.Add(i);
        }
        else if(ctrl)
        {
            // Ctrl: トグル
            if(_selectedIndices.Contains(index))
                _selectedIndices.Remove(index);
            else
                _selectedIndices.Add(index);
            // Ctrl-click moves the anchor even when it removes the index from the selection.
            _lastClickedIndex = index;
        }
        else
        {
            // 通常: 単一選択
            _selectedIndices.Clear();
            _selectedIndices.Add(index);
            _lastClickedIndex = index;
        }

        // Set even when a ctrl-click just deselected `index`, so it tracks the last clicked item
        // rather than a selected one.
        _selectedIndex = index;
        // 読み込み済みの先を選んだら、そこまで読み込んでからスクロールする
        if(scrollIntoView && index >= Thread.VolatileRead(ref _loadedUpto))
        {
            // Raises the loaded limit to the end of the row holding `index`, capped at the item
            // count. Example: 5 columns and index 12 give (12/5+1)*5 = 15. `_ensureVisibleIndex`
            // records which item to bring into view.
            Interlocked.Exchange(ref _loadedUpto, Math.Min(_items.Count, (index / ThumbColumns() + 1) * ThumbColumns()));
            _ensureVisibleIndex = index;
        }
        // Passing -1 makes the scroll target `_selectedIndex`.
        HighlightThumb(-1, scrollIntoView);
        UpdateStatusBar();
    }

    /// <summary>
    /// Repaints every wrapper panel in the thumbnail panel. Each wrapper's `Tag` holds its item
    /// index. The child panel tagged "chk" is shown only for selected items, and each PictureBox
    /// gets a new back color. Only wrappers that exist as controls are repainted or can be scrolled
    /// to. If none matches the target index, no scroll happens.
    /// </summary>
    private void HighlightThumb(int scrollTo = -1, bool scroll = true)
    {
        foreach(Control ctrl in _thumbPanel.Controls)
        {
            var wrapper = ctrl as Panel;
            if(wrapper == null) continue;
            int idx = (int)wrapper.Tag;
            bool selected = _selectedIndices.Contains(idx);
            // An item counts as cut only when the last clipboard action was a cut and its path is
            // in the clipboard list.
            bool isCut    = _clipboardIsCut && _clipboardFiles != null &&
                             idx < _items.Count && _clipboardFiles.Contains(_items[idx].Path);

            // チェックボックス表示 & 背景色
            foreach(Control inner in wrapper.Controls)
            {
                if(inner is Panel chk && "chk".Equals(chk.Tag))
                    chk.Visible = selected;
            }
            // PictureBoxを通常色に戻す
            foreach(Control inner in wrapper.Controls)
            {
                if(inner is PictureBox pb)
                {
                    // Cut coloring takes precedence over selection coloring, and selection over
                    // the per-kind background.
                    pb.BackColor = isCut ? Color.FromArgb(80,50,20) : selected ? Color.FromArgb(40,60,110) : GetBgColor(idx);
                    pb.Invalidate();   // ← 書き終わったので再描画してオーバレイを反映
                }
            }
        }

        // スクロール
        if(!scroll) return;
        // A non-negative `scrollTo` overrides the current selection as the scroll target.
        int toIdx = scrollTo >= 0 ? scrollTo : _selectedIndex;
        foreach(Control ctrl in _thumbPanel.Controls)
        {
            var wrapper = ctrl as Panel;
            if(wrapper == null) continue;
            int idx = (int)wrapper.Tag;
            if(idx == toIdx)
            {
                // Stops at the first matching wrapper.
                _thumbPanel.ScrollControlIntoView(wrapper);
                break;
            }
        }
    }


    /// <summary>
    /// Image and Other items both fall through to the file name color.
    /// </summary>
    private static Color GetNameColor(ItemKind kind) => kind switch
    {
        ItemKind.Folder   => AppSettings.NameColorFolder,
        ItemKind.Shortcut => AppSettings.NameColorShortcut,
        ItemKind.Zip      => AppSettings.NameColorZip,
        _                 => AppSettings.NameColorFile
    };

    /// <summary>
    /// Out-of-range indices get the same color as plain files. The .mp4 check applies only to Other
    /// items and ignores case.
    /// </summary>
    private Color GetBgColor(int idx)
    {
        if(idx < 0 || idx >= _items.Count) return Color.FromArgb(35, 35, 35);
        var item = _items[idx];
        bool isMp4 = item.Kind == ItemKind.Other && Path.GetExtension(item.Path).Equals(".mp4", StringComparison.OrdinalIgnoreCase);
        return item.Kind switch
        {
            ItemKind.Folder   => Color.FromArgb(30, 40, 65),
            ItemKind.Shortcut => Color.FromArgb(60, 55, 30),
            ItemKind.Zip      => Color.FromArgb(55, 40, 35),
            _ => isMp4        ? Color.FromArgb(65, 30, 40)
                              : Color.FromArgb(35, 35, 35)
        };
    }

    /// <summary>
    /// A TextBox exists inside a wrapper only while `StartRename`'s editor is open, because both
    /// commit and Escape remove it.
    /// </summary>
    private bool IsRenaming()
    {
        // TextBoxが表示中かどうか
        foreach(Control ctrl in _thumbPanel.Controls)
        {
            if(ctrl is Panel wrapper)
                foreach(Control inner in wrapper.Controls)
                    if(inner is TextBox) return true;
        }
        return false;
    }

    /// <summary>
    /// Overlays a TextBox on the item's name label, prefilled with the name minus its extension.
    /// The original extension is appended again on commit, so the extension can't be edited.
    /// Folders edit the full name. Example: for "photo.jpg" the box shows "photo", and typing "cat"
    /// renames the file to "cat.jpg" in the same directory.
    /// </summary>
    private void StartRename(int index)
    {
        // Renaming inside an archive is refused before any editor is created.
        if(RejectIfInZip()) return;
        if(index < 0 || index >= _items.Count) return;
        var item = _items[index];

        // wrapperとlblを特定
        Panel? wrapper = null;
        Label? lbl = null;
        foreach(Control ctrl in _thumbPanel.Controls)
        {
            if(ctrl is Panel wp && (int)wp.Tag == index)
            {
                wrapper = wp;
                foreach(Control inner in wp.Controls)
                    if(inner is Label l && "fname".Equals(l.Tag)) lbl = l;
                break;
            }
        }
        // If no wrapper exists for the item yet, no editor is shown.
        if(wrapper == null) return;

        string nameWithoutExt = item.Kind == ItemKind.Folder ? item.Name : Path.GetFileNameWithoutExtension(item.Name);
        string ext            = item.Kind == ItemKind.Folder ? "" : Path.GetExtension(item.Name);

        // TextBoxをwrapperの同じ位置・幅に配置
        int lblY = lbl != null && lbl.Height > 0 ? lbl.Top : wrapper.Height - 22;
        // The box sits at the label's top. If the label is missing or has no height, it sits 22
        // pixels above the wrapper's bottom.
        var txt = new TextBox
        {
            Left    = lbl?.Left ?? 0,
            Top     = lblY,
            Width   = wrapper.Width,
            Height  = 22,
            Text    = nameWithoutExt,
            BackColor = Color.FromArgb(50, 50, 70),
            ForeColor = Color.White,
            Font    = _fnameFont,
            BorderStyle = BorderStyle.FixedSingle,
        };
        wrapper.Controls.Add(txt);
        txt.BringToFront();

        // 遅延フォーカス
        BeginInvoke(new Action(() => { txt.Focus(); txt.SelectAll(); }));

        // The flag makes commit run at most once. It covers Enter followed by `LostFocus`, and
        // Escape sets it so the following `LostFocus` does nothing.
        bool committed = false;
        Action commit = () =>
        {
            if(committed) return;
            committed = true;
            string newName = txt.Text.Trim();
            wrapper.Controls.Remove(txt);
            txt.Dispose();

            // An empty or unchanged name only removes the editor and touches nothing on disk.
            if(string.IsNullOrEmpty(newName) || newName == nameWithoutExt) return;

            string dir    = Path.GetDirectoryName(item.Path)!;
            string newPath = Path.Combine(dir, item.Kind == ItemKind.Folder
                ? newName
                : newName + ext);
            try
            {
                // `Directory.Move` and `File.Move` throw if the new path already exists. The catch
                // below reports this, and `_items` and the label stay unchanged.
                if(item.Kind == ItemKind.Folder)
                    Directory.Move(item.Path, newPath);
                else
                    File.Move(item.Path, newPath);

                // The entry is replaced in place at the same index with the same kind. The grid is
                // not reloaded or re-sorted, and only the label text is updated.
                _items[index] = new FolderItem(newPath, item.Kind);
                if(lbl != null) lbl.Text = _items[index].Name;
                SetStatus($"✓ リネーム完了: {(item.Kind == ItemKind.Folder ? newName : newName + ext)}");
            }
            catch(Exception ex)
            {
                MessageBox.Show($"リネーム失敗:\n{ex.Message}", "MIB",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        txt.KeyDown += (s, e) =>
        {
            if(e.KeyCode == Keys.Enter)  { commit(); e.Handled = true; }
            // Escape drops the edit without renaming.
            if(e.KeyCode == Keys.Escape) { committed = true; wrapper.Controls.Remove(txt); txt.Dispose(); }
        };
        txt.LostFocus += (s, e) => commit();
    }

    /// <summary>
    /// Inside an archive, the parent comes from `ZipBrowser.GetParent`. If that parent is itself a
    /// zip path, the move stays inside the archive. Otherwise it leaves the archive for the real
    /// folder that holds it, and the zip file's own path becomes the item to select. In every case,
    /// `_selectAfterLoadPath` makes the item just left selected after the load.
    /// </summary>
    private void NavigateUp()
    {
        if(_currentFolder == null) return;

        if(InZip)
        {
            // zip内: 内部フォルダの一番上なら実フォルダ（zip含む）に戻る
            string? parentZip = ZipBrowser.GetParent(_currentFolder);
            // An empty parent means there is nowhere higher to go, so nothing happens.
            if(string.IsNullOrEmpty(parentZip)) return;

            string cameFrom = _currentFolder;

            if(!ZipBrowser.IsZipPath(parentZip))
            {
                // 実フォルダに戻る
                if(!Directory.Exists(parentZip)) return;

                // zipのファイルパスを取得
                if(ZipBrowser.TryParse(_currentFolder, out string? zipFile, out _))
                    cameFrom = zipFile;

                // ツリーを選択中フォルダまで展開して、zip位置を選択状態にする
                ExpandTreeToFolder(parentZip);
            }

            _selectAfterLoadPath = cameFrom;
            LoadFolder(parentZip, pushHistory: true);
            return;
        }

        // 通常フォルダ: 親フォルダに移動
        string? parent = Path.GetDirectoryName(_currentFolder.TrimEnd(Path.DirectorySeparatorChar));

        // ドライブ直下ではGetDirectoryNameがnullを返す可能性がある
        // その場合はアクションしない（ルートより上には行かない）
        if(parent == null || !Directory.Exists(parent)) return;

        // Example: "C:\A\B\" is trimmed to "C:\A\B", so the parent is "C:\A" and "C:\A\B" is
        // selected after loading.
        ExpandTreeToFolder(parent);
        _selectAfterLoadPath = _currentFolder;
        LoadFolder(parent, pushHistory: true);
    }

    /// <summary>
    /// Uses the fixed folder when the startup mode asks for one and it exists, then falls back to
    /// the user's Pictures folder. If neither applies, it only reports a status message.
    /// </summary>
    private void NavigateHome()
    {
        string? target = null;

        if(AppSettings.StartupMode == StartupFolderMode.FixedFolder
           && !string.IsNullOrEmpty(AppSettings.FixedFolder)
           && Directory.Exists(AppSettings.FixedFolder))
        {
            target = AppSettings.FixedFolder;
        }

        if(target == null)
        {
            string images = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if(Directory.Exists(images)) target = images;
        }

        if(target == null) { SetStatus("ホームフォルダが設定されていません"); return; }

        ExpandTreeToFolder(target);
        LoadFolder(target, pushHistory: true);
    }

    /// <summary>
    /// The tree is refreshed before the folder reloads. The reload pushes no history entry.
    /// </summary>
    private void RefreshCurrent()
    {
        RefreshExpandedTree();
        if(_currentFolder != null)
            LoadFolder(_currentFolder, pushHistory: false);
    }

    /// <summary>
    /// Pops the back stack and pushes the current folder onto the forward stack before loading.
    /// Passing `pushHistory: false` keeps `LoadFolder` from pushing again. The tree is only moved
    /// for paths outside archives.
    /// </summary>
    private void NavigateBack()
    {
        if(_navHistory.Count == 0) return;
        string prev = _navHistory.Pop();
        // Relies on `_currentFolder` being set whenever the back stack has entries.
        _navForward.Push(_currentFolder!);
        LoadFolder(prev, pushHistory: false);
        // ツリーを移動先まで展開・スクロール
        if(!ZipBrowser.IsZipPath(prev))
            ExpandTreeToFolder(prev);
        _btnNavForward.Enabled = _navForward.Count > 0;
    }

    /// <summary>
    /// Mirrors `NavigateBack` with the two stacks swapped, and updates both button states
    /// afterwards.
    /// </summary>
    private void NavigateForward()
    {
        if(_navForward.Count == 0) return;
        string next = _navForward.Pop();
        _navHistory.Push(_currentFolder!);
        LoadFolder(next, pushHistory: false);
        if(!ZipBrowser.IsZipPath(next))
            ExpandTreeToFolder(next);
        _btnNavBack.Enabled = _navHistory.Count > 0;
        _btnNavForward.Enabled = _navForward.Count > 0;
    }

    /// <summary>
    /// Acts by item kind. Images open in the viewer. Folders and zips are loaded into the grid with
    /// a history entry. Shortcuts follow their target. Other files open with their shell
    /// association.
    /// </summary>
    private void OnItemActivate(int index)
    {
        if(index < 0 || index >= _items.Count) return;
        var item = _items[index];

        switch(item.Kind)
        {
            case ItemKind.Image:
                OpenViewer(index);
                break;

            case ItemKind.Folder:
                // zip内フォルダへの遷移はツリーを動かさない
                if(!ZipBrowser.IsZipPath(item.Path))
                    ExpandTreeToFolder(item.Path);
                LoadFolder(item.Path, pushHistory: true);
                break;

            case ItemKind.Zip:
                // zipの中を開く
                LoadFolder(ZipBrowser.Make(item.Path, ""), pushHistory: true);
                break;

            case ItemKind.Shortcut:
                // A folder target is navigated to. An existing .zip target opens in the viewer
                // rather than being browsed. Any other existing file opens through the shell. An
                // unresolved or missing target does nothing.
                string? target = ResolveLnk(item.Path);
                if(target != null && Directory.Exists(target))
                {
                    ExpandTreeToFolder(target);
                    LoadFolder(target, pushHistory: true);
                }
                else if(target != null && target.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && File.Exists(target))
                {
                    OpenZipViewer(target);
                }
                else if(target != null && File.Exists(target))
                {
                    try { Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true }); }
                    catch(Exception ex) { MessageBox.Show(ex.Message); }
                }
                break;

            case ItemKind.Other:
                // The shell opens the file with its associated program, and any failure is shown
                // as a message.
                try { Process.Start(new ProcessStartInfo { FileName = item.Path, UseShellExecute = true }); }
                catch(Exception ex) { MessageBox.Show(ex.Message); }
                break;
        }
    }

    /// <summary>
    /// Opens the archive's images in a modeless viewer starting at the first image. An archive with
    /// no images only sets a status message.
    /// </summary>
    private void OpenZipViewer(string zipPath)
    {
        var paths = ZipImageLoader.GetImagePaths(zipPath);
        if(paths == null || paths.Count == 0)
        {
            SetStatus("zip内に画像が見つかりませんでした");
            return;
        }
        // Only one viewer is kept. The old one is closed before the field is reassigned.
        if(_viewer != null && !_viewer.IsDisposed) { _viewer.Close(); _viewer = null!; }
        _viewer      = new ViewerForm(paths, 0);
        // When the viewer closes, the field is cleared and focus returns to the main window.
        _viewer.FormClosed += (s, e) => { _viewer = null!; Activate(); };
        _viewer.Show(this);
    }

    /// <summary>
    /// Invokes the shell's "properties" verb on `path`, which opens the system properties dialog.
    /// The result of `ShellExecuteEx` is not checked, and exceptions are swallowed.
    /// </summary>
    private void ShowProperties(string path)
    {
        try
        {
            var info = new SHELLEXECUTEINFO
            {
                cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SHELLEXECUTEINFO)),
                fMask  = 0x0CU,   // SEE_MASK_INVOKEIDLIST
                hwnd   = Handle,
                lpVerb = "properties",
                lpFile = path,
                nShow  = 1
            };
            ShellExecuteEx(ref info);
        }
        catch { }
    }

    /// <summary>
    /// Draws the icon associated with the shortcut file onto a new `size` by `size` bitmap, which
    /// the caller then owns. The extracted icon is disposed on return. Any failure, or a missing
    /// icon, yields null.
    /// </summary>
    private static Bitmap? GetShortcutIcon(string lnkPath, int size)
    {
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(lnkPath);
            if(icon == null) return null;
            var bmp = new Bitmap(size, size);
            using var g = Graphics.FromImage(bmp);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawIcon(icon, new Rectangle(0, 0, size, size));
            return bmp;
        }
        catch { return null; }
    }
}
