/*
 * Test helper: opens the real MainForm over a fresh data folder and Recast folder, pumps its
 * message loop until a condition holds, reaches the form's private parts by name, and makes
 * media files with ffmpeg.
 */
using System.Diagnostics;
using System.Reflection;
using Recast;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Recast.Tests;

sealed class Window : IDisposable
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    /// <summary>Stands in for the user's home: LocalApplicationData lies below it.</summary>
    public readonly string Home;
    /// <summary>The Recast folder the settings point at.</summary>
    public readonly string Folder;
    public MainForm Form { get; private set; }

    /// <summary>Opens a window; given an earlier window's home it reads that one's saved data.</summary>
    public Window(string? home = null, string language = "en")
    {
        Home = home ?? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "recast-" + Guid.NewGuid().ToString("N"))).FullName;
        Folder = Path.Combine(Home, "Recast");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        var settings = Path.Combine(Data, "settings.json");
        if (!File.Exists(settings))
        {
            Directory.CreateDirectory(Data);
            File.WriteAllText(settings, $"{{\"Language\":\"{language}\",\"Folder\":{System.Text.Json.JsonSerializer.Serialize(Folder)}}}");
        }
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Form = new MainForm();
        Form.Show();
        Until(() => Get<bool>("loaded"));
    }

    public string Data => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Prirarex", "Recast");

    public List<Job> Jobs => Get<List<Job>>("jobs");
    public JobList List => Get<JobList>("list");
    public int Page => Get<int>("page");
    public string Status => Get<Label>("status").Text;

    public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, Any)!.GetValue(Form)!;

    public object? Call(string method, params object[] arguments) => Invoke(Form, method, arguments);

    /// <summary>Calls a method of any object by name, such as a control's protected OnKeyDown.</summary>
    public static object? Invoke(object target, string method, params object[] arguments) =>
        target.GetType().GetMethods(Any).First(info => info.Name == method && info.GetParameters().Length == arguments.Length).Invoke(target, arguments);

    /// <summary>Runs an async method of the form and pumps messages until it ends.</summary>
    public void Await(string method, params object[] arguments)
    {
        var task = (Task)Call(method, arguments)!;
        Until(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    public void Until(Func<bool> done, int seconds = 60)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException("the window never got there; status: " + Status);
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    /// <summary>Sends a key as the keyboard would: the form's shortcuts first, then the focused list.</summary>
    public void Key(Keys keys)
    {
        var message = new Message();
        if (!(bool)Call("ProcessCmdKey", message, keys)!) Invoke(List, "OnKeyDown", new KeyEventArgs(keys));
        Application.DoEvents();
    }

    /// <summary>The popover showing now: under Mono it holds the keyboard capture, so keys reach it first.</summary>
    public static Popover Popover => (Popover)typeof(Application).GetProperty("KeyboardCapture", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;

    /// <summary>Posts a window message to a control, so it runs through the message loop as the mouse's and the keyboard's do.</summary>
    public static void Post(Control target, int message, int wParam, int lParam = 0)
    {
        var post = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI")!.GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
            .First(info => info.Name == "PostMessage" && info.GetParameters().Length == 4);
        post.Invoke(null, [target.Handle, Enum.ToObject(post.GetParameters()[1].ParameterType, message), (IntPtr)wParam, (IntPtr)lParam]);
    }

    /// <summary>
    /// Runs the application's own message loop until done holds or the time is up. Unlike
    /// DoEvents, it gives a popover that holds the keyboard each key first, as a started program does.
    /// </summary>
    public static void Run(Func<bool> done, int seconds = 5)
    {
        using var context = new ApplicationContext();
        using var timer = new System.Windows.Forms.Timer { Interval = 10 };
        var end = DateTime.Now.AddSeconds(seconds);
        timer.Tick += (_, _) => { if (done() || DateTime.Now > end) context.ExitThread(); };
        timer.Start();
        Application.Run(context);
    }

    /// <summary>Adds files as a drop on the window does.</summary>
    public void Add(params string[] files) => Await("Import", (IEnumerable<string>)files);

    /// <summary>Closes this window and opens a new one on the same data.</summary>
    public void Reopen()
    {
        Form.Close();
        Until(() => Form.IsDisposed || !Form.Visible);
        Form.Dispose();
        Form = new Window(Home).Form;
    }

    /// <summary>Makes a file with ffmpeg, given its inputs and options.</summary>
    public string Make(string name, string arguments)
    {
        var path = Path.Combine(Home, name);
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-hide_banner -loglevel error -y {arguments} \"{path}\"") { UseShellExecute = false })!;
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
        return path;
    }

    /// <summary>Presses Convert and waits until the queue has run.</summary>
    public void Convert()
    {
        Get<PillButton>("convert").PerformClick();
        Until(() => !Get<bool>("converting"), 120);
    }

    public const string Video = "-f lavfi -i testsrc=size=640x360:rate=25:duration=3 -f lavfi -i sine=duration=3 -pix_fmt yuv420p";
    public const string Sound = "-f lavfi -i sine=duration=3";
    public const string Picture = "-f lavfi -i testsrc=size=320x240 -frames:v 1";

    public void Dispose()
    {
        if (!Form.IsDisposed) { Form.Close(); Form.Dispose(); }
        Application.DoEvents();
    }
}
