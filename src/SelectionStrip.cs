/*
 * Animates a panel's height between 0 and Full through a Tween that Show retargets and a 15 ms
 * timer steps. Apply turns the tween value into a height and hides the panel at zero. The panel
 * paints a rule 10 px down and lays out Row beneath it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Recast;

/// <summary>The line that appears at the top of the window for as long as something is selected.</summary>
sealed class SelectionStrip : Panel
{
    public readonly FlowLayoutPanel Row = new() { WrapContents = false, AutoSize = false, BackColor = Theme.Canvas, Margin = Padding.Empty };
    readonly Timer timer = new() { Interval = 15 };
    readonly Tween open = new(0);

    /// <summary>True from the moment the strip starts opening.</summary>
    public bool IsOpen => open.Target > 0;

    public SelectionStrip()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Canvas;
        Controls.Add(Row);
        Height = 0;
        Visible = false;
        // The timer stops once Step reports that the value has settled.
        timer.Tick += (_, _) => { bool moving = open.Step(0.30); Apply(); if (!moving) timer.Stop(); };
    }

    /// <summary>The height the strip reaches when it is showing — scaled, so a larger DPI takes more room.</summary>
    int Full => Ui.S(this, 60);

    /// <summary>Slides open or shut.</summary>
    public void Show(bool show)
    {
        // Repeated calls with the same state return early, so an animation already running is not
        // restarted.
        if (open.Target == (show ? 1 : 0)) return;
        open.Target = show ? 1 : 0;
        // With motion off, the strip jumps straight to its end state.
        if (!Motion.Enabled) { open.Value = open.Target; Apply(); return; }
        timer.Start();
    }

    void Apply()
    {
        // For a Full of 60 and a value of 0.5, the height is 30; at 0 the strip is hidden as well
        // as flat.
        int height = (int)Math.Round(Full * open.Value);
        Visible = height > 0;
        Height = height;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        int top = Ui.S(this, 10);
        Row.SetBounds(0, top + Ui.S(this, 8), Math.Max(10, Width), Ui.S(this, 36));
    }

    /// <summary>
    /// Full depends on the DPI, so the height is recomputed whenever it changes.
    /// </summary>
    protected override void OnDpiChangedAfterParent(EventArgs e) { base.OnDpiChangedAfterParent(e); Apply(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var gfx = e.Graphics;
        gfx.Clear(BackColor);
        gfx.SmoothingMode = SmoothingMode.AntiAlias;
        using var rule = new Pen(Theme.Line, 1f);
        gfx.DrawLine(rule, 0, Ui.S(this, 10), Width, Ui.S(this, 10));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
