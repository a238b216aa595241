/*
 * Manages bookmark categories held in AppSettings.BookmarkCategories and shows them in
 * _bookmarkTree. Category nodes carry the BookmarkCategory as their Tag and bookmark nodes carry
 * the path string, and every handler tells the two apart by the Tag type. Edits change the
 * settings lists and then call SaveBookmarks, which saves and rebuilds the whole tree. The tree is
 * therefore only a view of the settings. Expanded state is stored by category name in
 * BookmarkExpandedCategories, so renames and deletions must update that list too.
 */
namespace LorraVex;

public partial class MainForm : Form
{
    // 体験版の上限（カテゴリ数・ブックマークの合計数）
    internal const int TrialMaxCategories = 3;
    internal const int TrialMaxBookmarks  = 10;

    // ツリーを作り直している間の展開・折りたたみは保存しない
    private bool _bookmarkBuilding;

    /// <summary>カテゴリのノード（Tag は BookmarkCategory）の下にフォルダのノード（Tag はパス）。</summary>
    private void BuildBookmarkTree()
    {
        // The Expand calls below raise AfterExpand, and this flag makes that handler ignore them.
        // The finally block clears the flag even if the rebuild throws.
        _bookmarkBuilding = true;
        // The old selection is captured before Clear. A category is matched by reference, since
        // the settings objects outlive the rebuild. A bookmark is matched by its parent category
        // together with an equal path string.
        var selected = _bookmarkTree.SelectedNode;
        _bookmarkTree.BeginUpdate();
        try
        {
            _bookmarkTree.ShowNodeToolTips = true;
            _bookmarkTree.Nodes.Clear();
            foreach (var cat in AppSettings.BookmarkCategories)
            {
                var catNode = new TreeNode(cat.Name) { Tag = cat };
                foreach (var p in cat.Paths)
                    catNode.Nodes.Add(new TreeNode(BookmarkLabel(p)) { Tag = p, ToolTipText = p });
                _bookmarkTree.Nodes.Add(catNode);
                if (AppSettings.BookmarkExpandedCategories.Contains(cat.Name)) catNode.Expand();
                // 作り直しても選択中のカテゴリ・ブックマークは選択したまま
                if (selected?.Tag == cat) _bookmarkTree.SelectedNode = catNode;
                else if (selected?.Parent?.Tag == cat)
                    _bookmarkTree.SelectedNode = catNode.Nodes.Cast<TreeNode>().FirstOrDefault(n => Equals(n.Tag, selected.Tag));
            }
        }
        finally
        {
            _bookmarkTree.EndUpdate();
            _bookmarkBuilding = false;
        }
    }

    private static string BookmarkLabel(string path)
    {
        // A trailing separator is trimmed so that D:\pics\ is labelled "pics". When GetFileName
        // returns an empty string, the full path is shown instead.
        string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
        return name.Length > 0 ? name : path;
    }

    private void SaveBookmarks()
    {
        // The settings are saved first, then the tree is rebuilt from them.
        AppSettings.Save();
        BuildBookmarkTree();
    }

    private void OpenBookmark(string path)
    {
        // A missing folder is only reported in the status bar, and the bookmark itself is kept.
        if (!Directory.Exists(path)) { SetStatus($"ブックマークのフォルダが見つかりません: {path}"); return; }
        ExpandTreeToFolder(path);
        LoadFolder(path, pushHistory: true);
    }

    private void BookmarkTree_NodeMouseClick(object? sender, TreeNodeMouseClickEventArgs e)
    {
        // A single left click opens a bookmark. Category nodes ignore single clicks and toggle
        // only on a double click.
        if (e.Button == MouseButtons.Left && e.Node.Tag is string path) OpenBookmark(path);
    }

    private void BookmarkTree_NodeMouseDoubleClick(object? sender, TreeNodeMouseClickEventArgs e)
    {
        if (e.Node.Tag is string path) OpenBookmark(path);
        else e.Node.Toggle();
    }

    private void BookmarkTree_AfterExpandCollapse(object? sender, TreeViewEventArgs e)
    {
        // The whole list is recomputed from every top-level node, not just the one that changed,
        // so its order follows the tree.
        if (_bookmarkBuilding) return;
        AppSettings.BookmarkExpandedCategories = _bookmarkTree.Nodes.Cast<TreeNode>()
            .Where(n => n.IsExpanded).Select(n => ((BookmarkCategory)n.Tag).Name).ToList();
        AppSettings.Save();
    }

