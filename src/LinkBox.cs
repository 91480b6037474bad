/*
 * LinkField paints a rounded white field with a glyph at its left and hosts a LinkBox to the right
 * of that glyph, centred vertically. The border repaints on every focus change, turning
 * accent-coloured and thicker while the box has focus. LinkBox intercepts the paste message and
 * inserts clipboard text with every run of carriage returns, line feeds and tabs collapsed to one
 * space.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Recast;

sealed class LinkField : Panel
{
    /// <summary>The field that takes the text — public so focus can be set on it.</summary>
    public readonly LinkBox Box = new() { BorderStyle = BorderStyle.None, BackColor = Color.White, ForeColor = Theme.Ink };
    /// <summary>
    /// The glyph font is built lazily in OnPaint and dropped when the control's font changes, so it
    /// always follows the current size.
    /// </summary>
    Font? glyph;

    public LinkField()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Canvas;
        Controls.Add(Box);
        // Focus lives on the inner box, so the outer field must be repainted for the border to
        // track it.
        Box.GotFocus += (_, _) => Invalidate();
        Box.LostFocus += (_, _) => Invalidate();
        // The whole field is one control, so a click anywhere still leaves you typing.
        Cursor = Cursors.IBeam;
        Click += (_, _) => Box.Focus();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // The box starts after the glyph column, and its width never goes below 10 even when the
        // field is very narrow.
        int left = Ui.S(this, 38), width = Math.Max(10, Width - left - Ui.S(this, 12));
        int height = Box.PreferredHeight;
        Box.SetBounds(left, (Height - height) / 2, width, height);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        glyph?.Dispose(); glyph = null;   // rebuilt from the new font on the next paint
        base.OnFontChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var gfx = e.Graphics;
        gfx.Clear(BackColor);
        gfx.SmoothingMode = SmoothingMode.AntiAlias;

        // The half-pixel inset centres the 1 px stroke on pixel rows, which keeps the edge crisp.
        var box = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        Theme.Fill(gfx, box, Ui.F(this, 8f), Color.White);

        bool focused = Box.Focused;
        Theme.Stroke(gfx, box, Ui.F(this, 8f), focused ? Theme.Accent : Theme.LineStrong, focused ? Ui.F(this, 1.5f) : 1f);

        glyph ??= new(Theme.Glyphs, Font.SizeInPoints);
        TextRenderer.DrawText(gfx, "\uE71B", glyph, new Rectangle(Ui.S(this, 12), 0, Ui.S(this, 18), Height), Theme.Faint,
                              TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                              TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }

    public override Size GetPreferredSize(Size proposedSize) => new(Ui.S(this, 260), Ui.S(this, 36));
}

/// <summary>The single-line box on its own: a paste that arrives wrapped still comes out as one answer.</summary>
sealed class LinkBox : TextBox
{
    const int WmPaste = 0x0302;

    /// <summary>Pastes with the line breaks folded into spaces — the line carries no meaning of its own, so a break
    /// only ever gets in the way. When the clipboard offers no text the paste goes on as usual.</summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmPaste)
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    // RemoveEmptyEntries drops the empty pieces between adjacent separators, so
                    // "a\r\n\r\nb" becomes "a b" and leading or trailing breaks vanish. Assigning
                    // SelectedText replaces the selection, or inserts at the caret, and the return
                    // skips the default paste.
                    SelectedText = string.Join(' ', Clipboard.GetText().Split(new[] { '\r', '\n', '\t' },
                                                                              StringSplitOptions.RemoveEmptyEntries));
                    return;
                }
            }
            catch (System.Runtime.InteropServices.ExternalException) { return; }   // clipboard held elsewhere
        }
        base.WndProc(ref m);
    }
}
