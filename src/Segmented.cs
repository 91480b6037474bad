/*
 * A row of segments in a rounded track, one of them selected. The tabs use the full form, which
 * can show a count beside each segment; the footer and the settings popover use the compact form.
 * The control sizes itself to its segments whenever their texts, counts or the font change.
 */
namespace Recast;

/// <summary>A switch between a few choices; Select and a click raise SelectedChanged only when the choice moves.</summary>
sealed class Segmented : Control
{
    readonly bool compact;
    string[] texts = [];
    int[] counts = [];
    /// <summary>Each segment's area, rebuilt by Fit.</summary>
    Rectangle[] cells = [];
    int hover = -1;

    public event EventHandler? SelectedChanged;

    public int Selected { get; private set; }

    public Segmented(bool compact)
    {
        this.compact = compact;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        Cursor = Cursors.Hand;
    }

    /// <summary>Replaces the texts, as on a language switch, keeping the selection; counts are optional.</summary>
    public void SetItems(string[] texts, int[]? counts = null)
    {
        this.texts = texts;
        if (counts != null) this.counts = counts;
        Fit();
    }

    /// <summary>A count of 0 shows nothing.</summary>
    public void SetCounts(int[] counts)
    {
        if (counts.SequenceEqual(this.counts)) return;
        this.counts = counts;
        Fit();
    }

    public void Select(int index)
    {
        if (index == Selected) return;
        Selected = index;
        Invalidate();
        SelectedChanged?.Invoke(this, EventArgs.Empty);
    }

    int Pad => Ui.S(this, compact ? 12 : 18);

    string Badge(int index) => index < counts.Length && counts[index] > 0 ? counts[index].ToString() : "";

    int BadgeWidth(int index) => Badge(index).Length == 0 ? 0 : TextRenderer.MeasureText(Badge(index), Font).Width + Ui.S(this, 8);

    /// <summary>Lays the segments out from the left and takes the size they need.</summary>
    void Fit()
    {
        int inset = Ui.S(this, 3), x = inset, height = Ui.S(this, compact ? 30 : 38);
        cells = new Rectangle[texts.Length];
        for (int index = 0; index < texts.Length; index++)
        {
            int width = TextRenderer.MeasureText(texts[index], Font).Width + 2 * Pad + BadgeWidth(index);
            cells[index] = new Rectangle(x, inset, width, height - 2 * inset);
            x += width;
        }
        Size = new Size(x + inset, height);
        Invalidate();
    }

    public override Size GetPreferredSize(Size proposedSize) => Size;

    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Fit(); }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int over = Array.FindIndex(cells, cell => cell.Contains(e.Location));
        if (over != hover) { hover = over; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = -1; Invalidate(); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        int index = Array.FindIndex(cells, cell => cell.Contains(e.Location));
        if (e.Button == MouseButtons.Left && index >= 0) Select(index);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var gfx = e.Graphics;
        gfx.Clear(Parent?.BackColor ?? Theme.Canvas);
        gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var track = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        Theme.Fill(gfx, track, Height / 2f, Theme.Line);
        for (int index = 0; index < cells.Length; index++)
        {
            var cell = cells[index];
            bool chosen = index == Selected;
            if (chosen)
            {
                Theme.Fill(gfx, cell, cell.Height / 2f, Color.White);
                Theme.Stroke(gfx, cell, cell.Height / 2f, Theme.LineStrong, 1f);
            }
            var ink = chosen ? Theme.Ink : index == hover ? Theme.Ink : Theme.Muted;
            int badge = BadgeWidth(index);
            var text = new Rectangle(cell.X, cell.Y, cell.Width - badge, cell.Height);
            TextRenderer.DrawText(gfx, texts[index], Font, text, ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            if (badge == 0) continue;
            // The count sits in a small accent pill just before the segment's right padding.
            var pill = new Rectangle(text.Right - Pad / 2, cell.Y + cell.Height / 4, badge, cell.Height / 2);
            Theme.Fill(gfx, pill, pill.Height / 2f, chosen ? Theme.Accent : Theme.LineStrong);
            TextRenderer.DrawText(gfx, Badge(index), Font, pill, chosen ? Color.White : Theme.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
    }
}
