/*
 * Drives the external yt-dlp tool for pages that need site-specific extraction. A probe asks it
 * for the page's JSON description and reads the title and duration, returning errors as data. A
 * download builds the command line from the item's quality and headers and from the settings, then
 * reads stdout line by line. Tagged progress lines update the item's counters, and tagged path
 * lines record the file written. Both paths share one process runner, which streams stdout to a
 * callback, keeps stderr's last error line and ends the process tree on cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Velritix.Core.Models;

namespace Velritix.Core.Engine
{
    /// <summary>
    /// Runs yt-dlp for media pages: a probe reads title and duration, a download writes the file
    /// into the item's folder and turns yt-dlp's progress lines into the item's progress.
    /// </summary>
    public sealed class MediaYtDlpDownloader
    {
        /// <summary>
        /// These prefixes mark this program's own template lines among yt-dlp's other output.
        /// </summary>
        private const string ProgressTag = "VTXP";
        private const string FileTag = "VTXF";

        public async Task<MediaProbeInfo> ProbeAsync(string url, AppSettings settings, CancellationToken ct)
        {
            string ytdlp = AppPaths.DetectYtDlp(settings.YtDlpPath);
            if (string.IsNullOrEmpty(ytdlp))
                return new MediaProbeInfo { Error = "yt-dlp bulunamadı. Ayarlar'dan yt-dlp yolunu girin." };

            var lines = new List<string>();
            // The cache folder and JavaScript runtime options match those the download passes.
            var (exitCode, lastError) = await RunAsync(ytdlp,
                new[] { "--dump-single-json", "--no-playlist", "--no-warnings", "--cache-dir", AppPaths.MediaCacheDirectory }.Concat(JsRuntimeArgs(settings)).Append(url),
                lines.Add, ct).ConfigureAwait(false);
            if (exitCode != 0)
                return new MediaProbeInfo { Error = lastError ?? $"yt-dlp çıkış kodu {exitCode}" };

            try
            {
                // The JSON may span several lines, so they are rejoined before parsing.
                using var doc = JsonDocument.Parse(string.Join('\n', lines));
                var root = doc.RootElement;
                return new MediaProbeInfo
                {
                    Ok = true,
                    Title = root.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : url,
                    DurationSeconds = root.TryGetProperty("duration", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetDouble() : 0
                };
            }
            catch (JsonException ex)
            {
                return new MediaProbeInfo { Error = "yt-dlp yanıtı okunamadı: " + ex.Message };
            }
        }

        public async Task DownloadAsync(DownloadItem item, AppSettings settings, Action<DownloadItem> progress, CancellationToken ct)
        {
            string ytdlp = AppPaths.DetectYtDlp(settings.YtDlpPath);
            if (string.IsNullOrEmpty(ytdlp))
                throw new InvalidOperationException("yt-dlp bulunamadı. Ayarlar'dan yt-dlp yolunu girin.");

            item.Status = DownloadStatus.Downloading;
            item.StatusDetail = "yt-dlp ile indiriliyor...";
            progress(item);
            // yt-dlp writes into this folder through -P, so the folder must exist first.
            Directory.CreateDirectory(item.SaveDirectory);

            var args = new List<string>
            {
                "--no-playlist", "--newline", "--no-colors", "--encoding", "utf-8", "--progress",
                "--progress-template", $"download:{ProgressTag} %(progress.downloaded_bytes)s %(progress.total_bytes)s %(progress.total_bytes_estimate)s %(progress.speed)s %(progress.eta)s",
                "--print", $"after_move:{FileTag} %(filepath)s",
                "--cache-dir", AppPaths.MediaCacheDirectory,
                "-P", item.SaveDirectory, "-o", OutputTemplate(item)
            };
            string q = item.MediaQuality;
            // Audio formats extract the audio track, the four heights sort formats by resolution,
            // and mkv remuxes the video. Any other value leaves yt-dlp's default choice.
            if (q is "mp3" or "m4a" or "wav") args.AddRange(new[] { "-x", "--audio-format", q });
            else if (q is "2160" or "1080" or "720" or "480") args.AddRange(new[] { "-S", "res:" + q });
            else if (q == "mkv") args.AddRange(new[] { "--remux-video", "mkv" });
            // The limit is applied inside the tool, so a setting of 500 passes on as "500K"; this
            // engine takes no SpeedLimiter.
            if (settings.GlobalSpeedLimitKBps > 0) args.AddRange(new[] { "--limit-rate", settings.GlobalSpeedLimitKBps + "K" });
            args.AddRange(JsRuntimeArgs(settings));

            string ffmpeg = AppPaths.DetectFfmpeg(settings.FfmpegPath);
            if (!string.IsNullOrEmpty(ffmpeg)) args.AddRange(new[] { "--ffmpeg-location", ffmpeg });
            // Each header goes as its own --add-headers pair in "Name:value" form.
            if (!string.IsNullOrWhiteSpace(item.Cookies)) args.AddRange(new[] { "--add-headers", "Cookie:" + item.Cookies });
            if (!string.IsNullOrWhiteSpace(item.Referer)) args.AddRange(new[] { "--add-headers", "Referer:" + item.Referer });
            if (!string.IsNullOrWhiteSpace(item.UserAgent)) args.AddRange(new[] { "--add-headers", "User-Agent:" + item.UserAgent });
            args.Add(item.Url);

            string? writtenFile = null;
            var (exitCode, lastError) = await RunAsync(ytdlp, args, line =>
            {
                if (line.StartsWith(FileTag + " ", StringComparison.Ordinal))
                {
                    // The captured path is read only after RunAsync has awaited the stdout reader,
                    // so the last printed path is the one used.
                    writtenFile = line[(FileTag.Length + 1)..].Trim();
                    return;
                }
                if (!line.StartsWith(ProgressTag + " ", StringComparison.Ordinal)) return;
                var f = line.Split(' ');
                // Six fields means the tag plus the five template values; shorter lines are
                // ignored.
                if (f.Length < 6) return;
                long downloaded = ParseLong(f[1]);
                // yt-dlp usually fills either the exact total or an estimate, and NA parses as 0,
                // so the larger of the two is the best known total.
                long total = Math.Max(ParseLong(f[2]), ParseLong(f[3]));
                item.DownloadedBytes = downloaded;
                if (total > 0) item.TotalBytes = total;
                // Without a total, the percent keeps its last value instead of falling to 0.
                item.ProgressPercent = total > 0 ? Math.Min(100.0, downloaded * 100.0 / total) : item.ProgressPercent;
                item.SpeedBytesPerSec = Math.Max(0, ParseDouble(f[4]));
                item.EtaSeconds = f[5] == "NA" ? -1 : ParseDouble(f[5]);
                item.StatusDetail = HttpSegmentedDownloader.ProgressMeter.Detail("yt-dlp ile indiriliyor", item);
                progress(item);
            }, ct).ConfigureAwait(false);

            if (exitCode != 0)
                throw new InvalidOperationException(lastError ?? $"yt-dlp çıkış kodu {exitCode}");
            // A zero exit code without a printed, existing path still counts as a failure.
            if (string.IsNullOrEmpty(writtenFile) || !File.Exists(writtenFile))
                throw new InvalidOperationException("yt-dlp dosya yazmadı.");

            item.FinalFilePath = writtenFile;
            item.FileName = Path.GetFileName(writtenFile);
            // The counters take the size of the written file, which can differ from the downloaded
            // bytes after post-processing.
            item.TotalBytes = item.DownloadedBytes = new FileInfo(writtenFile).Length;
        }

        /// <summary>
        /// The title names the file unless the caller gave a name other than AddDownload's default
        /// one; a media extension on that name gives way to the one yt-dlp writes.
        /// </summary>
        private static string OutputTemplate(DownloadItem item)
        {
            // A name equal to the default derived from the URL means the caller gave no name, so
            // the media title names the file.
            if (item.FileName == UrlInspector.ExtractFileNameFromUrl(item.Url, "medya")) return "%(title)s.%(ext)s";
            bool media = DownloadItem.DetectCategory(item.FileName, DownloadEngineType.DirectHttp, item.MediaQuality) is DownloadCategory.Videolar or DownloadCategory.Muzik;
            // Percent signs are doubled because yt-dlp reads them as template fields, so "clip
            // 50%.mp4" in a media category becomes "clip 50%%.%(ext)s". A name outside the media
            // categories keeps its own extension before yt-dlp's.
            return (media ? Path.GetFileNameWithoutExtension(item.FileName) : item.FileName).Replace("%", "%%") + ".%(ext)s";
        }

        /// <summary>The Node.js that yt-dlp runs site scripts with, when one is found.</summary>
        private static string[] JsRuntimeArgs(AppSettings settings)
        {
            string node = AppPaths.DetectNode(settings.NodePath);
            return string.IsNullOrEmpty(node) ? Array.Empty<string>() : new[] { "--js-runtimes", "node:" + node };
        }

        /// <summary>
        /// Parsing through double also accepts values such as "1234.0", and negatives are clamped
        /// to 0.
        /// </summary>
        private static long ParseLong(string s) => (long)Math.Max(0, ParseDouble(s));

        private static double ParseDouble(string s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

        /// <summary>
        /// Runs the tool, hands every stdout line to onLine and returns the exit code with the last
        /// "ERROR:" line of stderr (else its last line). Cancelling ends the process tree.
        /// </summary>
        internal static async Task<(int ExitCode, string? LastError)> RunAsync(string exe, IEnumerable<string> args, Action<string> onLine, CancellationToken ct)
        {
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // ArgumentList passes each argument as is, so paths and header values with spaces need
            // no quoting.
            foreach (var a in args) psi.ArgumentList.Add(a);
            // This makes the Python tool write UTF-8, which matches the decoders set above.
            psi.Environment["PYTHONIOENCODING"] = "utf-8";

            using var proc = Process.Start(psi) ?? throw new InvalidOperationException(Path.GetFileName(exe) + " başlatılamadı.");
            string? lastError = null, lastLine = null;
            // Both pipes are drained on separate tasks so that neither fills up and stalls the
            // process. The readers ignore cancellation and keep reading until the process closes
            // its pipes.
            var readErr = Task.Run(async () =>
            {
                string? l;
                while ((l = await proc.StandardError.ReadLineAsync(CancellationToken.None).ConfigureAwait(false)) != null)
                {
                    if (l.Trim().Length == 0) continue;
                    lastLine = l.Trim();
                    // An ERROR line is kept even when later lines follow it; the last non-empty
                    // line serves only as a fallback.
                    if (lastLine.StartsWith("ERROR:", StringComparison.Ordinal)) lastError = lastLine;
                }
            }, CancellationToken.None);
            var readOut = Task.Run(async () =>
            {
                string? l;
                while ((l = await proc.StandardOutput.ReadLineAsync(CancellationToken.None).ConfigureAwait(false)) != null)
                    onLine(l);
            }, CancellationToken.None);

            try
            {
                // Only the wait can be cancelled. A cancel kills the whole process tree, so
                // helpers the tool started end too, and then rethrows.
                await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Kill can throw when the process has already exited; that is ignored so the
                // cancellation still propagates.
                try { proc.Kill(entireProcessTree: true); } catch { }
                throw;
            }
            // Waiting for both readers ensures every output line has been handled and lastError is
            // final before the result is returned.
            await Task.WhenAll(readErr, readOut).ConfigureAwait(false);
            return (proc.ExitCode, lastError ?? lastLine);
        }
    }
}
