/*
 * Builds a two-column settings dialog from the current AppSettings values and writes them back
 * only when the dialog closes with OK. The constructor adds rows in a fixed order through Heading
 * and Row, and each editor control is named after the setting it edits. Color buttons are kept in
 * _colors and the program list in _programs. Apply reads every other value back by control name
 * through Get, and it runs from OnFormClosed, so pressing Cancel leaves AppSettings as it was.
 */
namespace LorraVex.App;

/// <summary>
/// ⚙ 設定。各項目のコントロールは設定と同じ名前（Name）を持つ。OK で AppSettings に書き込み、
/// キャンセルでは何も変えない。
/// </summary>
public class SettingsForm : Form
{
    /// <summary>
    /// No RowCount is set, so the table grows by rows as controls are added. Each pair of
    /// Controls.Add calls fills one row, with the label in column 0 and the editor in column 1.
    /// </summary>
    private readonly TableLayoutPanel _table = new()
    {
        Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(8),
    };
    /// <summary>
    /// The keys are setting names. ColorButton fills this dictionary, and both the reset button and
    /// Apply index it directly, so a key that was never registered throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, Button> _colors = new();
    /// <summary>
    /// Each row holds a name subitem and a path subitem. Apply reads them back by position, so the
    /// column order must stay name first and path second.
    /// </summary>
    private readonly ListView _programs = new()
    {
        Name = "ExternalPrograms", View = View.Details, FullRowSelect = true, Height = 110, Width = 330,
    };

