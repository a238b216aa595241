/*
 * Shows images full-window, one or two at a time, starting at _index in the given path list.
 * _pages always holds the images at _index and _index+1, loaded together whenever _index moves.
 * IsSpread and PageCount are recomputed from settings and window shape on each use. Paging,
 * painting and the title all follow these two values, and keys S and R change the settings they
 * read and save them straight away.
 */
namespace LorraVex.Viewer;

/// <summary>
/// 画像ビューア。画像をウィンドウに合わせて表示し、矢印キー・ホイール・クリックでページをめくる。
/// 見開き: AppSettings.ViewerSpreadMode（-1 自動: 横長のウィンドウなら 2 ページ / 0 単ページ / 1 見開き）、
/// AppSettings.ViewerRightToLeft なら次のページを左に置き、矢印キーの向きも逆にする。
/// </summary>
public class ViewerForm : Form
{
    private readonly List<string> _paths;
    /// <summary>
    /// _index is the first page shown; in spread mode the second page is _index+1.
    /// </summary>
    private int _index;
    // _index から 2 ページ分（見開きで使う）。読めなかったページは null
    private readonly Bitmap?[] _pages = new Bitmap?[2];

    public ViewerForm(List<string> paths, int index)
    {
        _paths = paths;
        // Out-of-range starts are clamped: index 7 with 5 paths starts at 4.
        _index = Math.Max(0, Math.Min(paths.Count - 1, index));
        BackColor      = Color.Black;
        ForeColor      = Color.FromArgb(220, 220, 220);
        DoubleBuffered = true;
        StartPosition  = FormStartPosition.CenterScreen;
        Size           = new Size(1200, 900);
        KeyPreview     = true;
        LoadPages();
    }

    /// <summary>
    /// Mode 1 always shows a spread, mode -1 only when the window is wider than it is tall, and any
    /// other value never does.
    /// </summary>
    private bool IsSpread => AppSettings.ViewerSpreadMode == 1
        || (AppSettings.ViewerSpreadMode == -1 && ClientSize.Width > ClientSize.Height);

    /// <summary>
    /// The last page shows alone even in spread mode: with 5 paths and _index 4 there is no index
    /// 5, so PageCount is 1.
    /// </summary>
    private int PageCount => IsSpread && _index + 1 < _paths.Count ? 2 : 1;

    private void LoadPages()
    {
        // Both slots are filled even in single-page mode, with old bitmaps disposed first. A slot
        // past the end of the list stays null.
        for (int i = 0; i < 2; i++)
        {
            _pages[i]?.Dispose();
            _pages[i] = _index + i < _paths.Count ? ThumbnailCache.LoadImage(_paths[_index + i]) : null;
        }
        UpdateTitle();
        Invalidate();
    }

    private void UpdateTitle()
    {
        string pages = PageCount == 2 ? $"{_index + 1}-{_index + 2}" : $"{_index + 1}";
        Text = $"{Path.GetFileName(_paths[_index])}  ({pages} / {_paths.Count})";
    }

    private void GoTo(int index)
    {
        index = Math.Max(0, Math.Min(_paths.Count - 1, index));
        if (index == _index) return;
        _index = index;
        LoadPages();
    }

    /// <summary>
    /// Advances by the number of pages shown, but only when that stays in range. With 5 paths in a
    /// spread at index 3, 3+2 = 5 is not less than 5, so nothing happens.
    /// </summary>
    private void Next() { if (_index + PageCount < _paths.Count) GoTo(_index + PageCount); }
    /// <summary>
    /// Steps back two in a spread, and GoTo clamps the result at 0.
    /// </summary>
    private void Prev() => GoTo(_index - (IsSpread ? 2 : 1));

    /// <summary>左右の向き（キー・クリックの位置）でめくる。右から左なら左が次。</summary>
    private void Turn(bool toLeft)
    {
        // The next page lies on the left exactly when reading right-to-left. So with
        // ViewerRightToLeft on, Left moves forward; with it off, Right does.
        if (toLeft == AppSettings.ViewerRightToLeft) Next(); else Prev();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Left:  Turn(toLeft: true);  break;
            case Keys.Right: Turn(toLeft: false); break;
            case Keys.Down: case Keys.PageDown: case Keys.Space: Next(); break;
            case Keys.Up:   case Keys.PageUp:   Prev(); break;
            case Keys.Home: GoTo(0); break;
            case Keys.End:  GoTo(_paths.Count - 1); break;
            case Keys.Escape: Close(); break;
            // Cycles -1 → 0 → 1 → -1. Only the title and painting change; the loaded pages already
            // cover both modes.
            case Keys.S:
                // 自動 → 単ページ → 見開き → 自動
                AppSettings.ViewerSpreadMode = AppSettings.ViewerSpreadMode == 1 ? -1 : AppSettings.ViewerSpreadMode + 1;
                AppSettings.Save();
                UpdateTitle();
                Invalidate();
                break;
            case Keys.R:
                AppSettings.ViewerRightToLeft = !AppSettings.ViewerRightToLeft;
                AppSettings.Save();
                Invalidate();
                break;
            // Handled keys return true so they go no further; other keys take the normal path.
            default: return base.ProcessCmdKey(ref msg, keyData);
        }
        return true;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (e.Delta < 0) Next(); else Prev();
        base.OnMouseWheel(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        Turn(toLeft: e.X < ClientSize.Width / 2);
        base.OnMouseClick(e);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Resize can happen during base construction, before the constructor body assigns _paths.
        // The title is also refreshed because the automatic spread mode depends on the window's
        // shape.
        if (_paths != null) UpdateTitle();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        var area = ClientRectangle;
        int count = PageCount;
        for (int i = 0; i < count; i++)
        {
            // 見開きでは 1 ページ目を左（右から左なら右）に置く
            bool onLeft = count == 1 || (i == 0) != AppSettings.ViewerRightToLeft;
            var cell = count == 1 ? area
                : new Rectangle(onLeft ? area.Left : area.Left + area.Width / 2, area.Top, area.Width / 2, area.Height);
            var img = _pages[i];
            if (img == null)
            {
                TextRenderer.DrawText(g, $"画像を表示できません\n{Path.GetFileName(_paths[_index + i])}", Font, cell, ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                continue;
            }
            // Unlike ScaleToFit, this can enlarge. A 1200×800 image in a 600×900 cell scales by
            // min(0.5, 1.125) = 0.5, giving 600×400.
            double scale = Math.Min((double)cell.Width / img.Width, (double)cell.Height / img.Height);
            int w = (int)(img.Width * scale), h = (int)(img.Height * scale);
            // 見開きは綴じ目（中央）に寄せる
            int x = count == 1 ? cell.Left + (cell.Width - w) / 2 : onLeft ? cell.Right - w : cell.Left;
            g.DrawImage(img, x, cell.Top + (cell.Height - h) / 2, w, h);
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        foreach (var p in _pages) p?.Dispose();
        base.OnFormClosed(e);
    }
}
