/*
 * Drives the media tools that ship beside the program: ffprobe reads what a file holds, ffmpeg
 * converts it to one of the presets in the embedded catalogue, stepping down until it fits a size
 * limit, and yt-dlp downloads links. All three run through one helper that streams their output,
 * kills them on cancellation and returns their exit code and error lines.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Recast;

/// <summary>
/// Probes, converts and downloads media. The catalogue is read once from the embedded
/// Catalogue.json, so Options hands out the same Preset instances on every call.
/// </summary>
sealed class MediaEngine
{
    static readonly Catalogue catalogue = JsonSerializer.Deserialize<Catalogue>(typeof(MediaEngine).Assembly.GetManifestResourceStream("Recast.Catalogue.json")!)!;
    static readonly HashSet<string> demuxers = [.. catalogue.Demuxers.Split(',')];

    /// <summary>
    /// The presets for the media's kind with the default first. A video with sound also offers the
    /// audio formats, which follow the video ones because the catalogue lists video first.
    /// </summary>
    public static IEnumerable<Preset> Options(Media media) => catalogue.Formats.Where(format => format.Kind == media.Kind || (media.Kind == "video" && media.Audio && format.Kind == "audio"));

    /// <summary>
    /// Throws InvalidDataException when ffprobe fails, the format is not among the catalogue's
    /// demuxers, or no stream besides an attached picture is found. Single-frame or durationless
    /// pictures without sound count as images, so a still GIF is an image and an animated one a
    /// video.
    /// </summary>
    public async Task<Media> Probe(string path, CancellationToken token)
    {
        var json = new StringBuilder();
        var (code, errors) = await Run("ffprobe", ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", path], line => json.AppendLine(line), token);
        if (code != 0) throw new InvalidDataException(errors.LastOrDefault() ?? "ffprobe failed");
        using var document = JsonDocument.Parse(json.ToString());
        var root = document.RootElement;
        root.TryGetProperty("format", out var format);
        var names = Text(format, "format_name").Split(',');
        JsonElement[] streams = root.TryGetProperty("streams", out var list) ? [.. list.EnumerateArray()] : [];
        var video = streams.FirstOrDefault(stream => Text(stream, "codec_type") == "video" && !(stream.TryGetProperty("disposition", out var disposition) && disposition.TryGetProperty("attached_pic", out var picture) && picture.GetInt32() == 1));
        var audio = streams.Any(stream => Text(stream, "codec_type") == "audio");
        var hasVideo = video.ValueKind == JsonValueKind.Object;
        if (!names.Any(demuxers.Contains) || (!hasVideo && !audio)) throw new InvalidDataException("Not a media file");
        double.TryParse(Text(format, "duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds);
        var width = hasVideo && video.TryGetProperty("width", out var pixels) ? pixels.GetInt32() : 0;
        var kind = !hasVideo ? "audio" : !audio && (names.Any(name => name == "image2" || name.EndsWith("_pipe")) || Text(video, "nb_frames") == "1" || seconds <= 0) ? "image" : "video";
        return new Media(kind, audio, kind == "image" ? 0 : seconds, width);
    }

    /// <summary>
    /// Downloads one link into the folder and returns the file's full path. Progress comes from
    /// yt-dlp's "[download]  42.0% of …" lines, and the path from the line printed after the move.
    /// A failure throws IOException with yt-dlp's last ERROR line.
    /// </summary>
    public async Task<string> Download(Uri uri, string folder, Action<double> progress, CancellationToken token)
    {
        Directory.CreateDirectory(folder);
        string? path = null;
        var (code, errors) = await Run("yt-dlp", ["--newline", "--no-playlist", "--restrict-filenames", "--encoding", "utf-8", "--progress", "--print", "after_move:filepath", "-o", Path.Combine(folder, "%(title)s.%(ext)s"), "--", uri.AbsoluteUri], line =>
        {
            var match = Regex.Match(line, @"^\[download\]\s+([\d.]+)%");
            if (match.Success) progress(Math.Clamp(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) / 100, 0, 1));
            else if (line.Trim().Length > 0 && !line.StartsWith("[")) path = line.Trim();
        }, token);
        if (code != 0 || path == null) throw new IOException(errors.LastOrDefault(error => error.StartsWith("ERROR:")) ?? errors.LastOrDefault() ?? "yt-dlp failed");
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Writes "name.ext" into the folder, or "name (2).ext" and so on when that exists, and
    /// returns its path. Without a limit one pass runs. With one, a Bitrate preset starts from the
    /// bitrate the limit allows and then lowers it by the measured overshoot, halving the width
    /// from the third try; other presets lower the quality level, then halve the width. A try whose
    /// arguments equal the last one is skipped, and after six tries the file is deleted and
    /// LimitException thrown.
    /// </summary>
    public async Task<string> Convert(string source, Media media, Preset preset, string folder, long? limit, int width, int quality, Action<double> progress, CancellationToken token)
    {
        Directory.CreateDirectory(folder);
        var name = Path.GetFileNameWithoutExtension(source);
        var output = Path.Combine(folder, $"{name}.{preset.Extension}");
        for (var copy = 2; File.Exists(output); copy++) output = Path.Combine(folder, $"{name} ({copy}).{preset.Extension}");
        var size = width > 0 && media.Width > width ? width : media.Width;
        quality = Math.Clamp(quality, 0, 2);
        // Bits per second for the whole file, leaving 8% for the container.
        var rate = limit != null && preset.Bitrate && media.Seconds > 0 ? limit.Value * 8 / media.Seconds * 0.92 : 0;
        List<string>? last = null;
        long bytes = 0;
        for (var attempt = 0; attempt < (limit == null ? 1 : 6); attempt++)
        {
            var arguments = Arguments(source, media, preset, output, size, quality, rate);
            if (last == null || !arguments.SequenceEqual(last))
            {
                last = arguments;
                await Encode(arguments, output, media.Seconds, progress, token);
                bytes = new FileInfo(output).Length;
                if (limit == null || bytes <= limit) return output;
            }
            if (rate > 0)
            {
                rate *= Math.Min(0.85, 0.95 * limit!.Value / bytes);
                if (attempt >= 1) size = Math.Max(2, size / 4 * 2);
            }
            else if (quality < 2) quality++;
            else size = Math.Max(2, size / 4 * 2);
        }
        File.Delete(output);
        throw new LimitException();
    }

    /// <summary>
    /// The ffmpeg command line for one try. A rate above zero sets bitrates instead of the quality
    /// level, giving the sound up to a sixth of it in a video; a size below the source width scales
    /// down keeping the aspect ratio and an even height.
    /// </summary>
    static List<string> Arguments(string source, Media media, Preset preset, string output, int size, int quality, double rate)
    {
        var arguments = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-i", source, "-sn", "-dn" };
        if (preset.Kind == "audio") arguments.Add("-vn");
        if (preset.Audio.Length == 0) arguments.Add("-an");
        if (preset.Encoder.Length > 0) arguments.AddRange(["-c:v", preset.Encoder]);
        if (preset.Audio.Length > 0) arguments.AddRange(["-c:a", preset.Audio]);
        var sound = new[] { 256_000, 192_000, 128_000 }[quality];
        if (rate > 0)
        {
            sound = (int)Math.Clamp(preset.Kind == "audio" ? rate : rate / 6, 32_000, sound);
            if (preset.Kind != "audio") arguments.AddRange(["-b:v", Kilobits(Math.Max(32_000, rate - (media.Audio ? sound : 0)))]);
        }
        else
        {
            arguments.AddRange(preset.Encoder switch
            {
                "libx264" => ["-crf", new[] { "18", "23", "28" }[quality]],
                "libvpx-vp9" => ["-crf", new[] { "28", "33", "40" }[quality], "-b:v", "0"],
                "mpeg4" => ["-q:v", new[] { "2", "4", "8" }[quality]],
                "mjpeg" => ["-q:v", new[] { "2", "5", "10" }[quality]],
                "libwebp" => ["-quality", new[] { "90", "75", "50" }[quality]],
                _ => (string[])[],
            });
        }
        if (preset.Audio is "aac" or "libmp3lame" or "libopus" or "libvorbis") arguments.AddRange(["-b:a", Kilobits(sound)]);
        if (preset.Kind != "audio" && size > 0 && size < media.Width) arguments.AddRange(["-vf", $"scale={size}:-2"]);
        arguments.AddRange(preset.Options);
        arguments.AddRange(["-progress", "pipe:1", "-nostats", "-f", preset.Muxer, output]);
        return arguments;
    }

    static string Kilobits(double bits) => ((int)(bits / 1000)).ToString(CultureInfo.InvariantCulture) + "k";

    /// <summary>
    /// Runs ffmpeg once, reporting out_time against the duration. A failure or cancellation
    /// deletes the partial output; a failure throws InvalidDataException with ffmpeg's last error.
    /// </summary>
    static async Task Encode(List<string> arguments, string output, double seconds, Action<double> progress, CancellationToken token)
    {
        try
        {
            var (code, errors) = await Run("ffmpeg", arguments, line =>
            {
                if (seconds > 0 && line.StartsWith("out_time_us=") && long.TryParse(line.Substring(12), out var micro)) progress(Math.Clamp(micro / 1e6 / seconds, 0, 1));
            }, token);
            if (code != 0) throw new InvalidDataException(errors.LastOrDefault() ?? "ffmpeg failed");
        }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidDataException)
        {
            File.Delete(output);
            throw;
        }
    }

    /// <summary>
    /// Starts the named tool from the program folder, passes each stdout line to the callback and
    /// returns the exit code with the non-empty stderr lines. A missing tool throws
    /// FileNotFoundException naming its full path; cancelling kills the process and throws
    /// OperationCanceledException once it has exited.
    /// </summary>
    static async Task<(int Code, List<string> Errors)> Run(string tool, IEnumerable<string> arguments, Action<string> line, CancellationToken token)
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, tool + ".exe");
        if (!File.Exists(path)) throw new FileNotFoundException(tool + " is missing", path);
        token.ThrowIfCancellationRequested();
        var errors = new List<string>();
        using var process = new Process { StartInfo = new ProcessStartInfo(path, string.Join(" ", arguments.Select(Quote))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 } };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) line(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lock (errors) errors.Add(e.Data!.Trim()); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using (token.Register(() => { try { process.Kill(); } catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { } }))
        {
            // WaitForExit without a timeout also waits for both streams to be read to the end.
            await Task.Run(process.WaitForExit);
        }
        token.ThrowIfCancellationRequested();
        return (process.ExitCode, errors);
    }

    /// <summary>
    /// Quotes one argument the way Windows command lines are parsed: backslashes are doubled only
    /// before a quote or the closing quote, and quotes inside are escaped.
    /// </summary>
    static string Quote(string argument)
    {
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0) return argument;
        var quoted = new StringBuilder("\"");
        var slashes = 0;
        foreach (var character in argument)
        {
            if (character == '\\')
            {
                slashes++;
                continue;
            }
            quoted.Append('\\', character == '"' ? slashes * 2 + 1 : slashes).Append(character);
            slashes = 0;
        }
        return quoted.Append('\\', slashes * 2).Append('"').ToString();
    }

    static string Text(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
}

/// <summary>
/// Thrown by Convert when the output is still larger than the limit at the lowest step.
/// </summary>
sealed class LimitException() : Exception("The output is still larger than the limit at the lowest quality.");