    public SettingsForm()
    {
        Text            = "設定";
        StartPosition   = FormStartPosition.CenterParent;
        Size            = new Size(620, 760);
        MinimizeBox     = MaximizeBox = false;
        // The label column is fixed at 220 pixels, and the editor column takes all the remaining
        // width.
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        Heading("表示");
        // The float setting is cast to decimal for NumericUpDown. Passing decimals = 1 gives one
        // decimal place and a step of 0.5 within the range 6 to 24.
        Row("文字の大きさ", Number("FontSize", (decimal)AppSettings.FontSize, 6, 24, 1));
        Row("ファイル名の文字の大きさ", Number("FileNameFontSize", (decimal)AppSettings.FileNameFontSize, 6, 24, 1));
        Row("名前の色: フォルダ", ColorButton("NameColorFolder", AppSettings.NameColorFolder));
        Row("名前の色: ショートカット", ColorButton("NameColorShortcut", AppSettings.NameColorShortcut));
        Row("名前の色: zip", ColorButton("NameColorZip", AppSettings.NameColorZip));
        Row("名前の色: ファイル", ColorButton("NameColorFile", AppSettings.NameColorFile));
        var reset = new Button { Text = "既定の色に戻す", AutoSize = true };
        // This handler only recolors the four buttons. The new colors reach AppSettings only if
        // the dialog is later closed with OK.
        reset.Click += (s, e) =>
        {
            _colors["NameColorFolder"].BackColor   = AppSettings.DefaultNameColorFolder;
            _colors["NameColorShortcut"].BackColor = AppSettings.DefaultNameColorShortcut;
            _colors["NameColorZip"].BackColor      = AppSettings.DefaultNameColorZip;
            _colors["NameColorFile"].BackColor     = AppSettings.DefaultNameColorFile;
        };
        Row("", reset);
        // The text is stored exactly as typed, apart from trimming.
        // DirectoryScanner.HiddenExtensionList splits it into separate extensions later.
        Row("隠す拡張子（, 区切り）", new TextBox { Name = "HiddenExtensions", Text = AppSettings.HiddenExtensions, Width = 330 });

        Heading("画像変換");
        Row("JPG の画質", Number("ConvertJpgQuality", AppSettings.ConvertJpgQuality, 1, 100, 0));
        Row("WebP の画質", Number("ConvertWebpQuality", AppSettings.ConvertWebpQuality, 1, 100, 0));
        Row("", Check("ConvertDeleteOriginal", "変換後に元のファイルを削除する", AppSettings.ConvertDeleteOriginal));

        Heading("起動");
        var startup = new ComboBox { Name = "StartupMode", DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        startup.Items.AddRange(new object[] { "前回のフォルダ", "固定フォルダ" });
        // The item index is the StartupFolderMode value cast to int. The two items must therefore
        // stay in the enum's order, because Apply casts SelectedIndex back the same way.
        startup.SelectedIndex = (int)AppSettings.StartupMode;
        Row("起動時のフォルダ", startup);
        Row("固定フォルダ", FolderBox("FixedFolder", AppSettings.FixedFolder));
        Row("", Check("PreloadAllThumbnails", "フォルダのサムネイルをすべて先読みする", AppSettings.PreloadAllThumbnails));
        Row("", Check("ClearOrphanedCacheOnStartup", "起動時に元画像の無いキャッシュを削除する", AppSettings.ClearOrphanedCacheOnStartup));

        Heading("確認・zip");
        Row("", Check("ConfirmBeforeDelete", "削除の前に確認する", AppSettings.ConfirmBeforeDelete));
        Row("", Check("ConfirmBeforeOverwrite", "上書きの前に確認する", AppSettings.ConfirmBeforeOverwrite));
        Row("", Check("ZipExtractPrefixZipName", "解凍したものの名前の前に zip の名前を付ける", AppSettings.ZipExtractPrefixZipName));

        Heading("キャッシュ");
        Row("", Check("CacheDirUseDefault", "既定のフォルダ（実行ファイルの横の cache）を使う", AppSettings.CacheDirUseDefault));
        Row("キャッシュフォルダ", FolderBox("CacheDirCustom", AppSettings.CacheDirCustom));

        Heading("プログラムから開く");
        _programs.Columns.Add("名前", 100);
        _programs.Columns.Add("プログラム", 220);
        foreach (var p in AppSettings.ExternalPrograms) _programs.Items.Add(new ListViewItem(new[] { p.Name, p.Path }));
        Row("登録済み", _programs);
        var progName = new TextBox { Name = "ProgramName", Width = 100 };
        // FolderBox returns a panel rather than the text box. Its text box is Controls[0] because
        // FolderBox adds the text box before the button.
        var progPath = FolderBox("ProgramPath", "", file: true);
        var add = new Button { Text = "追加", AutoSize = true };
        add.Click += (s, e) =>
        {
            // A blank path adds nothing. A blank name falls back to the file name without its
            // extension, so C:\tools\viewer.exe with no name is listed as "viewer".
            string path = progPath.Controls[0].Text.Trim();
            if (path.Length == 0) return;
            string name = progName.Text.Trim();
            _programs.Items.Add(new ListViewItem(new[] { name.Length > 0 ? name : Path.GetFileNameWithoutExtension(path), path }));
            // Both input boxes are cleared once the row is added, ready for the next program.
            progName.Text = progPath.Controls[0].Text = "";
        };
        var remove = new Button { Text = "削除", AutoSize = true };
        remove.Click += (s, e) => { foreach (ListViewItem i in _programs.SelectedItems) _programs.Items.Remove(i); };
        Row("名前", progName);
        Row("プログラム", progPath);
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.Add(add);
        buttons.Controls.Add(remove);
        Row("", buttons);

        // A button with a DialogResult closes the form when clicked. OnFormClosed then checks that
        // result to decide whether to call Apply.
        var ok     = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 90 };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Width = 90 };
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40, Padding = new Padding(6) };
        // The flow runs right to left, so Cancel, added first, sits at the right edge and OK sits
        // to its left.
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(ok);
        AcceptButton = ok;
        CancelButton = cancel;
        // The Fill table is added before the Bottom panel. Docking therefore gives the button
        // strip its space first, and the table fills what remains instead of running under the
        // buttons.
        Controls.Add(_table);
        Controls.Add(bottom);
    }

    private void Heading(string text)
    {
        // The bold font is derived from the form's own font. The top margin of 10 separates each
        // section from the rows above it.
        var label = new Label { Text = text, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 10, 0, 2) };
        _table.Controls.Add(label);
        // Spanning both columns makes the heading take a whole row. Without it, the next label
        // would fall into column 1 and shift every later label and editor pair by one cell.
        _table.SetColumnSpan(label, 2);
    }

    private void Row(string label, Control control)
    {
        // An empty label text still takes up the left cell. This keeps check boxes and buttons
        // added with "" in column 1.
        _table.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 6, 0, 0) });
        _table.Controls.Add(control);
    }

    /// <summary>
    /// The object initializer sets Minimum and Maximum before Value, and Value is clamped into that
    /// range. NumericUpDown throws on an out-of-range Value, so a stored quality of 150, for
    /// example, is shown as 100 instead.
    /// </summary>
    private static NumericUpDown Number(string name, decimal value, int min, int max, int decimals) => new()
    {
        Name = name, Minimum = min, Maximum = max, DecimalPlaces = decimals,
        Increment = decimals > 0 ? 0.5m : 1, Value = Math.Max(min, Math.Min(max, value)), Width = 80,
    };

    private static CheckBox Check(string name, string text, bool value) => new() { Name = name, Text = text, Checked = value, AutoSize = true };

    /// <summary>
    /// The color dialog opens with the button's current color, and cancelling it keeps that color.
    /// The button is registered in _colors under its name, so calling this again with the same name
    /// replaces the earlier entry.
    /// </summary>
    private Button ColorButton(string name, Color color)
    {
        var b = new Button { Name = name, BackColor = color, Width = 80, FlatStyle = FlatStyle.Flat };
        b.Click += (s, e) =>
        {
            using var dlg = new ColorDialog { Color = b.BackColor };
            if (dlg.ShowDialog(this) == DialogResult.OK) b.BackColor = dlg.Color;
        };
        return _colors[name] = b;
    }

    /// <summary>パスの欄と「参照...」ボタン（フォルダ、file なら実行ファイル）。</summary>
    private Control FolderBox(string name, string value, bool file = false)
    {
        // WrapContents = false keeps the text box and the browse button on one line. The empty
        // margin lines the pair up with the other table cells.
        var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        // Only the text box carries the setting name, so Get finds it inside this panel through
        // the recursive search.
        var text  = new TextBox { Name = name, Text = value, Width = 260 };
        var pick  = new Button { Text = "参照...", AutoSize = true };
        pick.Click += (s, e) =>
        {
            if (file)
            {
                // Both dialogs start from the text currently in the box, and the text changes only
                // when the dialog returns OK.
                using var dlg = new OpenFileDialog { FileName = text.Text };
                if (dlg.ShowDialog(this) == DialogResult.OK) text.Text = dlg.FileName;
            }
            else
            {
                using var dlg = new FolderBrowserDialog { SelectedPath = text.Text };
                if (dlg.ShowDialog(this) == DialogResult.OK) text.Text = dlg.SelectedPath;
            }
        };
        panel.Controls.Add(text);
        panel.Controls.Add(pick);
        return panel;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Apply runs before base.OnFormClosed raises FormClosed. Handlers of that event therefore
        // already see the updated settings.
        if (DialogResult == DialogResult.OK) Apply();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// The search includes nested children and takes the first match. An unknown name throws
    /// IndexOutOfRangeException, and a control of the wrong type throws InvalidCastException.
    /// </summary>
    private T Get<T>(string name) where T : Control => (T)Controls.Find(name, true)[0];

    private void Apply()
    {
        AppSettings.FontSize                    = (float)Get<NumericUpDown>("FontSize").Value;
        AppSettings.FileNameFontSize            = (float)Get<NumericUpDown>("FileNameFontSize").Value;
        AppSettings.NameColorFolder             = _colors["NameColorFolder"].BackColor;
        AppSettings.NameColorShortcut           = _colors["NameColorShortcut"].BackColor;
        AppSettings.NameColorZip                = _colors["NameColorZip"].BackColor;
        AppSettings.NameColorFile               = _colors["NameColorFile"].BackColor;
        AppSettings.HiddenExtensions            = Get<TextBox>("HiddenExtensions").Text.Trim();
        // Both quality editors have zero decimal places, so the cast from decimal to int loses
        // nothing.
        AppSettings.ConvertJpgQuality           = (int)Get<NumericUpDown>("ConvertJpgQuality").Value;
        AppSettings.ConvertWebpQuality          = (int)Get<NumericUpDown>("ConvertWebpQuality").Value;
        AppSettings.ConvertDeleteOriginal       = Get<CheckBox>("ConvertDeleteOriginal").Checked;
        // This casts back with the same index-to-enum mapping the constructor used when it set
        // SelectedIndex.
        AppSettings.StartupMode                 = (StartupFolderMode)Get<ComboBox>("StartupMode").SelectedIndex;
        AppSettings.FixedFolder                 = Get<TextBox>("FixedFolder").Text.Trim();
        AppSettings.PreloadAllThumbnails        = Get<CheckBox>("PreloadAllThumbnails").Checked;
        AppSettings.ClearOrphanedCacheOnStartup = Get<CheckBox>("ClearOrphanedCacheOnStartup").Checked;
        AppSettings.ConfirmBeforeDelete         = Get<CheckBox>("ConfirmBeforeDelete").Checked;
        AppSettings.ConfirmBeforeOverwrite      = Get<CheckBox>("ConfirmBeforeOverwrite").Checked;
        AppSettings.ZipExtractPrefixZipName     = Get<CheckBox>("ZipExtractPrefixZipName").Checked;
        AppSettings.CacheDirUseDefault          = Get<CheckBox>("CacheDirUseDefault").Checked;
        AppSettings.CacheDirCustom              = Get<TextBox>("CacheDirCustom").Text.Trim();
        // The program list is rebuilt as a new list in the order the rows are displayed. Removed
        // rows simply do not appear in it.
        AppSettings.ExternalPrograms = _programs.Items.Cast<ListViewItem>()
            .Select(i => new ExternalProgram { Name = i.SubItems[0].Text, Path = i.SubItems[1].Text }).ToList();
    }
}
