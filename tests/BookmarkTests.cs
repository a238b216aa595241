/*
 * UI tests for bookmarks, using helpers from the UiTest base. Open starts the form on a folder
 * with a settings fragment, Call invokes private members by name, Get reads fields, and Pump waits
 * for a condition. Each test checks both the tree and AppSettings.BookmarkCategories.
 */
namespace LorraVex.Tests;

public class BookmarkTests : UiTest
{
    /// <summary>
    /// Two empty categories, A and B.
    /// </summary>
    private const string TwoCategories =
        "<BookmarkCategories><Category name=\"A\" /><Category name=\"B\" /></BookmarkCategories>";

    [Fact]
    public void CtrlBAddsTheFolderOnce()
    {
        var f = Open(Dir, TwoCategories);
        var tree = Get<TreeView>(f, "_bookmarkTree");
        // Selecting category B makes it the target for the add.
        tree.SelectedNode = tree.Nodes[1];
        Call(f, "AddCurrentFolderToBookmark");
        // A second add of the same folder must not create a duplicate.
        Call(f, "AddCurrentFolderToBookmark");
        Assert.Empty(AppSettings.BookmarkCategories[0].Paths);
        Assert.Equal(new[] { Dir }, AppSettings.BookmarkCategories[1].Paths);
        Assert.Equal(Dir, tree.Nodes[1].Nodes[0].ToolTipText);
    }

    [Fact]
    public void CategoryRenamePersistsAndDuplicateIsRefused()
    {
        var f = Open(Dir, TwoCategories);
        var node = Get<TreeView>(f, "_bookmarkTree").Nodes[0];
        node.BeginEdit();
        var dup = new NodeLabelEditEventArgs(node, "B");
        // Renaming A to the existing name B must be cancelled.
        Call(f, "BookmarkTree_AfterLabelEdit", null, dup);
        Assert.True(dup.CancelEdit);
        Call(f, "BookmarkTree_AfterLabelEdit", null, new NodeLabelEditEventArgs(node, "Photos"));
        // The settings are cleared and loaded again, which proves the rename was saved to the
        // settings file.
        AppSettings.BookmarkCategories.Clear();
        AppSettings.Load();
        Assert.Equal(new[] { "Photos", "B" }, AppSettings.BookmarkCategories.Select(c => c.Name));
    }

    [Fact]
    public void TransferMenuMovesIntoBookmarkedFolder()
    {
        string dest = Path.Combine(Dir, "dest");
        Directory.CreateDirectory(dest);
        MakeImage("src/a.png");
        var f = Open(Path.Combine(Dir, "src"), $"<BookmarkCategories><Category name=\"A\"><Folder>{dest}</Folder></Category></BookmarkCategories>");
        var menu = (ToolStripMenuItem)Call(f, "MakeBookmarkTransferMenuItem", new List<int> { 0 }, "", false)!;
        Assert.Equal("ブックマークへ移動", menu.Text);
        ((ToolStripMenuItem)menu.DropDownItems[0]).DropDownItems[0].PerformClick();
        Pump(() => Loaded(f));
        Assert.True(File.Exists(Path.Combine(dest, "a.png")));
        // After the move, the source folder lists nothing.
        Assert.Empty(Names(f));
    }

    [Fact]
    public void TrialLoadsThreeCategoriesAndTenBookmarksFromTheFileAndRefusesMore()
    {
        // Builds n folder entries numbered from "from", for example Dir/0 to Dir/5.
        string Folders(int from, int n) => string.Concat(Enumerable.Range(from, n).Select(i => $"<Folder>{Dir}/{i}</Folder>"));
        var f = Open(Dir, $"<BookmarkCategories><Category name=\"A\">{Folders(0, 6)}</Category><Category name=\"B\">{Folders(6, 5)}</Category>" +
            "<Category name=\"C\" /><Category name=\"D\" /></BookmarkCategories>");
        // Of the 6+5 listed folders, 6 load into A and only 4 into B, 10 in all. C loads empty and
        // D does not appear.
        Assert.Equal(new[] { 6, 4, 0 }, Get<TreeView>(f, "_bookmarkTree").Nodes.Cast<TreeNode>().Select(n => n.Nodes.Count));
        // Each dialog answer is queued before the call that raises the refusal.
        AnswerDialog(DialogResult.OK);
        Call(f, "AddCategory");
        AnswerDialog(DialogResult.OK);
        Call(f, "AddCurrentFolderToBookmark");
        Assert.Equal(3, AppSettings.BookmarkCategories.Count);
        Assert.Equal(10, AppSettings.BookmarkCategories.Sum(c => c.Paths.Count));
    }
}
