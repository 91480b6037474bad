/*
 * Runs the main window, which shows three pages over one shared job list: the conversion queue,
 * downloads and finished files. Settings and jobs are loaded from JSON files in the local app-data
 * folder when the form is built, and Save rewrites both files after most changes. Files come in
 * through Import, which probes each one with MediaEngine, and links come in through AddLinks. Both
 * lead to RunQueue, which works through waiting jobs one at a time per kind and records a state
 * string on each Job. After each change, RefreshList and RefreshActions rebuild the rows, tab
 * counts and buttons, and closing waits until running jobs and imports have stopped.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using System.Reflection;
namespace Recast;

sealed class MainForm : Form
{
    /// <summary>
    /// Holds settings.json and jobs.json. Save creates the folder when needed, and ReadData falls
    /// back to defaults when the folder or a file is absent.
    /// </summary>
    readonly string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Prirarex", "Recast");
    readonly MediaEngine engine = new();
    readonly Preferences preferences;
    /// <summary>
    /// Backs all three pages; PageJobs filters it per page. List order is queue order, because
    /// RunQueue always takes the first waiting job of a kind.
    /// </summary>
    readonly List<Job> jobs;
    /// <summary>
    /// Maps each job currently inside RunQueue to the token source that cancels it. An entry is
    /// added before the work starts and removed in RunQueue's finally block, so the count tells
    /// FormClosing and CloseWhenReady whether any work is still in flight.
    /// </summary>
    readonly Dictionary<Job, CancellationTokenSource> running = [];
    readonly ToolTip tips = new();
    readonly Segmented tabs = new(false);
    readonly PillButton settings = new(Look.Quiet, "\uE713", true);
    readonly JobList list = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The three bars share one top panel, and ChangePage shows only the bar for the current page.
    /// </summary>
    readonly TableLayoutPanel convertBar = CommandBar(), downloadBar = CommandBar(), completedBar = CommandBar();
    readonly PillButton addFiles = new(Look.Secondary, "\uE710"), convert = new(Look.Primary, "\uE768");
    readonly Label convertHint = Hint();
    readonly LinkField linkField = new() { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 0) };
    readonly PillButton downloadLinks = new(Look.Secondary), downloadClipboard = new(Look.Primary, "\uE77F");
    readonly Label clipboardHint = Hint(), completedHint = Hint();
    readonly PillButton openFolder = new(Look.Secondary, "\uE838"), clearDone = new(Look.Quiet, "\uE894");
    readonly SelectionStrip selectionBar = new() { Dock = DockStyle.Bottom };
    readonly Label selectedCount = new() { AutoSize = true, ForeColor = Theme.AccentInk, Margin = new Padding(6, 0, 14, 0), Anchor = AnchorStyles.Left };
    readonly PillButton changeFormat = new(Look.Secondary, "\uE8AB"), sizeLimit = new(Look.Secondary), retry = new(Look.Secondary, "\uE72C"), cancel = new(Look.Secondary, "\uE711"), reveal = new(Look.Secondary, "\uE838"), toConvert = new(Look.Secondary, "\uE8AB"), clearSelection = new(Look.Quiet, "\uE711", true);
    readonly Label saveLabel = Hint();
    readonly Segmented destination = new(true);
    readonly LinkLabel folderLink = new() { AutoSize = false, AutoEllipsis = true, LinkBehavior = LinkBehavior.HoverUnderline, Anchor = AnchorStyles.Left | AnchorStyles.Right, TextAlign = ContentAlignment.MiddleLeft };
    readonly Label status = new() { AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleRight };
    /// <summary>
    /// Delays hiding the drop overlay after DragLeave. DragEnter or DragOver on any wired control
    /// stops the timer, so moving between nested controls (leave, then enter) does not make the
    /// overlay flicker.
    /// </summary>
    readonly System.Windows.Forms.Timer dragEnd = new() { Interval = 80 };
    /// <summary>
    /// Non-null while the most recent Save failed. ShowStatus shows it in place of every other
    /// message until a later Save succeeds.
    /// </summary>
    string? saveError;
    /// <summary>
    /// 0 is Convert, 1 is Downloads and 2 is Completed. It indexes the three-entry string arrays in
    /// Localize and UpdateEmpty, so it must stay in 0..2.
    /// </summary>
    int page;
    /// <summary>
    /// importing spans an Import call. converting and downloading are true while RunQueue loops for
    /// that kind. closing marks a close request made while work was busy. loaded becomes true on
    /// Shown and gates shortcuts and the reveal animation.
    /// </summary>
    bool importing, converting, downloading, closing, loaded;
    /// <summary>
    /// Kept so that Save's failure path can re-show it under the error, and RefreshList can tell
    /// whether any status has been shown yet.
    /// </summary>
    string lastStatus = "";

    /// <summary>
    /// True for an explicit "zh-Hans", or for "system" when the UI culture's two-letter code is
    /// "zh". Any other stored value, including "en", gives English.
    /// </summary>
    bool Chinese => preferences.Language == "zh-Hans" || (preferences.Language == "system" && CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh");
    Job[] Selected => list.SelectedJobs;
    /// <summary>
    /// Chooses between the two literals at call time, so text that is already shown only changes
    /// language when Localize runs again.
    /// </summary>
    string T(string english, string chinese) => Chinese ? chinese : english;

    public MainForm()
    {
        // ReadData returns the supplied default when a file is missing, unreadable or invalid
        // JSON, so a first start begins with empty preferences and an empty queue.
        preferences = ReadData("settings.json", new Preferences());
        jobs = ReadData("jobs.json", new List<Job>());
        // A job stored as working has no token in this session, so it goes back to waiting and the
        // next RunQueue run of its kind picks it up.
        foreach (var job in jobs.Where(job => job.State == "working"))
        {
            job.State = "waiting";
        }

        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Recast";
        Icon = LoadIcon();
        Font = new Font("Segoe UI", 9.75F);
        ForeColor = Theme.Ink;
        BackColor = Theme.Canvas;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1000, 660);
        MinimumSize = new Size(820, 560);
        KeyPreview = true;
        Padding = new Padding(20, 6, 20, 10);
        list.Margin = Padding.Empty;
        // WinForms docks controls from the end of the Controls collection inward. The footer and
        // header, added last, take the outer edges; the commands panel sits under the header and
        // the selection strip above the footer; the Fill list, added first, gets the remaining
        // space.
        Controls.Add(list);
        Control commands = new Panel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(0, 6, 0, 12) };
        commands.Controls.AddRange([convertBar, downloadBar, completedBar]);
        Controls.Add(commands);
        Controls.Add(BuildHeader());
        Controls.Add(selectionBar);
        Controls.Add(BuildFooter());
        BuildCommands();
        BuildSelectionBar();
        WireList();
        // Must run after every control is built, because WireDrop only recurses into children that
        // exist at this point.
        WireDrop(this);
        // Fires only when no DragEnter or DragOver has followed a DragLeave within the interval,
        // meaning the drag really left the window.
        dragEnd.Tick += (_, _) =>
        {
            dragEnd.Stop();
            list.SetDrop(false, list.DropText);
        };
        // If jobs are running or an import is underway, the first close is cancelled, every
        // running token is cancelled and closing is set. RunQueue and Import then leave their
        // loops, and their finally blocks call CloseWhenReady, which clears closing and calls
        // Close again. On that second pass nothing is busy, so the data is saved and the window
        // closes. A close request while closing is still set is also cancelled.
        FormClosing += (_, e) =>
        {
            if (closing || running.Count > 0 || importing)
            {
                e.Cancel = true;
                closing = true;
                foreach (var token in running.Values)
                {
                    token.Cancel();
                }
                ShowStatus(T("Stopping…", "正在停止…"));
            }
            else
            {
                Save();
            }
        };
        // loaded is set before RefreshList so that this first fill may animate and keyboard
        // shortcuts start working.
        Shown += (_, _) => { loaded = true; RefreshList(true); list.Focus(); };
        // The clipboard may have changed in another application, so the Downloads hint is re-read
        // whenever the window regains focus.
        Activated += (_, _) => { if (page == 1) UpdateClipboardHint(); };
        ResumeLayout(false);
        PerformLayout();
        // The first ChangePage runs Localize, which sets the texts for the first time, and then
        // fills the list.
        ChangePage(0, false);
    }

    /// <summary>
    /// The Native.Set calls need the window handle, so they run after base.OnHandleCreated has
    /// created it. Each passes a theme colour converted by Native.ColorRef.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Native.Set(Handle, 35, Native.ColorRef(Theme.Canvas));
        Native.Set(Handle, 36, Native.ColorRef(Theme.Ink));
        Native.Set(Handle, 34, Native.ColorRef(Theme.LineStrong));
    }

    /// <summary>
    /// Returns null when the embedded icon resource is absent.
    /// </summary>
    static Icon? LoadIcon()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Recast.app.ico");
        return stream == null ? null : new Icon(stream);
    }

    static Label Hint()
    {
        return new Label { AutoSize = true, ForeColor = Theme.Muted, Anchor = AnchorStyles.Left, Margin = new Padding(4, 0, 8, 0) };
    }

    /// <summary>
    /// Starts with no columns; Columns adds them together with their controls.
    /// </summary>
    static TableLayoutPanel CommandBar()
    {
        var bar = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = Padding.Empty, RowCount = 1, ColumnCount = 0, GrowStyle = TableLayoutPanelGrowStyle.AddColumns };
        bar.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        return bar;
    }

    /// <summary>
    /// Rebuilds the bar's columns in the given order. A grow cell gets a 100% percent column, which
    /// takes all the width the AutoSize columns leave; in the convert bar this stretches the hint
    /// and pushes the Convert button to the right edge. Every control except a LinkField is
    /// anchored Left only, which centres it vertically in its cell, while LinkField keeps its Dock
    /// Fill.
    /// </summary>
    static void Columns(TableLayoutPanel bar, params (Control control, bool grow)[] cells)
    {
        bar.ColumnStyles.Clear();
        bar.ColumnCount = cells.Length;
        for (var column = 0; column < cells.Length; column++)
        {
            bar.ColumnStyles.Add(cells[column].grow ? new ColumnStyle(SizeType.Percent, 100F) : new ColumnStyle(SizeType.AutoSize));
            if (cells[column].control is not LinkField)
            {
                cells[column].control.Anchor = AnchorStyles.Left;
            }
            bar.Controls.Add(cells[column].control, column, 0);
        }
    }

    /// <summary>
    /// The two 50% columns around an AutoSize middle column keep the tabs centred whatever the
    /// widths of the brand and the settings button.
    /// </summary>
    Control BuildHeader()
    {
        var header = new TableLayoutPanel { Dock = DockStyle.Top, Height = 64, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        var brand = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Left, Margin = Padding.Empty };
        brand.Controls.Add(new Mark { Margin = new Padding(0, 0, 10, 0) });
        brand.Controls.Add(new Label { Text = "Recast", AutoSize = true, Font = new Font("Segoe UI Semibold", 13F), Anchor = AnchorStyles.Left, Margin = new Padding(0, 3, 0, 0) });
        header.Controls.Add(brand, 0, 0);
        tabs.Anchor = AnchorStyles.None;
        tabs.SelectedChanged += (_, _) => ChangePage(tabs.Selected, true);
        header.Controls.Add(tabs, 1, 0);
        settings.Anchor = AnchorStyles.Right;
        settings.Margin = Padding.Empty;
        settings.Click += (_, _) => OpenSettings();
        header.Controls.Add(settings, 2, 0);
        return header;
    }

    /// <summary>
    /// The label and destination switch take their natural width, and the folder link and status
    /// text split the rest 45 to 55.
    /// </summary>
    Control BuildFooter()
    {
        var footer = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 46, ColumnCount = 4, RowCount = 1, Padding = new Padding(0, 10, 0, 0), Margin = Padding.Empty };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
        footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        saveLabel.Margin = new Padding(0, 0, 8, 0);
        destination.Anchor = AnchorStyles.Left;
        destination.Margin = new Padding(0, 0, 10, 0);
        // Index 1 means next to the source file. The choice is saved at once and read by RunQueue
        // when each conversion starts, so a job that is already running keeps its folder.
        destination.SelectedChanged += (_, _) =>
        {
            preferences.SourceFolder = destination.Selected == 1;
            Save();
            UpdateFooter();
            ShowStatus(preferences.SourceFolder ? T("Converted files will be saved next to their source files", "转换后的文件会保存到源文件旁边") : T("Converted files will be saved to the Recast folder", "转换后的文件会保存到 Recast 文件夹"));
        };
        folderLink.LinkColor = Theme.AccentInk;
        folderLink.ActiveLinkColor = Theme.Accent;
        // On Downloads this opens the Downloads subfolder, which RunQueue also uses for downloads;
        // on the other pages it opens the main folder.
        folderLink.LinkClicked += (_, _) => OpenFolder(page == 1 ? Path.Combine(preferences.Folder, "Downloads") : preferences.Folder);
        footer.Controls.Add(saveLabel, 0, 0);
        footer.Controls.Add(destination, 1, 0);
        footer.Controls.Add(folderLink, 2, 0);
        footer.Controls.Add(status, 3, 0);
        return footer;
    }

    void BuildCommands()
    {
        addFiles.Click += async (_, _) => await PickFiles();
        // The same button starts the conversion queue or, while it runs, stops it; RefreshActions
        // switches its label and glyph to match.
        convert.Click += async (_, _) => { if (converting) StopAll(false); else await RunQueue(false); };
        Columns(convertBar, (addFiles, false), (convertHint, true), (convert, false));
        convertHint.Anchor = AnchorStyles.Left;
        // Re-evaluates whether the Download button is enabled, which depends on the box holding
        // any non-whitespace text.
        linkField.Box.TextChanged += (_, _) => RefreshActions();
        linkField.Box.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Suppressing the key press keeps the Enter key from also reaching the text box.
                e.SuppressKeyPress = true;
                await AddLinks(linkField.Box.Text);
            }
        };
        downloadLinks.Click += async (_, _) => await AddLinks(linkField.Box.Text);
        downloadClipboard.Click += async (_, _) => await PasteDownload();
        clipboardHint.Margin = new Padding(14, 0, 10, 0);
        Columns(downloadBar, (linkField, true), (downloadLinks, false), (clipboardHint, false), (downloadClipboard, false));
        openFolder.Click += (_, _) => OpenFolder(preferences.Folder);
        // Removes finished jobs of both kinds from the list only; the files on disk stay where
        // they are.
        clearDone.Click += (_, _) =>
        {
            jobs.RemoveAll(job => job.State == "done");
            Save();
            RefreshList();
            ShowStatus(T("List cleared · files stay where they were saved", "列表已清空 · 文件仍保留在原位置"));
        };
        Columns(completedBar, (completedHint, true), (clearDone, false), (openFolder, false));
    }

    void BuildSelectionBar()
    {
        var bar = selectionBar.Row;
        selectedCount.Font = new Font("Segoe UI Semibold", 9.75F);
        selectedCount.Margin = new Padding(8, 9, 14, 0);
        bar.Controls.Add(selectedCount);
        foreach (var control in new PillButton[] { changeFormat, sizeLimit, retry, cancel, reveal, toConvert })
        {
            control.Margin = new Padding(0, 1, 6, 0);
            bar.Controls.Add(control);
        }
        clearSelection.Margin = new Padding(6, 1, 0, 0);
        bar.Controls.Add(clearSelection);
        changeFormat.Click += (_, _) => OpenFormats(changeFormat);
        sizeLimit.Click += (_, _) => OpenLimit(sizeLimit);
        retry.Click += async (_, _) => await Retry(Selected);
        cancel.Click += (_, _) => CancelOrRemove(Selected);
        reveal.Click += (_, _) => RevealSelected();
        // Sends the outputs of the selected jobs back through Import, which switches to the
        // Convert page and skips paths that no longer exist.
        toConvert.Click += async (_, _) => await Import(Selected.Where(job => job.Output != null).Select(job => job.Output!).ToArray());
        clearSelection.Click += (_, _) => { list.ClearSelection(); list.Focus(); };
    }

    void WireList()
    {
        list.Describe = Describe;
        list.SelectionChanged += (_, _) => RefreshActions();
        list.EmptyActivated += async (_, _) => { if (page == 0) await PickFiles(); };
        // PartBounds anchors the popover to the row's format cell rather than to the whole list.
        list.FormatClicked += job => OpenFormats(list, list.PartBounds(job, "format"));
        list.LimitClicked += job => OpenLimit(list, list.PartBounds(job, "limit"));
        list.ActionClicked += async job => await RowAction(job);
        // A finished job with an output is shown in Explorer, and on the Convert page any job that
        // is not working opens the format picker. RevealSelected acts on the current selection,
        // not on the activated job.
        list.RowActivated += job =>
        {
            if (job.Output != null && job.State == "done") RevealSelected();
            else if (page == 0 && job.State != "working") OpenFormats(list, list.PartBounds(job, "format"));
        };
        list.DeleteRequested += (_, _) => CancelOrRemove(Selected);
        // A new menu is built on each request, so its items reflect the selection at that moment.
        list.MenuRequested += point => RowMenu().Show(list, point);
    }

    /// <summary>
    /// Reassigns the form's texts through T, so it runs after each page change (via ChangePage) and
    /// after a language change in OpenSettings. The accessible name is indexed by page, which
    /// relies on page staying in 0..2.
    /// </summary>
    void Localize()
    {
        tabs.SetItems([T("Convert", "转换"), T("Downloads", "下载"), T("Completed", "已完成")], Counts());
        tabs.Select(page);
        settings.Text = T("Settings", "设置");
        tips.SetToolTip(settings, T("Settings", "设置"));
        addFiles.Text = T("Add files", "添加文件");
        tips.SetToolTip(addFiles, "Ctrl+O");
        convertHint.Text = T("Drop files anywhere · pick a row to change its format", "可直接拖入文件 · 点选文件可更换格式");
        linkField.Box.PlaceholderText = T("Paste one or more links", "粘贴一个或多个链接");
        downloadLinks.Text = T("Download", "下载");
        downloadClipboard.Text = T("Download clipboard", "下载剪贴板");
        tips.SetToolTip(downloadClipboard, "Ctrl+Shift+V");
        completedHint.Text = T("Finished files stay here until you clear the list", "完成的文件会保留在这里，直到清空列表");
        openFolder.Text = T("Open folder", "打开文件夹");
        clearDone.Text = T("Clear list", "清空列表");
        changeFormat.Text = T("Format", "格式");
        sizeLimit.Text = T("Size limit", "大小上限");
        retry.Text = T("Retry", "重试");
        reveal.Text = T("Show in folder", "在文件夹中显示");
        toConvert.Text = T("Convert again", "再次转换");
        clearSelection.Text = T("Clear selection", "取消选择");
        tips.SetToolTip(clearSelection, T("Clear selection (Esc)", "取消选择（Esc）"));
        saveLabel.Text = T("Save to", "保存到");
        destination.SetItems([T("Recast folder", "Recast 文件夹"), T("Next to source", "源文件旁")]);
        destination.Select(preferences.SourceFolder ? 1 : 0);
        list.AccessibleName = new[] { T("Conversion queue", "转换队列"), T("Downloads", "下载"), T("Completed files", "已完成的文件") }[page];
        UpdateEmpty();
        UpdateFooter();
        RefreshActions();
        list.Invalidate();
    }

    /// <summary>
    /// Only the Convert page's empty state acts as a drop zone, matching EmptyActivated, which
    /// opens the file picker only when page is 0.
    /// </summary>
    void UpdateEmpty()
    {
        list.EmptyGlyph = page switch { 0 => "\uE710", 1 => "\uE71B", _ => "\uE930" };
        list.EmptyTitle = new[] { T("Drop video, audio or images here", "把视频、音频或图片拖到这里"), T("Copy a media link, then download it", "复制媒体链接，即可下载"), T("Nothing finished yet", "还没有完成的文件") }[page];
        list.EmptyHint = new[] { T("Or click to choose files (Ctrl+O). Recast reads each file and suggests a format.", "或点击这里选择文件（Ctrl+O）。Recast 会识别文件并推荐格式。"), T("Choose Download clipboard (Ctrl+Shift+V), or paste links above.", "点「下载剪贴板」（Ctrl+Shift+V），或在上方粘贴链接。"), T("Converted and downloaded files appear here, ready to open.", "转换和下载完成的文件会出现在这里，可直接打开。") }[page];
        list.EmptyIsDropZone = page == 0;
    }

    /// <summary>
    /// The destination switch appears only on the Convert page. When files are saved next to their
    /// sources there is no single folder to open, so the link shows a phrase, is disabled and gets
    /// an empty tooltip. On Downloads the target is the Downloads subfolder, on the other pages the
    /// main folder.
    /// </summary>
    void UpdateFooter()
    {
        var convertPage = page == 0;
        saveLabel.Visible = destination.Visible = convertPage;
        var target = page == 1 ? Path.Combine(preferences.Folder, "Downloads") : preferences.Folder;
        folderLink.Text = convertPage && preferences.SourceFolder ? T("Each file's own folder", "每个文件所在的文件夹") : target;
        folderLink.Enabled = !convertPage || !preferences.SourceFolder;
        tips.SetToolTip(folderLink, folderLink.Enabled ? T("Open ", "打开 ") + target : "");
        if (!convertPage) saveLabel.Visible = false;
    }

    /// <summary>
    /// The Convert count includes failed and cancelled conversions, since anything not done stays
    /// in the queue. The Downloads count includes only waiting or working downloads, and the
    /// Completed tab always gets 0.
    /// </summary>
    int[] Counts() => [jobs.Count(job => !job.Download && job.State != "done"), jobs.Count(job => job.Download && job.State is "waiting" or "working"), 0];

    /// <summary>
    /// Builds one row's display data for the current page. For example, a video file clip.mov of
    /// 52,400,000 bytes lasting 75.4 s gives the detail "MOV · 52.4 MB · 1:15".
    /// </summary>
    RowInfo Describe(Job job)
    {
        var info = new RowInfo();
        var kind = job.Media?.Kind ?? (job.Download ? "link" : "");
        // The Completed page shows the output's file name with its folder. A download that was
        // never probed has no Media and gets the download glyph.
        if (page == 2 && job.Output != null)
        {
            info.Title = Path.GetFileName(job.Output);
            info.Detail = Path.GetDirectoryName(job.Output) ?? "";
            info.Tip = job.Output;
            if (job.Download && job.Media == null) kind = "download";
        }
        else
        {
            info.Title = job.Title;
            info.Tip = job.Source;
            if (job.Download) info.Detail = job.State == "done" && job.Output != null ? Path.GetFileName(job.Output) : job.Source;
            else
            {
                var parts = new List<string> { Path.GetExtension(job.Source).TrimStart('.').ToUpperInvariant() };
                if (job.Bytes > 0) parts.Add(FormatBytes(job.Bytes));
                // Duration is left out for images and for media with no known length.
                if (job.Media is { Seconds: > 0 } and not { Kind: "image" }) parts.Add(Duration(job.Media.Seconds));
                info.Detail = string.Join(" · ", parts.Where(part => part.Length > 0));
            }
        }
        info.Glyph = kind switch { "video" => "\uE714", "audio" => "\uE8D6", "image" => "\uE91B", "link" => "\uE71B", "download" => "\uE896", _ => "\uE8A5" };
        // A failure message replaces the normal detail, and the raw first line of the exception,
        // when there is one, becomes the tooltip.
        if (job.State is "error" or "limit" && job.Reason != null)
        {
            info.Detail = Reason(job);
            info.DetailIsError = true;
            if (job.Detail != null) info.Tip = job.Detail;
        }
        // Format and limit cells exist only on the Convert page. While a job is working, its
        // format cannot be changed, and the limit cell disappears when no limit is set instead of
        // showing the "No limit" placeholder.
        if (page == 0)
        {
            info.Format = job.Format;
            info.FormatEnabled = job.State != "working" && job.Media != null;
            info.Limit = job.Limit.HasValue ? "≤ " + FormatBytes(job.Limit.Value) : T("No limit", "不限大小");
            info.LimitGhost = job.Limit == null;
            if (job.State == "working") info.Limit = job.Limit.HasValue ? "≤ " + FormatBytes(job.Limit.Value) : null;
        }
        (info.Status, info.Tone) = job.State switch
        {
            "working" => (job.Progress > 0 ? $"{job.Progress:P0}" : job.Download ? T("Starting…", "准备中…") : T("Working…", "处理中…"), Tone.Accent),
            "done" => (T("Done", "已完成"), Tone.Good),
            "cancelled" => (T("Cancelled", "已取消"), Tone.Plain),
            "error" => (T("Failed", "失败"), Tone.Bad),
            "limit" => (T("Over limit", "超出上限"), Tone.Warn),
            _ => (job.Download ? T("Queued", "排队中") : T("Ready", "就绪"), Tone.Plain),
        };
        // Progress is passed to the row only while working; the status text above rounds it to a
        // whole percentage, so 0.427 shows as 43%.
        if (job.State == "working") info.Progress = job.Progress;
        (info.Action, info.ActionTip) = job.State switch
        {
            "working" => ("\uE711", T("Cancel", "取消")),
            "error" or "limit" or "cancelled" => ("\uE72C", T("Retry", "重试")),
            "done" => ("\uE838", T("Show in folder", "在文件夹中显示")),
            _ => ("\uE711", T("Remove from list", "从列表移除")),
        };
        return info;
    }

    /// <summary>
    /// Turns the codes set in RunQueue's error handlers into user messages, and any other value
    /// gets the generic text. The limit message reads the job's current limit, with 0 standing in
    /// for none.
    /// </summary>
    string Reason(Job job) => job.Reason switch
    {
        "limit" => T("Still larger than " + FormatBytes(job.Limit.GetValueOrDefault()) + " at the lowest quality. Raise the limit or pick a smaller format.", "最低画质下仍大于 " + FormatBytes(job.Limit.GetValueOrDefault()) + "，请调高上限或换更小的格式"),
        "tools" => T("Recast's media tools are missing. Extract the whole ZIP again.", "缺少媒体组件，请重新解压完整的 ZIP"),
        "source" => T("The source file was moved or deleted", "源文件已移动或删除"),
        "access" => T("No permission to save in this folder. Choose another folder.", "没有权限保存到这个文件夹，请换一个文件夹"),
        "link" => T("Couldn't download. Check the link and your connection.", "下载失败，请检查链接和网络"),
        "convert" => T("Couldn't make " + job.Format + " from this file. Try another format.", "无法转换为 " + job.Format + "，请换一种格式"),
        _ => T("Something went wrong. Try again.", "出现问题，请重试"),
    };

    /// <summary>
    /// Rounds to whole seconds before formatting and adds hours only from one hour up, so 59.6
    /// becomes "1:00" and 3725.6 becomes "1:02:06".
    /// </summary>
    static string Duration(double seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Round(seconds));
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture) : time.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses decimal units of 1000, formatted in the current culture. For example, 1,234,567,890
    /// gives "1.23 GB", 512 gives "0.5 KB", and 999,999 rounds to "1000 KB" because it is below the
    /// MB threshold.
    /// </summary>
    static string FormatBytes(long bytes)
    {
        return bytes >= 1_000_000_000 ? $"{bytes / 1_000_000_000.0:0.##} GB" : bytes >= 1_000_000 ? $"{bytes / 1_000_000.0:0.#} MB" : $"{bytes / 1_000.0:0.#} KB";
    }

    /// <summary>
    /// page is set first, so the SelectedChanged that tabs.Select may raise calls ChangePage with a
    /// value that already matches. The check keeps the tabs in step when the page changes through a
    /// shortcut or code.
    /// </summary>
    void ChangePage(int next, bool animate)
    {
        page = next;
        convertBar.Visible = page == 0;
        downloadBar.Visible = page == 1;
        completedBar.Visible = page == 2;
        if (tabs.Selected != page)
        {
            tabs.Select(page);
        }
        if (page == 1) UpdateClipboardHint();
        Localize();
        RefreshList(animate);
    }

    /// <summary>
    /// Convert shows unfinished file jobs, and Downloads shows every download including finished
    /// ones. Completed shows finished jobs of both kinds in reverse list order, so jobs added later
    /// appear first.
    /// </summary>
    IEnumerable<Job> PageJobs()
    {
        return page switch
        {
            0 => jobs.Where(job => !job.Download && job.State != "done"),
            1 => jobs.Where(job => job.Download),
            _ => jobs.Where(job => job.State == "done" && job.Output != null).Reverse(),
        };
    }

    /// <summary>
    /// The reveal animation is allowed only after the form has been shown.
    /// </summary>
    void RefreshList(bool reveal = false)
    {
        list.SetItems(PageJobs().ToList(), reveal && loaded);
        tabs.SetCounts(Counts());
        if (saveError == null && lastStatus.Length == 0) ShowStatus("");
        RefreshActions();
    }

    /// <summary>
    /// Recomputes the selection strip, the Convert button and the tab counts from the jobs and the
    /// current selection; most state changes call it.
    /// </summary>
    void RefreshActions()
    {
        var selection = Selected;
        var has = selection.Length > 0;
        selectedCount.Text = Chinese ? $"已选 {selection.Length} 项" : selection.Length == 1 ? "1 selected" : $"{selection.Length} selected";
        changeFormat.Visible = sizeLimit.Visible = page == 0;
        changeFormat.Enabled = selection.Any(job => job.Media != null && job.State != "working" && !job.Download);
        // The limit popover handles exactly one eligible file, so the button needs a single
        // selection.
        sizeLimit.Enabled = selection.Length == 1 && changeFormat.Enabled;
        tips.SetToolTip(sizeLimit, sizeLimit.Enabled ? "" : T("Choose one file to set its size limit", "选择一个文件来设置大小上限"));
        retry.Visible = page != 2 && selection.Any(job => job.State is "error" or "limit" or "cancelled");
        var working = selection.Any(job => job.State == "working");
        cancel.Visible = page != 2 && has;
        cancel.Text = working ? T("Cancel", "取消") : T("Remove", "移除");
        cancel.Glyph = working ? "\uE711" : "\uE74D";
        cancel.Invalidate();
        reveal.Visible = page != 0;
        reveal.Enabled = selection.Length == 1 && selection[0].Output != null && selection[0].State == "done";
        toConvert.Visible = page != 0;
        toConvert.Enabled = selection.Any(job => job.State == "done" && job.Output != null);
        // On Completed, removing only drops list entries, so the button label ignores working
        // state.
        if (page == 2)
        {
            cancel.Visible = has;
            cancel.Text = T("Remove from list", "从列表移除");
            cancel.Glyph = "\uE74D";
        }
        selectionBar.Show(has);
        selectionBar.Row.PerformLayout();
        // Counts only waiting conversions: 3 waiting shows "Convert 3 files", while 1 shows plain
        // "Convert".
        var waiting = jobs.Count(job => !job.Download && job.State == "waiting");
        convert.Text = converting ? T("Stop", "停止") : waiting > 1 ? T($"Convert {waiting} files", $"转换 {waiting} 个文件") : T("Convert", "开始转换");
        convert.Glyph = converting ? "\uE71A" : "\uE768";
        convert.Invalidate();
        // Stays enabled during a run so that it can act as Stop.
        convert.Enabled = converting || waiting > 0;
        tips.SetToolTip(convert, converting ? "" : "Ctrl+Enter");
        addFiles.Enabled = !importing;
        downloadLinks.Enabled = !string.IsNullOrWhiteSpace(linkField.Box.Text);
        clearDone.Enabled = jobs.Any(job => job.State == "done");
        tabs.SetCounts(Counts());
    }

    /// <summary>
    /// Clipboard access can throw ExternalException while another process holds the clipboard; that
    /// case is treated as an empty clipboard.
    /// </summary>
    void UpdateClipboardHint()
    {
        var text = "";
        try
        {
            if (Clipboard.ContainsText()) text = Clipboard.GetText();
        }
        catch (ExternalException)
        {
        }
        // Takes the first whitespace-separated word that parses as an absolute http or https URI.
        var first = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(word => Uri.TryCreate(word, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? uri : null).OfType<Uri>().FirstOrDefault();
        var label = first == null ? "" : first.Host + first.AbsolutePath;
        // Longer labels are cut to 35 characters plus an ellipsis, 36 in all.
        if (label.Length > 36) label = label[..35] + "…";
        clipboardHint.Text = first != null ? T("Clipboard: ", "剪贴板：") + label : T("No link in clipboard", "剪贴板里没有链接");
        clipboardHint.ForeColor = first != null ? Theme.Muted : Theme.Faint;
        tips.SetToolTip(clipboardHint, first?.AbsoluteUri ?? "");
    }

    /// <summary>
    /// Wires this control and its existing children so that a drop anywhere in the window is
    /// handled. DragLeave only starts the timer, for the reason given on dragEnd.
    /// </summary>
    void WireDrop(Control control)
    {
        control.AllowDrop = true;
        control.DragEnter += OnDrag;
        control.DragOver += OnDrag;
        control.DragLeave += (_, _) => dragEnd.Start();
        control.DragDrop += async (_, e) =>
        {
            dragEnd.Stop();
            list.SetDrop(false, list.DropText);
            // A file list wins over text. Dropped text switches to Downloads and goes to AddLinks,
            // which does the actual URL checks.
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] fileList) await Import(fileList);
            else if (e.Data?.GetData(DataFormats.UnicodeText) is string text) { ChangePage(1, true); await AddLinks(text); }
        };
        foreach (Control child in control.Controls) WireDrop(child);
    }

    /// <summary>
    /// During an import a file drag falls through to the text check, and it is refused unless the
    /// data also carries Unicode text. Text is accepted here without any URL checks.
    /// </summary>
    void OnDrag(object? sender, DragEventArgs e)
    {
        dragEnd.Stop();
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] files && !importing)
        {
            e.Effect = DragDropEffects.Copy;
            list.SetDrop(true, files.Length == 1 ? T("Release to add 1 file", "松开即可添加 1 个文件") : T($"Release to add {files.Length} files", $"松开即可添加 {files.Length} 个文件"));
        }
        else if (e.Data?.GetDataPresent(DataFormats.UnicodeText) == true)
        {
            e.Effect = DragDropEffects.Copy;
            list.SetDrop(true, T("Release to download the link", "松开即可下载链接"));
        }
        else e.Effect = DragDropEffects.None;
    }

    /// <summary>
    /// Groups the selected eligible jobs by media kind. Each group offers only the formats found in
    /// the Options of every job in the group, in the first job's order. A chip is shown checked
    /// only when every job in its group already uses that format.
    /// </summary>
    void OpenFormats(Control anchor, Rectangle? area = null)
    {
        var groups = Selected.Where(job => job.Media != null && job.State != "working" && !job.Download).GroupBy(job => job.Media!.Kind).ToArray();
        if (groups.Length == 0) return;
        var pop = new Popover(Font);
        var total = groups.Sum(group => group.Count());
        pop.Heading(T("Output format", "输出格式"), total == 1 ? groups[0].First().Title : T($"{total} files", $"{total} 个文件"));
        // Widths are given at 96 DPI and scaled, so 380 becomes 570 at 144 DPI.
        var search = new TextBox { Width = Ui.S(this, 380), PlaceholderText = T("Search formats", "搜索格式"), Margin = new Padding(0, 0, 0, 6) };
        pop.Stack.Controls.Add(search);
        var scroll = new Panel { AutoScroll = true, Width = Ui.S(this, 400), BackColor = Color.White, Margin = Padding.Empty };
        var lists = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Color.White, Margin = Padding.Empty };
        scroll.Controls.Add(lists);
        var chips = new List<(PillButton Chip, IGrouping<string, Job> Group, Preset Format)>();
        foreach (var group in groups)
        {
            var formats = MediaEngine.Options(group.First().Media!).Where(format => group.All(job => MediaEngine.Options(job.Media!).Contains(format))).ToArray();
            var heading = new Label { Text = groups.Length > 1 ? KindName(group.Key) : T("Choose one", "选择一种"), AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, 8, 0, 6) };
            lists.Controls.Add(heading);
            var row = new FlowLayoutPanel { WrapContents = true, Width = Ui.S(this, 380), AutoSize = true, BackColor = Color.White, Margin = Padding.Empty };
            foreach (var format in formats)
            {
                var chip = new PillButton(Look.Chip) { Text = format.Name, Margin = new Padding(0, 0, 6, 6) };
                chip.SetChecked(group.All(job => job.Format == format.Name));
                chip.Click += (_, _) => { ApplyFormat(group, format); pop.Close(); };
                row.Controls.Add(chip);
                chips.Add((chip, group, format));
            }
            lists.Controls.Add(row);
        }
        lists.PerformLayout();
        // The scroll area fits its content up to 320 logical pixels, and taller lists scroll.
        scroll.Height = Math.Min(lists.GetPreferredSize(Size.Empty).Height + 4, Ui.S(this, 320));
        pop.Stack.Controls.Add(scroll);
        search.TextChanged += (_, _) =>
        {
            var text = search.Text.Trim();
            foreach (var item in chips) item.Chip.Visible = text.Length == 0 || item.Format.Name.Contains(text, StringComparison.OrdinalIgnoreCase);
        };
        search.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            // With no visible chip, FirstOrDefault returns the default tuple, whose Chip is null,
            // and nothing is applied.
            var first = chips.FirstOrDefault(item => item.Chip.Visible);
            if (first.Chip != null) { ApplyFormat(first.Group, first.Format); pop.Close(); }
        };
        pop.Open(anchor, area ?? anchor.ClientRectangle);
    }

    /// <summary>
    /// Jobs that failed, were cancelled or went over the limit become waiting again so the new
    /// format is tried. The queue is not started here.
    /// </summary>
    void ApplyFormat(IGrouping<string, Job> group, Preset format)
    {
        foreach (var job in group)
        {
            job.Format = format.Name;
            if (job.State is "error" or "limit" or "cancelled")
            {
                job.State = "waiting";
                job.Detail = job.Reason = null;
            }
        }
        Save();
        RefreshList();
        ShowStatus(group.Count() == 1 ? T("Will convert to " + format.Name, "将转换为 " + format.Name) : T($"{group.Count()} files will convert to {format.Name}", $"{group.Count()} 个文件将转换为 {format.Name}"));
    }

    /// <summary>
    /// The list pattern requires exactly one selected job that has media, is not working and is not
    /// a download; otherwise no popover opens. The preset limits use decimal megabytes.
    /// </summary>
    void OpenLimit(Control anchor, Rectangle? area = null)
    {
        if (Selected is not [{ Media: { }, State: not "working", Download: false } job]) return;
        var pop = new Popover(Font);
        pop.Heading(T("Size limit", "大小上限"), T("Recast lowers quality or dimensions until this file fits. Other files keep their size.", "Recast 会降低画质或尺寸，直到这个文件不超过上限。其他文件不受影响。"));
        var values = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(Ui.S(this, 380), 0), BackColor = Color.White, Margin = new Padding(0, 0, 0, 6) };
        (string Name, long? Value)[] choices = [(T("No limit", "不限"), null), ("10 MB", 10_000_000), ("25 MB", 25_000_000), ("50 MB", 50_000_000), ("100 MB", 100_000_000), ("500 MB", 500_000_000)];
        foreach (var (name, bytes) in choices)
        {
            var chip = new PillButton(Look.Chip) { Text = name, Margin = new Padding(0, 0, 6, 6) };
            chip.SetChecked(job.Limit == bytes);
            chip.Click += (_, _) => { ApplyLimit(job, bytes); pop.Close(); };
            values.Controls.Add(chip);
        }
        pop.Stack.Controls.Add(values);
        pop.Caption(T("Custom", "自定义"));
        var custom = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.White, Margin = Padding.Empty };
        var unit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.S(this, 70), Margin = new Padding(0, 2, 8, 0) };
        unit.Items.AddRange(["KB", "MB", "GB"]);
        // Picks the unit from the current limit: 25,000,000 selects MB, 750,000 selects KB, and no
        // limit selects MB.
        unit.SelectedIndex = job.Limit == null ? 1 : job.Limit is >= 1_000_000_000 ? 2 : job.Limit is >= 1_000_000 ? 1 : 0;
        // Shows the limit in the chosen unit: 25,000,000 in MB shows 25. With no limit it suggests
        // 20 MB, and the clamp keeps the value within the control's range.
        var amount = new NumericUpDown { Width = Ui.S(this, 100), Minimum = 0.001M, Maximum = 100000, DecimalPlaces = 1, Margin = new Padding(0, 2, 8, 0), Value = job.Limit == null ? 20 : Math.Clamp(job.Limit.Value / Multiplier(unit.SelectedIndex), 0.001M, 100000) };
        var apply = new PillButton(Look.Primary) { Text = T("Apply", "应用"), Margin = Padding.Empty };
        // Converts back to bytes and truncates to a whole number, so 2.5 MB becomes 2,500,000.
        apply.Click += (_, _) => { ApplyLimit(job, (long)(amount.Value * Multiplier(unit.SelectedIndex))); pop.Close(); };
        amount.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; apply.PerformClick(); } };
        custom.Controls.AddRange([amount, unit, apply]);
        pop.Stack.Controls.Add(custom);
        pop.Open(anchor, area ?? anchor.ClientRectangle);
    }

    /// <summary>
    /// Null removes the limit. Jobs that had failed become waiting again so they are retried with
    /// the new value on the next run.
    /// </summary>
    void ApplyLimit(Job job, long? bytes)
    {
        job.Limit = bytes;
        if (job.State is "limit" or "error" or "cancelled")
        {
            job.State = "waiting";
            job.Detail = job.Reason = null;
        }
        Save();
        RefreshList();
        ShowStatus(bytes.HasValue ? T(job.Title + " will stay under " + FormatBytes(bytes.Value), job.Title + " 将不超过 " + FormatBytes(bytes.Value)) : T("Size limit removed", "已取消大小上限"));
    }

    /// <summary>
    /// Index 0 is KB, 1 is MB and 2 is GB, using decimal units to match FormatBytes.
    /// </summary>
    static decimal Multiplier(int unit) => unit switch { 1 => 1_000_000M, 2 => 1_000_000_000M, _ => 1000M };

    /// <summary>
    /// Each control writes straight to preferences and saves, so there is no confirm step. A stored
    /// value that is not among the options shows the first entry, without changing the stored
    /// value.
    /// </summary>
    void OpenSettings()
    {
        var pop = new Popover(Font);
        pop.Heading(T("Settings", "设置"));
        var languages = new[] { "system", "zh-Hans", "en" };
        pop.Caption(T("Language", "语言"));
        var language = new Segmented(true) { Margin = new Padding(0, 0, 0, 4) };
        language.SetItems([T("Follow system", "跟随系统"), "简体中文", "English"]);
        language.Select(Math.Max(0, Array.IndexOf(languages, preferences.Language)));
        // Closes the popover, re-localizes the form, then reopens Settings through BeginInvoke so
        // the new popover is built after this handler returns, with texts in the new language.
        language.SelectedChanged += (_, _) =>
        {
            preferences.Language = languages[language.Selected];
            Save();
            pop.Close();
            Localize();
            BeginInvoke(OpenSettings);
        };
        pop.Stack.Controls.Add(language);
        pop.Caption(T("Quality", "质量"));
        var quality = new Segmented(true) { Margin = new Padding(0, 0, 0, 4) };
        quality.SetItems([T("High", "高"), T("Standard", "标准"), T("Smaller file", "更小文件")]);
        quality.Select(Math.Clamp(preferences.Quality, 0, 2));
        quality.SelectedChanged += (_, _) => { preferences.Quality = quality.Selected; Save(); };
        pop.Stack.Controls.Add(quality);
        pop.Caption(T("Maximum width", "最大宽度"));
        var widths = new[] { 0, 1920, 1280, 854, 640, 320 };
        var width = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.S(this, 200), Margin = new Padding(0, 0, 0, 4) };
        width.Items.AddRange([T("Original size", "原尺寸"), "1920 px", "1280 px", "854 px", "640 px", "320 px"]);
        width.SelectedIndex = Math.Max(0, Array.IndexOf(widths, preferences.Width));
        width.SelectedIndexChanged += (_, _) => { preferences.Width = widths[width.SelectedIndex]; Save(); };
        pop.Stack.Controls.Add(width);
        pop.Caption(T("Recast folder", "Recast 文件夹"));
        var folderRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.White, Margin = Padding.Empty };
        var folderName = new Label { Text = preferences.Folder, AutoSize = false, AutoEllipsis = true, Width = Ui.S(this, 250), Height = Ui.S(this, 30), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 0, 8, 0) };
        tips.SetToolTip(folderName, preferences.Folder);
        var change = new PillButton(Look.Secondary) { Text = T("Change…", "更改…"), Margin = Padding.Empty };
        // The popover is closed before the modal folder dialog is shown. A new folder affects jobs
        // that start later, not outputs that already exist.
        change.Click += (_, _) =>
        {
            pop.Close();
            using var dialog = new FolderBrowserDialog { SelectedPath = preferences.Folder };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                preferences.Folder = dialog.SelectedPath;
                Save();
                UpdateFooter();
                ShowStatus(T("Saving to ", "将保存至 ") + preferences.Folder);
            }
        };
        folderRow.Controls.AddRange([folderName, change]);
        pop.Stack.Controls.Add(folderRow);
        var version = typeof(MainForm).Assembly.GetName().Version!.ToString(2);
        var prefix = "Recast " + version + " · ";
        // Only the text after the version prefix acts as the link.
        var about = new LinkLabel { Text = prefix + "prirarex.com", AutoSize = true, LinkColor = Theme.AccentInk, ActiveLinkColor = Theme.Accent, Margin = new Padding(0, 14, 0, 0), LinkArea = new LinkArea(prefix.Length, "prirarex.com".Length) };
        about.LinkClicked += (_, _) => OpenWithShell("https://prirarex.com");
        pop.Stack.Controls.Add(about);
        pop.Open(settings, true);
    }

    /// <summary>
    /// Items mirror the selection strip, and the format and limit entries copy the enabled state of
    /// its buttons, so RefreshActions must have run for the current selection.
    /// </summary>
    ContextMenuStrip RowMenu()
    {
        var menu = new ContextMenuStrip { Font = Font, ShowImageMargin = false };
        // Disposal is posted with BeginInvoke so that it happens after the menu has finished its
        // close and item handling.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        var selection = Selected;
        if (page == 0)
        {
            var first = selection.FirstOrDefault();
            menu.Items.Add(T("Change format…", "更换格式…"), null, (_, _) => { if (first != null) OpenFormats(list, list.PartBounds(first, "format")); }).Enabled = changeFormat.Enabled;
            menu.Items.Add(T("Size limit…", "大小上限…"), null, (_, _) => { if (first != null) OpenLimit(list, list.PartBounds(first, "limit")); }).Enabled = sizeLimit.Enabled;
        }
        // Handlers read Selected when clicked rather than the snapshot taken here.
        if (selection.Any(job => job.State is "error" or "limit" or "cancelled")) menu.Items.Add(T("Retry", "重试"), null, async (_, _) => await Retry(Selected));
        if (selection is [{ State: "done", Output: { } }]) menu.Items.Add(T("Show in folder", "在文件夹中显示"), null, (_, _) => RevealSelected());
        if (page != 0 && selection.Any(job => job.State == "done" && job.Output != null)) menu.Items.Add(T("Convert again", "再次转换"), null, async (_, _) => await Import(Selected.Where(job => job.Output != null).Select(job => job.Output!).ToArray()));
        // The separator appears only when some item sits above it.
        if (menu.Items.Count > 0) menu.Items.Add(new ToolStripSeparator());
        var working = selection.Any(job => job.State == "working");
        // Always added. With nothing selected, CancelOrRemove returns at once.
        menu.Items.Add(working ? T("Cancel", "取消") : page == 2 ? T("Remove from list", "从列表移除") : T("Remove", "移除"), null, (_, _) => CancelOrRemove(Selected));
        menu.Items.Add(T("Select all", "全选") + "\tCtrl+A", null, (_, _) => list.SelectAll());
        return menu;
    }

    /// <summary>
    /// Runs the per-row button, matching the glyph Describe chose. A working job has only its own
    /// token cancelled, and RunQueue then marks it cancelled.
    /// </summary>
    async Task RowAction(Job job)
    {
        switch (job.State)
        {
            case "working":
                if (running.TryGetValue(job, out var token)) token.Cancel();
                break;
            case "error" or "limit" or "cancelled": await Retry([job]); break;
            case "done": RevealSelected(); break;
            default: CancelOrRemove([job]); break;
        }
    }

    /// <summary>
    /// Resets the retryable jobs, then awaits the conversion queue before the download queue. If a
    /// queue's loop is already running, RunQueue returns at once and that loop picks up the reset
    /// jobs in list order.
    /// </summary>
    async Task Retry(Job[] selection)
    {
        var again = selection.Where(job => job.State is "error" or "limit" or "cancelled").ToArray();
        foreach (var job in again)
        {
            job.State = "waiting";
            job.Progress = 0;
            job.Reason = job.Detail = null;
        }
        Save();
        RefreshList();
        if (again.Any(job => !job.Download)) await RunQueue(false);
        if (again.Any(job => job.Download)) await RunQueue(true);
    }

    /// <summary>
    /// Running jobs are only cancelled and stay in the list as cancelled; other jobs are removed.
    /// For example, 3 selected with 1 running reports "2 removed".
    /// </summary>
    void CancelOrRemove(Job[] selection)
    {
        if (selection.Length == 0) return;
        var removed = 0;
        foreach (var job in selection)
        {
            if (running.TryGetValue(job, out var token)) token.Cancel();
            else { jobs.Remove(job); removed++; }
        }
        Save();
        RefreshList();
        if (removed > 0) ShowStatus(page == 2 ? T("Removed from the list · files were not deleted", "已从列表移除 · 文件未删除") : T($"{removed} removed", $"已移除 {removed} 项"));
    }

    /// <summary>
    /// Marks waiting jobs of the given kind as cancelled so the loop finds nothing after its
    /// current job, then cancels the running ones. ToArray copies the map first so it can be
    /// iterated safely while work is being cancelled.
    /// </summary>
    void StopAll(bool download)
    {
        foreach (var job in jobs.Where(job => job.Download == download && job.State == "waiting")) job.State = "cancelled";
        foreach (var (job, token) in running.ToArray())
        {
            if (job.Download == download) token.Cancel();
        }
        Save();
        RefreshList();
        ShowStatus(T("Stopped", "已停止"));
    }

    /// <summary>
    /// The "All files" filter lets anything through; Import probes each file and counts the ones
    /// that are not media as skipped.
    /// </summary>
    async Task PickFiles()
    {
        if (importing) return;
        using var dialog = new OpenFileDialog { Multiselect = true, Title = T("Add files to convert", "添加要转换的文件"), Filter = T("Media files", "媒体文件") + "|*.mp4;*.mov;*.mkv;*.webm;*.avi;*.wmv;*.m4v;*.flv;*.ts;*.mts;*.m2ts;*.mpg;*.mpeg;*.3gp;*.mp3;*.m4a;*.wav;*.flac;*.ogg;*.opus;*.aac;*.aiff;*.wma;*.png;*.jpg;*.jpeg;*.webp;*.heic;*.heif;*.avif;*.gif;*.bmp;*.tif;*.tiff|" + T("All files", "所有文件") + "|*.*" };
        if (dialog.ShowDialog(this) == DialogResult.OK) await Import(dialog.FileNames);
    }

    /// <summary>
    /// One import runs at a time, and a close request stops it between files. Paths are
    /// de-duplicated case-insensitively. Missing files and paths already waiting in the queue are
    /// skipped, while paths in other states are added again. Each probe is capped at 20 s and its
    /// listed failures count as skipped; the default format is the first option the engine offers.
    /// </summary>
    async Task Import(IEnumerable<string> files)
    {
        if (importing || closing) return;
        importing = true;
        if (page != 0) ChangePage(0, true);
        RefreshActions();
        ShowStatus(T("Reading files…", "正在识别文件…"));
        var skipped = 0;
        var added = 0;
        try
        {
            foreach (var source in files.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (closing) break;
                if (!File.Exists(source) || jobs.Any(job => !job.Download && job.State == "waiting" && string.Equals(job.Source, source, StringComparison.OrdinalIgnoreCase)))
                {
                    skipped++;
                    continue;
                }
                try
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    var media = await engine.Probe(source, timeout.Token);
                    var first = MediaEngine.Options(media).First();
                    jobs.Add(new Job { Source = source, Title = Path.GetFileName(source), Media = media, Format = first.Name, Bytes = new FileInfo(source).Length });
                    added++;
                    // Refreshes after the 1st, 5th, 9th… added file, so a large batch shows
                    // progress without redrawing the list after every file.
                    if (added % 4 == 1) RefreshList();
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or OperationCanceledException or JsonException or Win32Exception)
                {
                    skipped++;
                }
            }
        }
        finally
        {
            importing = false;
            Save();
            RefreshList();
            ShowStatus(skipped == 0 ? added == 1 ? T("1 file added", "已添加 1 个文件") : T($"{added} files added", $"已添加 {added} 个文件") : T($"{added} added · {skipped} not media or already in the queue", $"已添加 {added} 个 · {skipped} 个不是媒体文件或已在队列中"));
            CloseWhenReady();
        }
    }

    /// <summary>
    /// Reading the clipboard can throw ExternalException while it is held by another process; the
    /// user then sees a retry hint instead.
    /// </summary>
    async Task PasteDownload()
    {
        if (page != 1) ChangePage(1, true);
        try
        {
            await AddLinks(Clipboard.ContainsText() ? Clipboard.GetText() : "");
        }
        catch (ExternalException)
        {
            ShowStatus(T("The clipboard is busy. Try again.", "剪贴板正忙，请重试"));
        }
    }

    /// <summary>
    /// Splits on whitespace and keeps absolute http or https URIs that carry no user info,
    /// de-duplicated both as text and as URIs. A link already waiting or working is not added
    /// again, but a finished or failed one can be queued anew.
    /// </summary>
    async Task AddLinks(string input)
    {
        var urls = input
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Distinct()
            .Select(text => Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" && uri.UserInfo.Length == 0 ? uri : null)
            .OfType<Uri>()
            .Distinct()
            .ToArray();
        if (urls.Length == 0)
        {
            ShowStatus(T("Copy or paste an http or https media link", "请复制或粘贴 http 或 https 媒体链接"));
            return;
        }
        var added = 0;
        foreach (var url in urls)
        {
            if (!jobs.Any(job => job.Download && job.Source == url.AbsoluteUri && job.State is "waiting" or "working"))
            {
                jobs.Add(new Job { Download = true, Source = url.AbsoluteUri, Title = url.Host + url.AbsolutePath });
                added++;
            }
        }
        // The box is cleared only when the input came from it; clipboard or dropped text leaves
        // what the user typed untouched.
        if (linkField.Box.Text == input) linkField.Box.Clear();
        Save();
        RefreshList();
        ShowStatus(added switch { 1 => T("1 link queued", "已加入 1 个链接"), 0 => T("Already downloading", "已在下载"), _ => T($"{added} links queued", $"已加入 {added} 个链接") });
        // Starts the download queue; if it is already running, the loop picks up the new jobs.
        await RunQueue(true);
    }

    /// <summary>
    /// Runs one loop per kind, and a second call for a kind that is already running returns at
    /// once. Each pass takes the first waiting job of the kind, so jobs added or retried meanwhile
    /// are also processed. When closing is set, the loop stops and the remaining jobs stay waiting.
    /// </summary>
    async Task RunQueue(bool download)
    {
        if (closing || (download ? downloading : converting)) return;
        if (download) downloading = true;
        else converting = true;
        RefreshActions();
        try
        {
            while (!closing)
            {
                var next = jobs.FirstOrDefault(job => job.Download == download && job.State == "waiting");
                if (next == null) break;
                using var token = new CancellationTokenSource();
                running.Add(next, token);
                // Progress<T> captures the UI thread's synchronization context when created here,
                // so reports arrive on the UI thread. Reports that come in after the job has left
                // the working state are dropped.
                var progress = new Progress<double>(fraction =>
                {
                    if (next.State != "working") return;
                    next.Progress = fraction;
                    list.Pulse();
                });
                SetState(next, "working");
                try
                {
                    // Downloads go to the Downloads subfolder. Conversions go beside the source or
                    // into the main folder, according to the setting at the moment this job
                    // starts.
                    var directory = download ? Path.Combine(preferences.Folder, "Downloads") : preferences.SourceFolder ? Path.GetDirectoryName(next.Source)! : preferences.Folder;
                    if (!download && !File.Exists(next.Source)) throw new FileNotFoundException("Source missing", next.Source);
                    if (download)
                    {
                        next.Output = await engine.Download(new Uri(next.Source), directory, ((IProgress<double>)progress).Report, token.Token);
                    }
                    else
                    {
                        // A stored format that is not among the media's options makes First throw
                        // InvalidOperationException, which the handler below records as a
                        // "convert" failure.
                        var preset = MediaEngine.Options(next.Media!).First(format => format.Name == next.Format);
                        next.Output = await engine.Convert(next.Source, next.Media!, preset, directory, next.Limit, preferences.Width, preferences.Quality, ((IProgress<double>)progress).Report, token.Token);
                    }
                    next.Detail = next.Reason = null;
                    SetState(next, "done");
                    ShowStatus(T("Saved to ", "已保存至 ") + directory);
                }
                catch (OperationCanceledException)
                {
                    SetState(next, "cancelled");
                }
                catch (LimitException)
                {
                    next.Reason = "limit";
                    SetState(next, "limit");
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or JsonException or Win32Exception)
                {
                    // A missing file whose name equals the source means the source is gone; any
                    // other missing file counts as missing tools. Then come access errors, and
                    // finally "link" or "convert" according to the kind.
                    next.Reason = ex is FileNotFoundException missing ? missing.FileName == next.Source ? "source" : "tools" : ex is UnauthorizedAccessException ? "access" : download ? "link" : "convert";
                    var detail = ex.Message.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
                    // Keeps the first non-empty line, trimmed, up to 300 characters plus an
                    // ellipsis, and null when the message is empty.
                    next.Detail = detail.Length > 300 ? detail[..300] + "…" : detail.Length > 0 ? detail : null;
                    SetState(next, "error");
                    ShowStatus(Reason(next));
                }
                finally
                {
                    // Runs whatever the outcome, so the job always leaves running, and the state
                    // is saved and redrawn.
                    running.Remove(next);
                    Save();
                    RefreshList();
                }
            }
        }
        finally
        {
            // Clearing the flag before CloseWhenReady lets a pending close finish once the last
            // loop ends.
            if (download) downloading = false;
            else converting = false;
            RefreshActions();
            CloseWhenReady();
        }
    }

    /// <summary>
    /// Progress is reset on every state change, so a newly working job shows "Starting…" or
    /// "Working…" until its first report arrives.
    /// </summary>
    void SetState(Job job, string state)
    {
        job.State = state;
        job.Progress = 0;
        list.Pulse();
        list.Invalidate();
        RefreshActions();
    }

    /// <summary>
    /// closing is cleared before Close so that FormClosing takes its normal branch and saves.
    /// </summary>
    void CloseWhenReady()
    {
        if (closing && running.Count == 0 && !importing)
        {
            closing = false;
            Close();
        }
    }

    string KindName(string kind) => kind switch { "video" => T("Video", "视频"), "audio" => T("Audio", "音频"), "image" => T("Image", "图片"), _ => "—" };

    /// <summary>
    /// Needs exactly one selected job with an existing output file; no selection, several selected
    /// or a missing file all show the moved-or-deleted message.
    /// </summary>
    void RevealSelected()
    {
        if (Selected is not [{ Output: { } path }] || !File.Exists(path))
        {
            ShowStatus(T("The file was moved or deleted", "文件已移动或删除"));
            return;
        }
        // Explorer is started directly with the quoted path. The Process object is disposed at
        // once, which leaves Explorer running.
        using var process = Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false });
    }

    /// <summary>
    /// The folder is created first, so a Downloads folder that has not been used yet can still be
    /// opened.
    /// </summary>
    void OpenFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            OpenWithShell(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ShowStatus(T("Couldn't open the folder", "无法打开文件夹")); }
    }

    /// <summary>
    /// Shell execution opens folders and web addresses with their default handler; a
    /// Win32Exception, such as when no handler exists, becomes a status message.
    /// </summary>
    void OpenWithShell(string target)
    {
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            ShowStatus(T("Couldn't open it", "无法打开"));
        }
    }

    /// <summary>
    /// The message is always stored, but a save error takes its place on screen and turns the text
    /// red until a later Save succeeds.
    /// </summary>
    void ShowStatus(string message)
    {
        lastStatus = message;
        status.Text = saveError ?? message;
        status.ForeColor = saveError != null ? Theme.Bad : Theme.Muted;
        tips.SetToolTip(status, status.Text);
    }

    /// <summary>
    /// A missing file raises FileNotFoundException, an IOException, and gives the fallback, as does
    /// a file containing JSON null.
    /// </summary>
    TData ReadData<TData>(string name, TData fallback)
    {
        try
        {
            return JsonSerializer.Deserialize<TData>(File.ReadAllText(Path.Combine(dataFolder, name))) ?? fallback;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Both files are rewritten on each call. On failure the last status is shown again, so the
    /// error now appears in its place.
    /// </summary>
    void Save()
    {
        try
        {
            Directory.CreateDirectory(dataFolder);
            Write("settings.json", preferences);
            Write("jobs.json", jobs);
            saveError = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            saveError = T("Couldn't save settings and history", "无法保存设置和记录");
            ShowStatus(lastStatus);
        }
    }

    /// <summary>
    /// Writes to a temporary file and then moves it over the target, so a failed write leaves the
    /// previous file whole instead of truncated.
    /// </summary>
    void Write<TData>(string name, TData data)
    {
        var file = Path.Combine(dataFolder, name);
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(data));
        File.Move(file + ".tmp", file, true);
    }

    /// <summary>
    /// Shortcuts are ignored until the form has been shown. Async handlers run without being
    /// awaited, and the Ctrl+Enter case applies only when its when-clause holds; otherwise the key
    /// goes to base handling.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message, Keys keys)
    {
        if (!loaded) return base.ProcessCmdKey(ref message, keys);
        switch (keys)
        {
            case Keys.Control | Keys.O:
                _ = PickFiles();
                return true;
            case Keys.Control | Keys.Shift | Keys.V:
                _ = PasteDownload();
                return true;
            case Keys.Control | Keys.D1:
                ChangePage(0, true);
                return true;
            case Keys.Control | Keys.D2:
                ChangePage(1, true);
                return true;
            case Keys.Control | Keys.D3:
                ChangePage(2, true);
                return true;
            case Keys.Control | Keys.Enter when page == 0 && !converting && convert.Enabled:
                _ = RunQueue(false);
                return true;
        }
        return base.ProcessCmdKey(ref message, keys);
    }

    /// <summary>
    /// The timer and the tooltip are components rather than child controls, so the form's own
    /// disposal of its controls does not reach them.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            dragEnd.Dispose();
            tips.Dispose();
        }
        base.Dispose(disposing);
    }

}
