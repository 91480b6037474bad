/*
 * Builds a flat white sheet hosted inside a ToolStripDropDown, which callers fill through Heading
 * and Caption before calling Open. Open measures the sheet, sizes the host to match, places the
 * drop-down under the anchor and, when Motion.Enabled is set, fades it in with a timer. Content
 * must be added before Open, because the size is measured only there. On close the popover
 * disposes itself, so each instance is shown once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Recast;

/// <summary>A flat sheet tucked under the toolbar. A real menu would crowd the eye and announce itself as UI; this just
/// unfolds, and vanishes again when you look anywhere else.</summary>
sealed class Popover : ToolStripDropDown
{
    readonly ToolStripControlHost host;   // the sheet embedded straight in the menu, so it sits exactly at the toolbar's edge
    /// <summary>
    /// Each tick adds 0.2 to the opacity, so from 0.01 it takes five ticks (0.21, 0.41, 0.61, 0.81,
    /// then 1.01 capped to 1) to become opaque.
    /// </summary>
    readonly Timer fade = new() { Interval = 15 };

    public readonly UserControl Body = new()
    {
        BackColor = Color.White,
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink
    };
    public readonly FlowLayoutPanel Stack = new()
    {
        FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        BackColor = Color.White
    };

    public Popover(Font font)
    {
        Font = font;
        Body.Font = font;
        // 16 px at 96 DPI, so 24 px at 144 DPI.
        Body.Padding = new Padding(Ui.S(this, 16));
        Body.Controls.Add(Stack);
        // The host's autosize is switched off; its size is set from the sheet's preferred size each time it opens.
        // The sheet is pinned to the top left, since Mono centres it on the size it had before its own layout ran.
        host = new(Body) { AutoSize = false, Margin = Padding.Empty, Padding = Padding.Empty, ControlAlign = ContentAlignment.TopLeft };
        Padding = new(1);
        Items.Add(host);
        Renderer = new SheetRenderer();
        DropShadowEnabled = true;
        AutoClose = true;

        fade.Tick += (_, _) =>
        {
            Opacity = Math.Min(1, Opacity + 0.2);
            if (Opacity >= 1) fade.Stop();
        };
        // BeginInvoke defers Dispose until the Closed handlers have returned; after that the
        // instance cannot be opened again. Escape first ends the keyboard capture that Mono keeps on
        // a drop-down closed by code, which would otherwise ask the disposed sheet for its handle.
        Closed += (_, _) => { ProcessDialogKey(Keys.Escape); BeginInvoke((Action)Dispose); };
    }

    /// <summary>The sheet's heading, with an optional line of guidance under it.</summary>
    public Label Heading(string text, string? note = null)
    {
        var title = new Label
        {
            Text = text, AutoSize = true,
            Font = new("Segoe UI Semibold", Font.SizeInPoints * 1.05f), ForeColor = Theme.Ink,
            Margin = new(0, 0, 0, note == null ? 10 : 2)
        };
        Stack.Controls.Add(title);
        if (note != null) Stack.Controls.Add(new Label
        {
            Text = note, AutoSize = true, ForeColor = Theme.Muted, Margin = new(0, 0, 0, 10),
            MaximumSize = new(Ui.S(this, 360), 0)
        });
        return title;
    }

    public Label Caption(string text)
    {
        var label = new Label
        {
            Text = text, AutoSize = true, ForeColor = Theme.Muted,
            Margin = new(0, 8, 0, 6), Font = new("Segoe UI Semibold", Font.SizeInPoints * 0.9f)
        };
        Stack.Controls.Add(label);
        return label;
    }

    /// <summary>Places the sheet below <paramref name="anchor"/> — its left edge, or its right when asked so it never
    /// opens off the side of the window.</summary>
    public void Open(Control anchor, bool alignRight = false) => Open(anchor, anchor.ClientRectangle, alignRight);

    public void Open(Control anchor, Rectangle area, bool alignRight = false)
    {
        // Layout is forced first so that controls added since the last layout are included in the
        // measured size; the host has autosize off, so this size is what appears.
        Body.PerformLayout();
        var preferred = Body.GetPreferredSize(Size.Empty);
        host.Size = preferred;
        // With alignRight, the sheet's right edge lands 2 px inside area.Right: for area.Right 400
        // and a width of 300, x is 98. Either way the sheet sits 6 px (at 96 DPI) below the area.
        var origin = new Point(alignRight ? area.Right - preferred.Width - 2 : area.X,
                               area.Bottom + Ui.S(anchor, 6));
        bool animate = Motion.Enabled;
        // Opacity is set before Show so the first frame is already nearly transparent when
        // animating.
        Opacity = animate ? 0.01 : 1;
        Show(anchor, origin);
        if (animate) fade.Start();

        // Selects the first tab stop inside Body, searching forward through nested controls and
        // wrapping around.
        Body.SelectNextControl(null, true, true, true, true);   // put the keyboard inside straight away
    }

    /// <summary>Enter is left to the hosted field, whose KeyDown applies it; as a dialog key, Mono would click the host and close the sheet.</summary>
    protected override bool ProcessDialogKey(Keys keyData) => keyData != Keys.Enter && base.ProcessDialogKey(keyData);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Native.Set(Handle, 33, 2);   // window corner preference: round
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            fade.Dispose();
            // Only the labels from Heading and Caption hold a font of their own; the rest share the sheet's.
            foreach (Control c in Stack.Controls) if (c is Label && c.Font != Font) c.Font.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>A frameless fill with a border, so the sheet reads as a surface of its own rather than a window.</summary>
    sealed class SheetRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) => e.Graphics.Clear(Color.White);

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using var pen = new Pen(Theme.LineStrong);
            // The width and height are reduced by one so the right and bottom lines fall inside
            // the bounds.
            e.Graphics.DrawRectangle(pen, 0, 0, e.AffectedBounds.Width - 1, e.AffectedBounds.Height - 1);
        }
    }
}