    /// <summary>体験版の上限を超えるなら知らせて true。</summary>
    private bool TrialLimitReached(bool category)
    {
        // The checks use >=. With 3 categories a fourth is refused, and with 10 bookmarks across
        // all categories an eleventh is refused.
        bool over = category
            ? AppSettings.BookmarkCategories.Count >= TrialMaxCategories
            : AppSettings.BookmarkCategories.Sum(c => c.Paths.Count) >= TrialMaxBookmarks;
        if (over)
            MessageBox.Show(category
                    ? $"体験版ではカテゴリは {TrialMaxCategories} 個までです。"
                    : $"体験版ではブックマークは合計 {TrialMaxBookmarks} 件までです。",
                "MIB", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return over;
    }

    private void AddBookmark(BookmarkCategory cat, string path)
    {
        // Duplicates are checked case-insensitively and only within this category, so the same
        // path can sit in two categories.
        if (cat.Paths.Contains(path, StringComparer.OrdinalIgnoreCase)) { SetStatus($"既にブックマークにあります: {cat.Name}"); return; }
        if (TrialLimitReached(category: false)) return;
        cat.Paths.Add(path);
        SaveBookmarks();
        SetStatus($"★ ブックマークに追加 [{cat.Name}]: {path}");
    }

    /// <summary>Ctrl+B: 選択中のカテゴリ（なければ先頭）に現在のフォルダを追加する。</summary>
    private void AddCurrentFolderToBookmark()
    {
        // Zip locations are not bookmarked. OpenBookmark requires Directory.Exists, so a zip path
        // could never be opened again.
        if (_currentFolder == null || InZip) return;
        var node = _bookmarkTree.SelectedNode;
        // The target is the selected category, then the category of a selected bookmark, then the
        // first category. Index 0 stays valid because deleting the last remaining category is
        // disabled.
        var cat = (node?.Tag as BookmarkCategory) ?? (node?.Parent?.Tag as BookmarkCategory) ?? AppSettings.BookmarkCategories[0];
        AddBookmark(cat, _currentFolder);
    }

    private ToolStripMenuItem MakeAddBookmarkMenuItem(string path)
    {
        var item = new ToolStripMenuItem("ブックマークに追加");
        foreach (var cat in AppSettings.BookmarkCategories)
        {
            var c = cat;
            item.DropDownItems.Add(c.Name, null, (s, e) => AddBookmark(c, path));
        }
        return item;
    }

    /// <summary>「ブックマークへ移動／コピー」: カテゴリごとのサブメニューにブックマークを並べる。</summary>
    private ToolStripMenuItem MakeBookmarkTransferMenuItem(List<int> targets, string label, bool copy)
    {
        var item = new ToolStripMenuItem(label.Length > 0 ? label : copy ? "ブックマークへコピー" : "ブックマークへ移動");
        foreach (var cat in AppSettings.BookmarkCategories)
        {
            // A category with no bookmarks appears greyed out.
            var catItem = new ToolStripMenuItem(cat.Name) { Enabled = cat.Paths.Count > 0 };
            foreach (var p in cat.Paths)
            {
                string dest = p;
                // PathsOf(targets) runs when the entry is clicked, not when the menu is built.
                catItem.DropDownItems.Add(BookmarkLabel(dest), null, (s, e) => TransferAndReport(PathsOf(targets), dest, copy)).ToolTipText = dest;
            }
            item.DropDownItems.Add(catItem);
        }
        return item;
    }

    private void AddCategory()
    {
        if (TrialLimitReached(category: true)) return;
        string name = "新しいカテゴリ";
        // The name gets the next free suffix. If the base name and " 2" are already taken, the new
        // category gets " 3".
        for (int n = 2; AppSettings.BookmarkCategories.Any(c => c.Name == name); n++) name = $"新しいカテゴリ {n}";
        AppSettings.BookmarkCategories.Add(new BookmarkCategory { Name = name });
        // The new name is added to the expanded list so the category opens expanded after the
        // rebuild.
        AppSettings.BookmarkExpandedCategories.Add(name);
        SaveBookmarks();
        // The rebuild places the new category last, and editing starts on that node so it can be
        // renamed at once.
        _bookmarkTree.Nodes[_bookmarkTree.Nodes.Count - 1].BeginEdit();
    }

    private void BookmarkTree_MouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;
        var node = _bookmarkTree.GetNodeAt(e.Location);
        var menu = new ContextMenuStrip();
        if (node?.Tag is string path)
        {
            menu.Items.Add("開く", null, (s, ev) => OpenBookmark(path));
            // The path is removed from the clicked node's parent category using default string
            // equality, and then the tree is rebuilt.
            menu.Items.Add("ブックマークから削除", null, (s, ev) =>
            {
                ((BookmarkCategory)node.Parent.Tag).Paths.Remove(path);
                SaveBookmarks();
            });
            menu.Items.Add(new ToolStripSeparator());
        }
        menu.Items.Add("カテゴリを追加", null, (s, ev) => AddCategory());
        if (node?.Tag is BookmarkCategory cat)
        {
            menu.Items.Add("カテゴリ名を変更", null, (s, ev) => node.BeginEdit());
            // Deleting a category also drops its bookmarks. The entry is disabled when only one
            // category remains.
            menu.Items.Add("カテゴリを削除", null, (s, ev) =>
            {
                AppSettings.BookmarkCategories.Remove(cat);
                AppSettings.BookmarkExpandedCategories.Remove(cat.Name);
                SaveBookmarks();
            }).Enabled = AppSettings.BookmarkCategories.Count > 1;
        }
        menu.Show(_bookmarkTree, e.Location);
    }

