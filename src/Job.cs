/*
 * The mutable records MainForm keeps and saves as JSON: one Job for each file or link in the
 * list, and the Preferences the settings popover and the footer change.
 */
namespace Recast;

/// <summary>A file to convert or a link to download, with its state: "waiting", "working", "done", "cancelled",
/// "error" or "limit".</summary>
sealed class Job
{
    public string State { get; set; } = "waiting";
    public bool Download { get; set; }
    /// <summary>The file's path, or the link for a download.</summary>
    public string Source { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Output { get; set; }
    public Media? Media { get; set; }
    /// <summary>The name of the chosen preset.</summary>
    public string Format { get; set; } = "";
    public long Bytes { get; set; }
    public long? Limit { get; set; }
    public double Progress { get; set; }
    /// <summary>The failure code that MainForm.Reason turns into a message.</summary>
    public string? Reason { get; set; }
    /// <summary>The first line of the error, shown as the row's tooltip.</summary>
    public string? Detail { get; set; }
}

sealed class Preferences
{
    /// <summary>"system", "zh-Hans" or "en".</summary>
    public string Language { get; set; } = "system";
    /// <summary>True saves conversions next to their sources rather than in Folder.</summary>
    public bool SourceFolder { get; set; }
    public string Folder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Recast");
    /// <summary>0 High, 1 Standard, 2 Smaller file.</summary>
    public int Quality { get; set; } = 1;
    /// <summary>The widest output in pixels, 0 for the original size.</summary>
    public int Width { get; set; }
}
