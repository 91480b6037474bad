/*
 * The window's own jobs through the real MainForm: its start and page shortcuts, the saved queue
 * and settings, the selection strip, the tabs, the job list and its keys, and the settings.
 */
using Recast;

namespace Recast.Tests;

/// <summary>
/// Each test opens its own Window over a fresh temporary home and disposes it at the end. Runs are
/// kept one at a time because every window sets the same XDG_DATA_HOME variable and the thread's
/// synchronization context.
/// </summary>
public class WindowTests
{
    [Fact]
    public void OpensOnConvertAndShortcutsSwitchPages()
    {
        using var window = new Window();
        Assert.Equal("Recast", window.Form.Text);
        Assert.Equal("Drop video, audio or images here", window.List.EmptyTitle);
        Assert.True(window.List.EmptyIsDropZone);
        // Key offers Ctrl+2 to the form's ProcessCmdKey first, so the page changes there and the
        // list never gets the key; page 1 is the one whose empty list asks for a media link.
        window.Key(Keys.Control | Keys.D2);
        Assert.Equal(1, window.Page);
        Assert.Equal("Copy a media link, then download it", window.List.EmptyTitle);
        window.Key(Keys.Control | Keys.D3);
        Assert.Equal("Nothing finished yet", window.List.EmptyTitle);
        window.Key(Keys.Control | Keys.D1);
        // Ctrl+1 brings back page 0, and the tabs follow it, so the selected tab index equals the
        // page index.
        Assert.Equal(0, window.Get<Segmented>("tabs").Selected);
    }

    [Fact]
    public void JobsAndSettingsComeBackAfterARestartAndWorkGoesBackToWaiting()
    {
        using var window = new Window();
        window.Add(window.Make("still.png", Window.Picture));
        window.Get<Segmented>("destination").Select(1);
        // The job is forced to working before saving, so the reload can show that a conversion cut
        // off by closing comes back as waiting.
        window.Jobs[0].State = "working";
        // Save is called directly so the forced state reaches disk; Reopen then opens a new Window
        // on the same Home, which keeps the saved settings file instead of writing a new one.
        window.Call("Save");
        window.Reopen();
        var job = Assert.Single(window.Jobs);
        Assert.Equal(("still.png", "JPG", "image", "waiting"), (job.Title, job.Format, job.Media!.Kind, job.State));
        Assert.Equal(1, window.Get<Segmented>("destination").Selected);
        // Destination segment 1 shows up after the restart as SourceFolder set to true.
        Assert.True(window.Get<Preferences>("preferences").SourceFolder);
    }

    [Fact]
    public void AFailedSaveTurnsTheStatusRed()
    {
        using var window = new Window();
        // A folder where the temporary file should go makes the write fail, even for root.
        Directory.CreateDirectory(Path.Combine(window.Data, "settings.json.tmp"));
        // Selecting a destination saves with no explicit call, so the blocked write reports at
        // once in the status.
        window.Get<Segmented>("destination").Select(1);
        Assert.Equal("Couldn't save settings and history", window.Status);
        Assert.Equal(Theme.Bad, window.Get<Label>("status").ForeColor);
        // With the blocking folder gone, the next destination change saves again and the status
        // colour returns to Theme.Muted.
        Directory.Delete(Path.Combine(window.Data, "settings.json.tmp"));
        window.Get<Segmented>("destination").Select(0);
        Assert.Equal(Theme.Muted, window.Get<Label>("status").ForeColor);
    }

    [Fact]
    public void SelectingARowOpensTheSelectionStripAndClearingShutsIt()
    {
        using var window = new Window();
        window.Add(window.Make("still.png", Window.Picture));
        var strip = window.Get<SelectionStrip>("selectionBar");
        window.Key(Keys.Control | Keys.A);
        // The strip opens by animation, so the test waits for it to be visible and reach its full
        // height of 60, scaled by Ui.S for that control.
        window.Until(() => strip.Visible && strip.Height == Ui.S(strip, 60));
        Assert.Equal("1 selected", window.Get<Label>("selectedCount").Text);
        window.Key(Keys.Escape);
        // Escape clears the selection; the strip closes by animation too, so both Visible and
        // IsOpen are awaited.
        window.Until(() => !strip.Visible && !strip.IsOpen);
    }

