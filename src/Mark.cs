/*
 * Loads a PNG frame from the assembly for each listed size, skipping any that are absent. On paint
 * it picks the smallest loaded frame at least as large as the control's shorter side and draws it
 * scaled into a square at the top left.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Recast;

/// <summary>The Recast mark, drawn from images embedded in the assembly at the size that best fits the control.</summary>
sealed class Mark : Control
{
    static readonly int[] Sizes = { 32, 40, 48, 64, 96, 128 };   // the sizes the mark is embedded in
    readonly System.Collections.Generic.Dictionary<int, Image> frames = new();

    public Mark()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.SupportsTransparentBackColor, true);
        foreach (int size in Sizes)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"Recast.mark{size}.png");
            if (stream == null) continue;
            using var loaded = Image.FromStream(stream);
            // Copying into a new Bitmap lets the resource stream close; a GDI+ image made from a
            // stream needs that stream kept open for its lifetime.
            frames[size] = new Bitmap(loaded);
        }
        AutoSize = true;
        AccessibleRole = AccessibleRole.Graphic;
        AccessibleName = "Recast";
    }

    public override Size GetPreferredSize(Size proposedSize) => new(Ui.S(this, 32), Ui.S(this, 32));

    protected override void OnPaint(PaintEventArgs e)
    {
        // Clearing to the parent's colour makes the area around the square blend in.
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Canvas);
        int want = Math.Min(Width, Height);
        // For a 50×44 control, want is 44 and the 48 frame is chosen; FirstOrDefault yields 0 when
        // no loaded frame is large enough.
        int pick = Sizes.FirstOrDefault(size => size >= want && frames.ContainsKey(size));
        if (pick == 0 && frames.Count > 0) pick = frames.Keys.Max();   // nothing large enough: take the largest
        if (pick == 0) return;
        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        e.Graphics.DrawImage(frames[pick], new Rectangle(0, 0, want, want));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) foreach (var image in frames.Values) image.Dispose();
        base.Dispose(disposing);
    }
}
