/*
 * Runs a lazily filled folder TreeView: each node's Tag holds its full path, and a single child
 * without a Tag is a placeholder, replaced by the real subfolders on first expand.
 * ExpandTreeToFolder walks from the drives down to a path and selects it with _treeSyncing set, so
 * AfterSelect does not load the folder a second time; RefreshExpandedTree re-reads expanded nodes
 * under the same flag. The tree also renames folders by label edit, offers a context menu, takes
 * file drops as a move or copy, and the path box jumps to a typed path on Enter.
 */
namespace LorraVex;

public partial class MainForm : Form
{
    // ExpandTreeToFolder が選択を合わせている間は AfterSelect でフォルダを開かない
    private bool _treeSyncing;

    /// <summary>ドライブを根にしたフォルダツリー。子フォルダは展開したときに読む。</summary>
    private void BuildTree(string? selectPath)
    {
        _folderTree.BeginUpdate();
        _folderTree.Nodes.Clear();
        foreach (var drive in DriveInfo.GetDrives())
        {
            // IsReady can throw for some drives; both that and a drive that is not ready leave it
            // out of the tree.
            try { if (!drive.IsReady) continue; } catch { continue; }
            _folderTree.Nodes.Add(MakeTreeNode(drive.RootDirectory.FullName, drive.Name));
        }
        _folderTree.EndUpdate();
        if (selectPath != null) ExpandTreeToFolder(selectPath);
    }

    /// <summary>子フォルダがあれば仮の子ノード（Tag なし）を付けて「+」を出す。</summary>
    private static TreeNode MakeTreeNode(string path, string text)
    {
        var node = new TreeNode(text) { Tag = path };
        // If the folder cannot be listed, the node gets no placeholder and shows no expander.
        try { if (Directory.EnumerateDirectories(path).Any()) node.Nodes.Add(new TreeNode("…")); } catch { }
        return node;
    }

