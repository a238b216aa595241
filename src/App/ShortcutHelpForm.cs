/*
 * Shows a read-only two-column list of keyboard shortcuts, filled row by row from a static table.
 * The window's position and size are read from AppSettings on opening and written back when it
 * closes in the normal state. KeyPreview lets the form see Escape first, so Escape closes the
 * window whichever control has focus.
 */
namespace LorraVex.App;

/// <summary>F1: キーボードショートカットの一覧。位置と大きさは AppSettings に残す。</summary>
public class ShortcutHelpForm : Form
{
    /// <summary>
    /// Each row is a key and an action. Section titles and the blank spacer are ordinary rows in
    /// the same table, so they appear as list items.
    /// </summary>
    private static readonly string[,] Keys =
    {
        { "■ 一覧", "" },
        { "Enter / ダブルクリック", "開く（画像はビューア、フォルダ・zipは中へ）" },
        { "Backspace / Esc / Ctrl+↑", "上のフォルダへ" },
        { "Ctrl+← / Ctrl+→", "戻る / 進む" },
        { "矢印キー（Shift で範囲）", "選択を移動" },
        { "クリック / Ctrl+クリック / Shift+クリック", "選択 / 追加・解除 / 範囲" },
        { "Ctrl+A", "すべて選択" },
        { "Ctrl+Home / Ctrl+End", "先頭 / 末尾へ" },
        { "F2", "名前の変更" },
        { "Delete", "ゴミ箱に削除" },
        { "Ctrl+C / Ctrl+X / Ctrl+V", "コピー / 切り取り / 貼り付け" },
        { "Ctrl+B", "現在のフォルダをブックマークに追加" },
        { "F5", "更新" },
        { "Ctrl+4 / Ctrl+F", "レイアウト 4K / FHD を適用" },
        { "Ctrl+Shift+4 / Ctrl+Shift+F", "今のレイアウトを 4K / FHD に保存" },
        { "F1", "このヘルプ" },
        { "", "" },
        { "■ ビューア", "" },
        { "→ / ←", "次 / 前（右から左では逆）" },
        { "↓ PageDown Space / ↑ PageUp", "次 / 前" },
        { "ホイール / クリック", "ページをめくる" },
        { "Home / End", "最初 / 最後" },
        { "S", "見開き: 自動 → 単ページ → 見開き" },
        { "R", "右から左 / 左から右" },
        { "Esc", "閉じる" },
    };

    public ShortcutHelpForm()
    {
        Text          = "ショートカットキー";
        // Manual positioning makes the saved Location take effect instead of a position chosen by
        // the system.
        StartPosition = FormStartPosition.Manual;
        Location      = AppSettings.HelpWindowLocation;
        Size          = AppSettings.HelpWindowSize;
        BackColor     = Color.FromArgb(30, 30, 30);
        var list = new ListView
        {
            Dock          = DockStyle.Fill,
            View          = View.Details,
            FullRowSelect = true,
            HeaderStyle   = ColumnHeaderStyle.Nonclickable,
            BackColor     = Color.FromArgb(30, 30, 30),
            ForeColor     = Color.FromArgb(220, 220, 220),
            Font          = new Font("Meiryo UI", AppSettings.FontSize),
        };
        list.Columns.Add("キー", 240);
        list.Columns.Add("操作", 250);
        // GetLength(0) is the number of rows in the two-dimensional table.
        for (int i = 0; i < Keys.GetLength(0); i++)
            list.Items.Add(new ListViewItem(new[] { Keys[i, 0], Keys[i, 1] }));
        Controls.Add(list);
        KeyPreview = true;
        // The enum is written in full because this class's own Keys field hides the name
        // System.Windows.Forms.Keys.
        KeyDown += (s, e) => { if (e.KeyCode == System.Windows.Forms.Keys.Escape) Close(); };
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Bounds are saved only in the normal state. Closing while minimized or maximized leaves
        // the stored window size as it was.
        if (WindowState == FormWindowState.Normal)
        {
            AppSettings.HelpWindowLocation = Location;
            AppSettings.HelpWindowSize     = Size;
        }
        base.OnFormClosing(e);
    }
}
