/*
 * Small helpers the controls share: lengths given at 96 DPI scaled to the display, whether the
 * system wants animation, a value easing toward its target, and the DWM window attributes that
 * tint the title bar where Windows offers them.
 */
using System.Runtime.InteropServices;

namespace Recast;

/// <summary>Scales lengths given at 96 DPI. The DPI is read once from the screen, since Control.DeviceDpi is absent
/// on some runtimes.</summary>
static class Ui
{
    static readonly float dpi = ReadDpi();

    static float ReadDpi()
    {
        using var graphics = Graphics.FromHwnd(IntPtr.Zero);
        return graphics.DpiX;
    }

    /// <summary>For 36 at 144 DPI this gives 54.</summary>
    public static int S(Control control, int length) => (int)Math.Round(length * dpi / 96f);

    public static float F(Control control, float length) => length * dpi / 96f;
}

static class Motion
{
    /// <summary>False when the system has its interface effects switched off.</summary>
    public static bool Enabled => SystemInformation.UIEffectsEnabled;
}

/// <summary>A value that eases toward Target, covering the given share of the distance on each Step.</summary>
sealed class Tween(double start)
{
    public double Target = start;
    public double Value = start;

    /// <summary>Returns false once the value has settled on the target.</summary>
    public bool Step(double rate)
    {
        Value += (Target - Value) * rate;
        if (Math.Abs(Target - Value) < 0.005) Value = Target;
        return Value != Target;
    }
}

static class Native
{
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>Sets a DWM window attribute (33 corners, 34 border, 35 caption, 36 text colour); where dwmapi is
    /// absent, as on older Windows and Mono, nothing happens.</summary>
    public static void Set(IntPtr hwnd, int attribute, int value)
    {
        try
        {
            DwmSetWindowAttribute(hwnd, attribute, ref value, sizeof(int));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, string lParam);

    /// <summary>Sends a message with a text argument; where user32 is absent (Mono) nothing happens.</summary>
    public static void Send(IntPtr hwnd, int message, string text)
    {
        try
        {
            SendMessage(hwnd, message, IntPtr.Zero, text);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    /// <summary>A COLORREF, 0x00BBGGRR.</summary>
    public static int ColorRef(Color color) => color.R | color.G << 8 | color.B << 16;
}

/// <summary>The cue text a TextBox shows while empty, which .NET Framework lacks: it is kept beside the box and handed
/// to the native edit control (EM_SETCUEBANNER) whenever that control exists.</summary>
static class Placeholders
{
    const int EmSetCueBanner = 0x1501;
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, string> texts = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => texts.TryGetValue(box, out var text) ? text : "";
            set
            {
                if (!texts.TryGetValue(box, out _)) box.HandleCreated += (_, _) => Native.Send(box.Handle, EmSetCueBanner, box.PlaceholderText);
                texts.Remove(box);
                texts.Add(box, value);
                if (box.IsHandleCreated) Native.Send(box.Handle, EmSetCueBanner, value);
            }
        }
    }
}
