/*
 * Covers the folder tree and navigation: listing subfolders on expand, renaming by label edit,
 * back and forward history, and rejecting a typed path that doesn't exist.
 */
namespace LorraVex.Tests;

public class TreeTests : UiTest
{
    private static TreeView Tree(MainForm f) => Get<TreeView>(f, "_folderTree");

    [Fact]
    public void ExpandingANodeListsItsSubFolders()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "b"));
        Directory.CreateDirectory(Path.Combine(Dir, "a", "deep"));
        var f = Open(Dir);
        var node = Tree(f).SelectedNode;
        // A node's Tag holds its full path; after opening, the selected node is the start folder.
        Assert.Equal(Dir, node.Tag);
        node.Expand();
        // Children are listed by name, so "a" comes before "b" regardless of creation order. "a"
        // has one node under it because it contains "deep"; "b" is empty.
        Assert.Equal(new[] { "a", "b" }, node.Nodes.Cast<TreeNode>().Select(n => n.Text));
        Assert.Equal(1, node.Nodes[0].Nodes.Count);
        Assert.Equal(0, node.Nodes[1].Nodes.Count);
    }

    [Fact]
    public void LabelEditRenamesAndEmptyLabelDoesNot()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "old"));
        var f = Open(Dir);
        var node = Tree(f).SelectedNode;
        node.Expand();
        var child = node.Nodes[0];
        child.BeginEdit();
        // A whitespace-only label must cancel the edit and leave the folder as it is. The handler
        // is called directly with made-up event args.
        var empty = new NodeLabelEditEventArgs(child, " ");
        Call(f, "FolderTree_AfterLabelEdit", null, empty);
        Assert.True(empty.CancelEdit);
        Assert.True(Directory.Exists(Path.Combine(Dir, "old")));
        // A valid label renames the folder on disk and updates the node's Tag to the new path.
        Call(f, "FolderTree_AfterLabelEdit", null, new NodeLabelEditEventArgs(child, "new"));
        Assert.True(Directory.Exists(Path.Combine(Dir, "new")));
        Assert.False(Directory.Exists(Path.Combine(Dir, "old")));
        Assert.Equal(Path.Combine(Dir, "new"), child.Tag);
    }

    [Fact]
    public void BackThenForwardReturns()
    {
        string sub = Path.Combine(Dir, "sub");
        Directory.CreateDirectory(sub);
        var f = Open(Dir);
        // Item 0 is the only entry, "sub". Opening it creates history, so back is enabled and
        // forward is not.
        Call(f, "OnItemActivate", 0);
        Pump(() => Loaded(f));
        var back = Get<ToolStripButton>(f, "_btnNavBack");
        var forward = Get<ToolStripButton>(f, "_btnNavForward");
        Assert.True(back.Enabled);
        Assert.False(forward.Enabled);
        // Going back flips the two buttons. Going forward restores "sub" and moves the tree
        // selection with it.
        Call(f, "NavigateBack");
        Assert.Equal(Dir, Get<string>(f, "_currentFolder"));
        Assert.False(back.Enabled);
        Assert.True(forward.Enabled);
        Call(f, "NavigateForward");
        Assert.Equal(sub, Get<string>(f, "_currentFolder"));
        Assert.Equal(sub, Tree(f).SelectedNode.Tag);
    }

    [Fact]
    public void BadAddressKeepsTheCurrentFolder()
    {
        var f = Open(Dir);
        Get<ToolStripTextBox>(f, "_txtPath").Text = Path.Combine(Dir, "missing");
        // Enter with a missing path must leave the current folder unchanged and put the fixed
        // not-found text at the start of the status.
        Call(f, "TxtPath_KeyDown", null, new KeyEventArgs(Keys.Enter));
        Assert.Equal(Dir, Get<string>(f, "_currentFolder"));
        Assert.StartsWith("フォルダが見つかりません", Status(f));
    }
}
