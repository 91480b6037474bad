/*
 * Adding, converting and downloading through the real MainForm on the real ffmpeg, ffprobe and
 * yt-dlp, with their failures: not media, over the limit, a missing source, missing tools and a
 * link that leads nowhere.
 */
using System.Diagnostics;
using System.Net;
using Recast;

namespace Recast.Tests;

public class MediaTests
{
    /// <summary>Reads a finished file back: its format name and the width of its first video stream.</summary>
    static (string Format, string Width) Read(string path)
    {
        using var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries format=format_name:stream=width -of csv=p=0 \"{path}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var lines = probe.StandardOutput.ReadToEnd().Split('\n').Select(line => line.Trim(',', ' ', '"', '\r')).Where(line => line.Length > 0).ToArray();
        return (lines.Last(), lines.First());
    }

    [Fact]
    public void MediaFilesAreAddedWithTheirFirstFormatAndOthersSkipped()
    {
        using var window = new Window();
        var text = Path.Combine(window.Home, "notes.txt");
        File.WriteAllText(text, "not media at all\n");
        window.Add(window.Make("clip.mp4", Window.Video), window.Make("tone.wav", Window.Sound), window.Make("still.png", Window.Picture), text, Path.Combine(window.Home, "gone.mp4"));
        Assert.Equal(new[] { "MP4", "MP3", "JPG" }, window.Jobs.Select(job => job.Format));
        Assert.Equal(new[] { "video", "audio", "image" }, window.Jobs.Select(job => job.Media!.Kind));
        Assert.True(window.Jobs[0].Media!.Audio);
        Assert.Equal("3 added · 2 not media or already in the queue", window.Status);
        window.Add(window.Make("still.png", Window.Picture));
        Assert.Equal(3, window.Jobs.Count);
    }

    [Fact]
    public void ConvertWritesTheChosenFormatAtTheMaximumWidthWithProgress()
    {
        using var window = new Window();
        window.Add(window.Make("clip.mp4", Window.Video), window.Make("tone.wav", Window.Sound));
        var video = window.Jobs[0];
        var other = MediaEngine.Options(video.Media!).Skip(1).First(format => format.Kind == "video");
        video.Format = other.Name;
        window.Get<Preferences>("preferences").Width = 320;
        double seen = 0;
        window.Get<PillButton>("convert").PerformClick();
        Assert.Equal("Stop", window.Get<PillButton>("convert").Text);
        window.Until(() => { seen = Math.Max(seen, video.Progress); return !window.Get<bool>("converting"); }, 120);
        Assert.All(window.Jobs, job => Assert.Equal("done", job.State));
        Assert.InRange(seen, 0.01, 1);
        Assert.Equal(Path.Combine(window.Folder, "clip." + other.Extension), video.Output);
        var (format, width) = Read(video.Output!);
        Assert.Contains(other.Muxer, format.Split(','));
        Assert.Equal("320", width);
        Assert.Equal("mp3", Read(window.Jobs[1].Output!).Format);
    }

    [Fact]
    public void ASizeLimitIsMetOrTheRowSaysOverLimit()
    {
        using var window = new Window();
        window.Add(window.Make("clip.mp4", "-f lavfi -i testsrc=size=1280x720:rate=25:duration=4 -pix_fmt yuv420p"));
        window.Add(window.Make("noise.mp4", "-f lavfi -i testsrc=size=1280x720:rate=25:duration=4 -pix_fmt yuv420p"));
        window.Jobs[0].Limit = 150_000;
        window.Jobs[1].Limit = 2_000;
        window.Convert();
        Assert.Equal("done", window.Jobs[0].State);
        Assert.InRange(new FileInfo(window.Jobs[0].Output!).Length, 1, 150_000);
        Assert.Equal(("limit", "Over limit", Tone.Warn), (window.Jobs[1].State, window.List.Describe(window.Jobs[1]).Status, window.List.Describe(window.Jobs[1]).Tone));
        Assert.False(File.Exists(Path.Combine(window.Folder, "noise.mp4")));
    }

    [Fact]
    public void AMissingSourceAndMissingToolsAreNamedOnTheRow()
    {
        using var window = new Window();
        window.Add(window.Make("gone.png", Window.Picture));
        File.Delete(window.Jobs[0].Source);
        window.Convert();
        Assert.Equal(("error", "source"), (window.Jobs[0].State, window.Jobs[0].Reason));
        Assert.Equal("The source file was moved or deleted", window.List.Describe(window.Jobs[0]).Detail);
        var ffmpeg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
        File.Move(ffmpeg, ffmpeg + ".away");
        try
        {
            window.Add(window.Make("still.png", Window.Picture));
            window.Convert();
        }
        finally { File.Move(ffmpeg + ".away", ffmpeg); }
        Assert.Equal("tools", window.Jobs[1].Reason);
        Assert.StartsWith("Recast's media tools are missing", window.Status);
    }

    [Fact]
    public void ALinkDownloadsIntoTheDownloadsFolderAndABadLinkFails()
    {
        using var window = new Window();
        var clip = File.ReadAllBytes(window.Make("clip.mp4", Window.Video));
        using var server = new HttpListener();
        var port = new Random().Next(20000, 60000);
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(() =>
        {
            while (server.IsListening)
            {
                var context = server.GetContext();
                context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/clip.mp4" ? 200 : 404;
                context.Response.ContentType = "video/mp4";
                if (context.Response.StatusCode == 200) context.Response.OutputStream.Write(clip, 0, clip.Length);
                context.Response.Close();
            }
        });
        window.Key(Keys.Control | Keys.D2);
        window.Get<LinkField>("linkField").Box.Text = $"http://127.0.0.1:{port}/clip.mp4 ftp://127.0.0.1/a http://user:pw@127.0.0.1/b";
        window.Get<PillButton>("downloadLinks").PerformClick();
        window.Until(() => !window.Get<bool>("downloading"), 120);
        var job = Assert.Single(window.Jobs);
        Assert.Equal("done", job.State);
        Assert.Equal(Path.Combine(window.Folder, "Downloads"), Path.GetDirectoryName(job.Output));
        Assert.Equal(clip.Length, new FileInfo(job.Output!).Length);
        window.Key(Keys.Control | Keys.D3);
        Assert.Equal(job, ((IEnumerable<Job>)window.Call("PageJobs")!).Single());
        Window.Invoke(window.Form, "AddLinks", $"http://127.0.0.1:{port}/missing");
        window.Until(() => window.Jobs.Count == 2 && !window.Get<bool>("downloading"), 120);
        Assert.Equal(("error", "link"), (window.Jobs[1].State, window.Jobs[1].Reason));
        Assert.Equal("Couldn't download. Check the link and your connection.", window.Status);
        server.Stop();
    }
}