    [Fact]
    public void TabsSwitchPagesOnAClickAndCountTheQueue()
    {
        using var window = new Window();
        var tabs = window.Get<Segmented>("tabs");
        window.Add(window.Make("a.png", Window.Picture), window.Make("b.wav", Window.Sound));
        // counts keeps one number per tab: both added files sit on the first tab, and the other
        // two tabs count none.
        Assert.Equal(new[] { 2, 0, 0 }, (int[])typeof(Segmented).GetField("counts", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(tabs)!);
        var cells = (Rectangle[])typeof(Segmented).GetField("cells", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(tabs)!;
        // The click goes to the centre of the second cell: a cell at X 100 with width 80 gives X
        // 140.
        var centre = new Point(cells[1].X + cells[1].Width / 2, cells[1].Y + cells[1].Height / 2);
        Window.Invoke(tabs, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, centre.X, centre.Y, 0));
        Assert.Equal(1, window.Page);
        Assert.True(window.Get<TableLayoutPanel>("downloadBar").Visible);
        Assert.False(window.Get<TableLayoutPanel>("convertBar").Visible);
    }

    [Fact]
    public void AddedFilesShowAsDescribedRowsAndDeleteRemovesTheSelectedOne()
    {
        using var window = new Window();
        window.Add(window.Make("clip.mp4", Window.Video), window.Make("still.png", Window.Picture));
        window.List.SelectAll();
        Assert.Equal(window.Jobs, window.List.SelectedJobs);
        var row = window.List.Describe(window.Jobs[0]);
        // The pattern takes any decimal size in KB but needs the length as 0:03, which is the
        // three seconds in the Video recipe.
        Assert.Matches(@"^MP4 · [\d.]+ KB · 0:03$", row.Detail);
        Assert.Equal(("clip.mp4", "MP4", "Ready", Tone.Plain), (row.Title, row.Format, row.Status, row.Tone));
        Assert.True(row.LimitGhost);
        window.List.ClearSelection();
        window.Key(Keys.Down);
        // With no selection, Down moves to the first row, so Delete removes clip.mp4 and leaves
        // still.png.
        window.Key(Keys.Delete);
        Assert.Equal("still.png", Assert.Single(window.Jobs).Title);
        Assert.Equal("1 removed", window.Status);
    }

    [Fact]
    public void TheFormatAndLimitChosenForARowAreKeptAndFailuresGoBackToWaiting()
    {
        using var window = new Window();
        window.Add(window.Make("clip.mp4", Window.Video));
        var job = window.Jobs[0];
        window.List.SelectAll();
        window.Call("OpenFormats", window.List, (Rectangle?)null);
        // The sheet that OpenFormats shows holds the keyboard capture, which is how Window.Popover
        // finds it.
        var sheet = Window.Popover;
        var search = sheet.Stack.Controls.OfType<TextBox>().Single();
        search.Text = "we";
        // The pointer crosses the sheet on its way to the search field (WM_MOUSEMOVE), then Enter is typed there (WM_KEYDOWN).
        Window.Post(sheet, 0x200, 0, sheet.Height / 2 << 16 | sheet.Width / 2);
        Window.Post(search, 0x100, (int)Keys.Enter);
        // Run pumps the application's own loop, so the posted Enter reaches the popover first; it
        // stops once the format is WEBM or after five seconds.
        Window.Run(() => job.Format == "WEBM");
        Assert.Equal("WEBM", job.Format);
        job.State = "error";
        var audio = MediaEngine.Options(job.Media!).First(format => format.Kind == "audio");
        // Grouping by one constant key passes every job as a single group; the job was set to
        // error first, so this checks that a new format sends it back to waiting.
        window.Call("ApplyFormat", window.Jobs.GroupBy(_ => "video").First(), audio);
        Assert.Equal((audio.Name, "waiting"), (job.Format, job.State));
        window.Call("ApplyLimit", job, (long?)25_000_000);
        // The limit is given in bytes, and 25_000_000 shows as 25 MB.
        Assert.Equal("≤ 25 MB", window.List.Describe(job).Limit);
        Assert.Equal("clip.mp4 will stay under 25 MB", window.Status);
    }

    [Fact]
    public void TheLanguageSwitchRelocalizesTheWindow()
    {
        using var window = new Window();
        window.Add(window.Make("still.png", Window.Picture));
        window.Get<Preferences>("preferences").Language = "zh-Hans";
        // Setting Language changes no text by itself; Localize applies it to the window and its
        // rows.
        window.Call("Localize");
        Assert.Equal("把视频、音频或图片拖到这里", window.List.EmptyTitle);
        Assert.Equal("添加文件", window.Get<PillButton>("addFiles").Text);
        Assert.Equal("就绪", Painted().Status);
        window.Get<Preferences>("preferences").Language = "en";
        window.Call("Localize");
        Assert.Equal("Add files", window.Get<PillButton>("addFiles").Text);
        Assert.Equal("Ready", Painted().Status);

        // The first row as a repaint of the list draws it.
        RowInfo Painted()
        {
            // Refresh repaints at once, so infos holds the row as drawn in the current language.
            window.List.Refresh();
            return ((RowInfo[])typeof(JobList).GetField("infos", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(window.List)!)[0];
        }
    }
}
