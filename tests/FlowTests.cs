/*
 * The remaining jobs end to end through the real MainForm: retry, cancel, Show in folder, Convert
 * again, Clear list, the destination switch, a pasted link and closing while work runs.
 */
using Recast;

namespace Recast.Tests;

public class FlowTests
{
    /// <summary>A clip long enough to still be converting when the test acts on it.</summary>
    const string Long = "-f lavfi -i testsrc=size=1280x720:rate=30:duration=120 -pix_fmt yuv420p -c:v libx264 -preset ultrafast";

    [Fact]
    public void RetryAfterAFailureConvertsTheFile()
    {
        using var window = new Window();
        var source = window.Make("still.png", Window.Picture);
        window.Add(source);
        File.Move(source, source + ".away");
        window.Convert();
        File.Move(source + ".away", source);
        window.List.SelectAll();
        Assert.True(window.Get<PillButton>("retry").Visible);
        window.Get<PillButton>("retry").PerformClick();
        window.Until(() => window.Jobs[0].State == "done");
        Assert.Null(window.Jobs[0].Reason);
    }

    [Fact]
    public void CancelStopsARunningConversionAndRemoveDropsTheRest()
    {
        using var window = new Window();
        window.Add(window.Make("long.mp4", Long), window.Make("still.png", Window.Picture));
        window.Jobs[0].Format = MediaEngine.Options(window.Jobs[0].Media!).First(format => format.Kind == "video" && format.Name != "MP4").Name;
        window.Get<PillButton>("convert").PerformClick();
        window.Until(() => window.Jobs[0].Progress > 0);
        window.List.SelectAll();
        Assert.Equal("Cancel", window.Get<PillButton>("cancel").Text);
        window.Get<PillButton>("cancel").PerformClick();
        window.Until(() => !window.Get<bool>("converting"));
        var job = Assert.Single(window.Jobs);
        Assert.Equal("cancelled", job.State);
        Assert.Null(job.Output);
        Assert.Empty(Directory.Exists(window.Folder) ? Directory.GetFiles(window.Folder) : []);
    }

    [Fact]
    public void CompletedFilesAreShownInTheFolderConvertedAgainAndCleared()
    {
        using var window = new Window();
        var log = Path.Combine(window.Home, "explorer.log");
        // A recording explorer.exe first on PATH receives what Show in folder starts.
        File.WriteAllText(Path.Combine(window.Home, "explorer.exe"), $"#!/bin/sh\nprintf '%s' \"$*\" > '{log}'\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{window.Home}/explorer.exe\"")!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", window.Home + ":" + path);
        try
        {
            window.Add(window.Make("still.png", Window.Picture));
            window.Convert();
            window.Key(Keys.Control | Keys.D3);
            var done = window.Jobs[0];
            window.List.SelectAll();
            window.Get<PillButton>("reveal").PerformClick();
            window.Until(() => File.Exists(log) && new FileInfo(log).Length > 0);
            Assert.Equal("/select," + done.Output, File.ReadAllText(log));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        window.Get<PillButton>("toConvert").PerformClick();
        window.Until(() => window.Jobs.Count == 2 && !window.Get<bool>("importing"));
        Assert.Equal((0, window.Jobs[0].Output, "waiting"), (window.Page, window.Jobs[1].Source, window.Jobs[1].State));
        window.Key(Keys.Control | Keys.D3);
        window.Get<PillButton>("clearDone").PerformClick();
        Assert.Equal("waiting", Assert.Single(window.Jobs).State);
        Assert.True(File.Exists(window.Jobs[0].Source));
        Assert.Equal("List cleared · files stay where they were saved", window.Status);
    }

    [Fact]
    public void NextToSourceSavesBesideTheSourceFile()
    {
        using var window = new Window();
        window.Add(window.Make("still.png", Window.Picture));
        window.Get<Segmented>("destination").Select(1);
        Assert.Equal("Converted files will be saved next to their source files", window.Status);
        Assert.False(window.Get<LinkLabel>("folderLink").Enabled);
        window.Convert();
        Assert.Equal(Path.Combine(window.Home, "still.jpg"), window.Jobs[0].Output);
    }

    [Fact]
    public void APastedLinkIsQueuedOnDownloads()
    {
        using var window = new Window();
        Clipboard.SetText("see http://127.0.0.1:9/clip.mp4 and http://127.0.0.1:9/clip.mp4");
        window.Key(Keys.Control | Keys.Shift | Keys.V);
        Assert.Equal(1, window.Page);
        var job = Assert.Single(window.Jobs);
        Assert.Equal(("http://127.0.0.1:9/clip.mp4", true), (job.Source, job.Download));
        window.Until(() => !window.Get<bool>("downloading"), 120);
    }

    [Fact]
    public void ClosingWhileConvertingCancelsWaitsAndSaves()
    {
        using var window = new Window();
        window.Add(window.Make("long.mp4", Long));
        window.Jobs[0].Format = MediaEngine.Options(window.Jobs[0].Media!).First(format => format.Kind == "video" && format.Name != "MP4").Name;
        window.Get<PillButton>("convert").PerformClick();
        window.Until(() => window.Jobs[0].Progress > 0);
        window.Form.Close();
        Assert.True(window.Form.Visible);
        Assert.Equal("Stopping…", window.Status);
        window.Until(() => window.Form.IsDisposed || !window.Form.Visible);
        Assert.Contains("\"State\":\"cancelled\"", File.ReadAllText(Path.Combine(window.Data, "jobs.json")));
    }
}