    private static void FillTreeNode(TreeNode node)
    {
        node.Nodes.Clear();
        try
        {
            // Hidden folders and names starting with '.' are left out unless ShowHiddenFiles is
            // set; the order is culture-aware and ignores case.
            foreach (var d in new DirectoryInfo((string)node.Tag).GetDirectories().OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
                if (AppSettings.ShowHiddenFiles || ((d.Attributes & FileAttributes.Hidden) == 0 && !d.Name.StartsWith(".")))
                    node.Nodes.Add(MakeTreeNode(d.FullName, d.Name));
        }
        catch { }
    }

    private void FolderTree_BeforeExpand(object? sender, TreeViewCancelEventArgs e)
    {
        // Only a single placeholder without a Tag triggers a read, so nodes already filled keep
        // their children.
        if (e.Node!.Nodes.Count == 1 && e.Node.Nodes[0].Tag == null) FillTreeNode(e.Node);
    }

    private void FolderTree_AfterSelect(object? sender, TreeViewEventArgs e)
    {
        // Ignored while the selection is set by code, and when the node is already the shown
        // folder, which avoids a reload and a duplicate history entry.
        if (_treeSyncing || e.Node?.Tag is not string path || path == _currentFolder) return;
        LoadFolder(path, pushHistory: true);
    }

    /// <summary>
    /// Compares by a prefix that ends in a separator, so C:\a\b is under C:\a but C:\ab is not;
    /// case is ignored and trailing separators are trimmed, so C:\ equals C:.
    /// </summary>
    private static bool IsSameOrUnder(string folder, string path)
    {
        char sep = Path.DirectorySeparatorChar;
        folder = folder.TrimEnd(sep);
        path   = path.TrimEnd(sep);
        return string.Equals(folder, path, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(folder + sep, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>フォルダまでノードを展開して選択する（フォルダは読み込まない）。</summary>
    private void ExpandTreeToFolder(string path)
    {
        TreeNode? node = null;
        var nodes = _folderTree.Nodes;
        while (true)
        {
            // At each level picks the node whose path is the longest ancestor of the target, e.g.
            // for D:\x\y it picks D:\, then D:\x, then D:\x\y.
            var next = nodes.Cast<TreeNode>()
                .Where(n => n.Tag is string p && IsSameOrUnder(p, path))
                .OrderByDescending(n => ((string)n.Tag).Length)
                .FirstOrDefault();
            if (next == null) break;
            node = next;
            // Stops once the node is the target itself; otherwise expanding fires BeforeExpand,
            // which reads the children searched next.
            if (IsSameOrUnder(path, (string)node.Tag)) break;
            node.Expand();
            nodes = node.Nodes;
        }
        // With no matching drive the selection is unchanged; if the target is hidden or
        // unreadable, the deepest ancestor found is selected.
        if (node == null) return;
        _treeSyncing = true;
        try { _folderTree.SelectedNode = node; node.EnsureVisible(); }
        finally { _treeSyncing = false; }
    }

    /// <summary>展開中のノードを読み直す。展開状態はそのまま。</summary>
    private void RefreshExpandedTree()
    {
        // Paths of expanded nodes are collected first because FillTreeNode replaces the child node
        // objects, so expansion can only be carried over by path.
        var expanded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Collect(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes)
                if (n.IsExpanded && n.Tag is string p) { expanded.Add(p); Collect(n.Nodes); }
        }
        void Reload(TreeNode node)
        {
            // Collapsed nodes keep their old children; only nodes expanded before are re-read and
            // expanded again, down the tree.
            if (!expanded.Contains((string)node.Tag)) return;
            FillTreeNode(node);
            node.Expand();
            foreach (TreeNode c in node.Nodes) Reload(c);
        }
        Collect(_folderTree.Nodes);
        // The flag stays set during the reload so selection changes caused by clearing nodes do
        // not open folders.
        _treeSyncing = true;
        _folderTree.BeginUpdate();
        try { foreach (TreeNode root in _folderTree.Nodes) Reload(root); }
        finally { _folderTree.EndUpdate(); _treeSyncing = false; }
        if (_currentFolder != null && !InZip) ExpandTreeToFolder(_currentFolder);
    }

    private void FolderTree_AfterLabelEdit(object? sender, NodeLabelEditEventArgs e)
    {
        string? name = e.Label?.Trim();
        // Drive roots (no parent), empty names and unchanged names cancel the edit.
        if (e.Node?.Parent == null || e.Node.Tag is not string oldPath || string.IsNullOrEmpty(name) || name == e.Node.Text)
        {
            e.CancelEdit = true;
            return;
        }
        // The trim makes GetDirectoryName return the parent rather than the folder itself.
        string newPath = Path.Combine(Path.GetDirectoryName(oldPath.TrimEnd(Path.DirectorySeparatorChar))!, name);
        try
        {
            Directory.Move(oldPath, newPath);
        }
        catch (Exception ex)
        {
            e.CancelEdit = true;
            MessageBox.Show($"フォルダ名の変更に失敗しました:\n{ex.Message}", "MIB", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The children still hold old paths in their Tags, so the node is collapsed and reset to a
        // placeholder to be read again from the new path on next expand.
        e.Node.Tag = newPath;
        e.Node.Collapse();
        e.Node.Nodes.Clear();
        e.Node.Nodes.Add(new TreeNode("…"));
        string done = $"✓ リネーム完了: {name}";
        SetStatus(done);
        if (_currentFolder == null || InZip) return;
        // If the shown folder was the renamed one or lay inside it, the list follows to the same
        // relative place, e.g. old C:\a, new C:\b, current C:\a\x loads C:\b\x; a shown parent
        // folder is reloaded to show the new name.
        if (IsSameOrUnder(oldPath, _currentFolder))
            LoadFolder(newPath + _currentFolder.Substring(oldPath.TrimEnd(Path.DirectorySeparatorChar).Length), pushHistory: false);
        else if (IsSameOrUnder(_currentFolder, Path.GetDirectoryName(newPath)!))
            LoadFolder(_currentFolder, pushHistory: false);
        else return;
        // Reached only after a reload, so the rename message is set again for the reloaded list.
        SetStatusAfterLoad(done);
    }

    private void FolderTree_MouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;
        var node = _folderTree.GetNodeAt(e.Location);
        if (node?.Tag is not string path) return;
        var menu = new ContextMenuStrip();
        menu.Items.Add("フォルダを開く", null, (s, ev) => { ExpandTreeToFolder(path); LoadFolder(path, pushHistory: true); });
        menu.Items.Add(MakeAddBookmarkMenuItem(path));
        // Drive roots get no rename entry, matching the label-edit check.
        if (node.Parent != null)
            menu.Items.Add("名前の変更", null, (s, ev) => node.BeginEdit());
        menu.Show(_folderTree, e.Location);
    }

    /// <summary>ドラッグ中のマウスの下のノード。</summary>
    private static TreeNode? TreeNodeAt(TreeView tree, DragEventArgs e) =>
        tree.GetNodeAt(tree.PointToClient(new Point(e.X, e.Y)));

    private void FolderTree_DragOver(object? sender, DragEventArgs e)
    {
        // A drop is accepted only for files dragged over a node whose path is an existing folder.
        bool ok = e.Data!.GetDataPresent(DataFormats.FileDrop) && Directory.Exists(TreeNodeAt(_folderTree, e)?.Tag as string);
        // Ctrl（KeyState 8）を押していればコピー、それ以外は移動
        e.Effect = !ok ? DragDropEffects.None : (e.KeyState & 8) != 0 ? DragDropEffects.Copy : DragDropEffects.Move;
    }

    private void FolderTree_DragDrop(object? sender, DragEventArgs e)
    {
        string? dest = TreeNodeAt(_folderTree, e)?.Tag as string;
        if (dest == null || e.Data!.GetData(DataFormats.FileDrop) is not string[] paths) return;
        // Copy or move is decided again from the key state at drop time.
        TransferAndReport(paths, dest, copy: (e.KeyState & 8) != 0);
    }

    private void TxtPath_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        e.Handled = e.SuppressKeyPress = true;
        string path = _txtPath.Text.Trim();
        // A real folder also syncs the tree before loading; a path inside an existing zip loads
        // without touching the tree, which only holds directories.
        if (Directory.Exists(path))
        {
            ExpandTreeToFolder(path);
            LoadFolder(path, pushHistory: true);
        }
        else if (ZipBrowser.TryParse(path, out var zipFile, out _) && File.Exists(zipFile))
            LoadFolder(path, pushHistory: true);
        else
            SetStatus($"フォルダが見つかりません: {path}");
    }
}