    /// <summary>カテゴリ名だけ変更できる。空や他のカテゴリと同じ名前は受け付けない。</summary>
    private void BookmarkTree_AfterLabelEdit(object? sender, NodeLabelEditEventArgs e)
    {
        string? name = e.Label?.Trim();
        // Label is null when editing ends with no change, and bookmark nodes are always refused.
        // Only categories can therefore be renamed, and keeping the same name saves nothing.
        if (e.Node?.Tag is not BookmarkCategory cat || name == null || name == cat.Name) { e.CancelEdit = true; return; }
        if (name.Length == 0 || AppSettings.BookmarkCategories.Any(c => c != cat && c.Name == name))
        {
            e.CancelEdit = true;
            SetStatus("カテゴリ名が空か、既に同じ名前のカテゴリがあります");
            return;
        }
        // The expanded-list entry is looked up while cat.Name still holds the old name, then
        // replaced in place so the category stays expanded.
        int i = AppSettings.BookmarkExpandedCategories.IndexOf(cat.Name);
        if (i >= 0) AppSettings.BookmarkExpandedCategories[i] = name;
        cat.Name = name;
        // Nothing is rebuilt here, because the accepted edit already shows the new text on the
        // node.
        AppSettings.Save();
    }

    private void BookmarkTree_ItemDrag(object? sender, ItemDragEventArgs e)
    {
        // Only bookmark nodes start a drag. Categories cannot be dragged.
        if (e.Item is TreeNode { Tag: string } node) _bookmarkTree.DoDragDrop(node, DragDropEffects.Move);
    }

    private void BookmarkTree_DragOver(object? sender, DragEventArgs e)
    {
        var target = TreeNodeAt(_bookmarkTree, e);
        if (e.Data!.GetDataPresent(typeof(TreeNode)))
            e.Effect = target != null ? DragDropEffects.Move : DragDropEffects.None;
        else if (e.Data.GetDataPresent(DataFormats.FileDrop) && target?.Tag is string p && Directory.Exists(p))
            e.Effect = (e.KeyState & 8) != 0 ? DragDropEffects.Copy : DragDropEffects.Move;
        else
            e.Effect = DragDropEffects.None;
    }

    /// <summary>ブックマークを別のカテゴリ・位置へ並べ替える。サムネイルはそのフォルダへ移動（Ctrl: コピー）。</summary>
    private void BookmarkTree_DragDrop(object? sender, DragEventArgs e)
    {
        var target = TreeNodeAt(_bookmarkTree, e);
        if (target == null) return;
        if (e.Data!.GetData(typeof(TreeNode)) is TreeNode { Tag: string path } dragged)
        {
            if (dragged == target) return;
            // Dropping on a category appends the bookmark at its end. Dropping on a bookmark
            // inserts it before that bookmark, in that bookmark's category.
            var to = (target.Tag as BookmarkCategory) ?? (BookmarkCategory)target.Parent.Tag;
            ((BookmarkCategory)dragged.Parent.Tag).Paths.Remove(path);
            // The path leaves its old category first, and IndexOf runs after that, so positions
            // within the same category stay correct. If the destination already holds the path in
            // any letter case, the dragged copy is simply dropped.
            if (!to.Paths.Contains(path, StringComparer.OrdinalIgnoreCase))
                to.Paths.Insert(target.Tag is string before ? Math.Max(0, to.Paths.IndexOf(before)) : to.Paths.Count, path);
            SaveBookmarks();
        }
        else if (target.Tag is string dest && e.Data.GetData(DataFormats.FileDrop) is string[] files)
            TransferAndReport(files, dest, copy: (e.KeyState & 8) != 0);
    }
}
