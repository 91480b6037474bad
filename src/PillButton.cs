/*
 * The window's buttons: a rounded owner-drawn Button whose look is chosen once (Quiet, Secondary,
 * Primary or Chip), with an optional glyph from the icon font before its text or alone. It sizes
 * itself to its content whenever the text, glyph or font changes.
 */
namespace Recast;

enum Look { Quiet, Secondary, Primary, Chip }

/// <summary>A pill-shaped button. A chip is a small toggle that SetChecked marks as the chosen one.</summary>
sealed class PillButton : Button
{
    readonly Look look;
    readonly bool iconOnly;
    string? glyph;
    bool isChecked, hover, pressed;
    /// <summary>Built from the current font on first use and dropped when the font changes.</summary>
    Font? glyphFont;

    public PillButton(Look look, string? glyph = null, bool iconOnly = false)
    {
        this.look = look;
        this.glyph = glyph;
        this.iconOnly = iconOnly;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        Cursor = Cursors.Hand;
        Fit();
    }

    /// <summary>The icon-font character drawn before the text; Convert swaps its glyph for Stop's.</summary>
    public string? Glyph
    {
        get => glyph;
        set { glyph = value; Fit(); Invalidate(); }
    }

    public void SetChecked(bool value) { isChecked = value; Invalidate(); }

    Font GlyphFont => glyphFont ??= new(Theme.Glyphs, Font.SizeInPoints);

    bool ShowsText => !iconOnly && Text.Length > 0;

    public override Size GetPreferredSize(Size proposedSize)
    {
        int height = Ui.S(this, look == Look.Chip ? 30 : 34);
        if (iconOnly) return new(height, height);
        int width = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
        if (glyph != null) width += Ui.S(this, ShowsText ? 24 : 16);
        return new(width + Ui.S(this, look == Look.Chip ? 24 : 32), height);
    }

    void Fit() => Size = GetPreferredSize(Size.Empty);

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Fit(); }

    protected override void OnFontChanged(EventArgs e)
    {
        glyphFont?.Dispose(); glyphFont = null;
        base.OnFontChanged(e);
        Fit();
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { hover = pressed = false; base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var gfx = e.Graphics;
        gfx.Clear(Parent?.BackColor ?? Theme.Canvas);
        gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var box = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        float radius = Height / 2f;
        // Hover darkens the fill a step and a press a further step.
        int shade = !Enabled ? 0 : pressed ? 2 : hover ? 1 : 0;
        Color ink = Enabled ? Theme.Ink : Theme.Faint;
        switch (look)
        {
            case Look.Primary:
                Theme.Fill(gfx, box, radius, !Enabled ? Theme.LineStrong : shade > 0 ? Theme.AccentInk : Theme.Accent);
                ink = Color.White;
                break;
            case Look.Secondary:
                Theme.Fill(gfx, box, radius, shade == 0 ? Color.White : shade == 1 ? Theme.Canvas : Theme.Line);
                Theme.Stroke(gfx, box, radius, Theme.LineStrong, 1f);
                break;
            case Look.Quiet:
                if (shade > 0) Theme.Fill(gfx, box, radius, shade == 1 ? Theme.Line : Theme.LineStrong);
                break;
            case Look.Chip:
                Theme.Fill(gfx, box, radius, isChecked ? Color.FromArgb(229, 240, 251) : shade > 0 ? Theme.Canvas : Color.White);
                Theme.Stroke(gfx, box, radius, isChecked ? Theme.Accent : Theme.Line, isChecked ? Ui.F(this, 1.5f) : 1f);
                if (isChecked && Enabled) ink = Theme.AccentInk;
                break;
        }
        if (Focused && ShowFocusCues) Theme.Stroke(gfx, RectangleF.Inflate(box, -2, -2), radius - 2, Theme.Accent, 1f);

        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        int textWidth = ShowsText ? TextRenderer.MeasureText(Text, Font, Size.Empty, flags).Width : 0;
        int glyphWidth = glyph == null ? 0 : Ui.S(this, 16);
        int gap = glyph != null && ShowsText ? Ui.S(this, 8) : 0;
        int x = (Width - glyphWidth - gap - textWidth) / 2;
        if (glyph != null)
        {
            TextRenderer.DrawText(gfx, glyph, GlyphFont, new Rectangle(x, 0, glyphWidth, Height), ink, flags | TextFormatFlags.HorizontalCenter);
        }
        if (ShowsText)
        {
            TextRenderer.DrawText(gfx, Text, Font, new Rectangle(x + glyphWidth + gap, 0, textWidth + 1, Height), ink, flags);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) glyphFont?.Dispose();
        base.Dispose(disposing);
    }
}
