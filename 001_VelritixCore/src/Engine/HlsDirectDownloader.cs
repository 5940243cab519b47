/*
 * Downloads an HLS stream by reading its playlist, following one variant when the playlist is a
 * master list, and fetching every media segment in parallel as its own file under a per-item
 * temporary folder. Segment files that already exist count as done and are skipped, so a cancelled
 * run resumes where it stopped. Once all segments are present, they are joined in playlist order
 * into one transport stream, and FFmpeg copies that stream into the item's final path. All workers
 * report progress through one local reporter guarded by a lock, and the item carries status,
 * bytes, speed and ETA to the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Velritix.Core.Models;

namespace Velritix.Core.Engine
{
    /// <summary>
    /// Downloads an HLS stream: picks the variant of a master playlist, fetches the media segments
    /// in parallel into hls_tmp/{id}/ (finished ones are kept for a resume), joins them and remuxes
    /// them with FFmpeg into FinalFilePath.
    /// </summary>
    public sealed class HlsDirectDownloader : IDisposable
    {
        /// <summary>
        /// One client serves both playlists and segments. Cookies are off in the handler because
        /// each request carries the item's own Cookie header from CreateRequest.
        /// </summary>
        private readonly HttpClient _http = new(new SocketsHttpHandler { UseCookies = false, ConnectTimeout = TimeSpan.FromSeconds(20) })
        { Timeout = TimeSpan.FromMinutes(5) };

        public async Task DownloadAsync(DownloadItem item, AppSettings settings, SpeedLimiter speedLimiter, Action<DownloadItem> progress, CancellationToken ct)
        {
            item.Status = DownloadStatus.Probing;
            item.StatusDetail = "HLS oynatma listesi okunuyor...";
            progress(item);

            // FFmpeg is checked before any network work, so a missing tool fails the download
            // without fetching anything.
            string ffmpeg = AppPaths.DetectFfmpeg(settings.FfmpegPath);
            if (string.IsNullOrEmpty(ffmpeg))
                throw new InvalidOperationException("FFmpeg bulunamadı; HLS akışı birleştirilemiyor. Ayarlar'dan FFmpeg yolunu girin.");

            // Relative URIs resolve against the address each playlist came from after redirects.
            var (playlist, playlistUri) = await GetStringAsync(item, new Uri(item.Url), ct).ConfigureAwait(false);
            // A master playlist lists its variants with EXT-X-STREAM-INF. The chosen variant's
            // playlist replaces it, and that playlist's final address becomes the base for segment
            // URIs.
            if (playlist.Contains("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase))
            {
                (playlist, playlistUri) = await GetStringAsync(item, PickVariant(playlist, playlistUri, item.MediaQuality), ct).ConfigureAwait(false);
            }
            // Every non-empty line that does not start with '#' is taken as a segment URI and
            // resolved against the playlist's address. Trim also strips the '\r' of CRLF
            // playlists.
            var segmentUris = playlist.Split('\n').Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith('#'))
                .Select(l => new Uri(playlistUri, l)).ToList();
            if (segmentUris.Count == 0) throw new InvalidOperationException("Oynatma listesinde medya parçası bulunamadı.");

            // The folder is keyed by item id, so a restart of the same item finds the segments the
            // last run left.
            string tmpDir = Path.Combine(AppPaths.DataDirectory, "hls_tmp", item.Id);
            Directory.CreateDirectory(tmpDir);
            // Zero-padded names tie each file to its playlist index; seg_00007.ts is index 7.
            string SegmentPath(int i) => Path.Combine(tmpDir, $"seg_{i:D5}.ts");

            // A file under this name is always complete, because workers write to .part and rename
            // only at the end. The sizes of these files seed DownloadedBytes.
            var finished = Enumerable.Range(0, segmentUris.Count).Where(i => File.Exists(SegmentPath(i))).ToHashSet();
            int done = finished.Count;
            item.DownloadedBytes = finished.Sum(i => new FileInfo(SegmentPath(i)).Length);
            // A zero total makes Detail show the downloaded size on its own, since the stream's
            // byte size is not known in advance.
            item.TotalBytes = 0;
            item.Status = DownloadStatus.Downloading;
            var clock = Stopwatch.StartNew();
            // startBytes leaves out bytes from an earlier run, so the speed measures only this
            // session.
            long startBytes = item.DownloadedBytes;
            var progressLock = new object();

            void Report()
            {
                lock (progressLock)
                {
                    // The 1 ms floor avoids a division by zero on the very first report.
                    double sec = Math.Max(0.001, clock.Elapsed.TotalSeconds);
                    item.SpeedBytesPerSec = (item.DownloadedBytes - startBytes) / sec;
                    item.ProgressPercent = done * 100.0 / segmentUris.Count;
                    // The ETA scales the average bytes per finished segment to the segments still
                    // left. With 10 done, 20 MB downloaded and 40 left at 4 MB/s, that is 2 MB ×
                    // 40 / 4 = 20 s. A value of -1 means unknown.
                    item.EtaSeconds = done > 0 && item.SpeedBytesPerSec > 0
                        ? item.DownloadedBytes / (double)done * (segmentUris.Count - done) / item.SpeedBytesPerSec : -1;
                    item.StatusDetail = HttpSegmentedDownloader.ProgressMeter.Detail($"HLS indiriliyor ({done}/{segmentUris.Count} parça)", item);
                }
                progress(item);
            }
            Report();

            // SegmentCount sets how many segments download at once, with at least one. The token
            // stops scheduling new segments and cancels the running ones.
            var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, item.SegmentCount), CancellationToken = ct };
            await Parallel.ForEachAsync(Enumerable.Range(0, segmentUris.Count).Where(i => !finished.Contains(i)), options, async (i, token) =>
            {
                // A segment counts as finished only once its whole body is renamed into place.
                string partPath = SegmentPath(i) + ".part";
                using (var req = HttpSegmentedDownloader.CreateRequest(segmentUris[i].ToString(), item.Cookies, item.Referer, item.UserAgent))
                using (var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    // A failed status throws, which ends the whole parallel loop. Finished segment
                    // files stay on disk for the next attempt.
                    if (!resp.IsSuccessStatusCode)
                        throw new InvalidOperationException($"HLS parçası {i + 1} alınamadı: HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
                    await using var input = await resp.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                    // FileMode.Create truncates a .part file left by an interrupted attempt, so
                    // each segment restarts from its first byte.
                    await using var output = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, HttpSegmentedDownloader.ChunkSize, useAsync: true);
                    var buffer = new byte[HttpSegmentedDownloader.ChunkSize];
                    int read;
                    while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                        // The lock keeps this counter consistent with Report, which reads it under
                        // the same lock.
                        lock (progressLock) item.DownloadedBytes += read;
                        await speedLimiter.WaitAsync(read, token).ConfigureAwait(false);
                    }
                }
                // This rename is what marks the segment as done for resume detection.
                File.Move(partPath, SegmentPath(i), overwrite: true);
                // Workers share done, so it is incremented atomically.
                Interlocked.Increment(ref done);
                Report();
            }).ConfigureAwait(false);

            item.SpeedBytesPerSec = 0;
            item.StatusDetail = "FFmpeg ile birleştiriliyor...";
            progress(item);
            // Every segment exists once the loop has finished, and they are copied in index order
            // into one stream for FFmpeg.
            string joined = Path.Combine(tmpDir, "joined.ts");
            await using (var output = new FileStream(joined, FileMode.Create, FileAccess.Write))
            {
                for (int i = 0; i < segmentUris.Count; i++)
                {
                    await using var input = File.OpenRead(SegmentPath(i));
                    await input.CopyToAsync(output, ct).ConfigureAwait(false);
                }
            }

            // EnsureFinalPath picks a free name and leaves an empty part file that holds it.
            // FFmpeg writes the final file directly, so that placeholder is deleted afterwards.
            HttpSegmentedDownloader.EnsureFinalPath(item);
            await RemuxAsync(ffmpeg, joined, item.FinalFilePath, ct).ConfigureAwait(false);
            File.Delete(item.PartFilePath);

            // The total is the number of bytes fetched over the network, not the size of the
            // remuxed file.
            item.TotalBytes = item.DownloadedBytes;
            item.ProgressPercent = 100;
            // Removing the temporary folder is best effort; a failure here does not fail a
            // download that has already produced its file.
            try { Directory.Delete(tmpDir, true); } catch { }
        }

        /// <summary>
        /// "best" and unknown values take the highest bandwidth; "2160"/"1080"/"720"/"480" take the
        /// tallest variant not above that height, else the smallest one.
        /// </summary>
        private static Uri PickVariant(string master, Uri masterUri, string quality)
        {
            var variants = new List<(long Bandwidth, int Height, Uri Uri)>();
            var lines = master.Split('\n').Select(l => l.Trim()).ToList();
            for (int i = 0; i < lines.Count; i++)
            {
                if (!lines[i].StartsWith("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase)) continue;
                // The variant's URI is the first non-empty, non-comment line after its tag.
                string? uriLine = lines.Skip(i + 1).FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#'));
                if (uriLine == null) continue;
                // The [:,] before BANDWIDTH keeps AVERAGE-BANDWIDTH from matching, because a
                // hyphen comes before the word there. A missing attribute becomes 0.
                var bw = Regex.Match(lines[i], @"[:,]BANDWIDTH=(\d+)", RegexOptions.IgnoreCase);
                // Only the height of WIDTHxHEIGHT is captured, so 1920x1080 gives 1080.
                var res = Regex.Match(lines[i], @"RESOLUTION=\d+x(\d+)", RegexOptions.IgnoreCase);
                variants.Add((bw.Success ? long.Parse(bw.Groups[1].Value, CultureInfo.InvariantCulture) : 0,
                    res.Success ? int.Parse(res.Groups[1].Value, CultureInfo.InvariantCulture) : 0,
                    new Uri(masterUri, uriLine)));
            }
            if (variants.Count == 0) throw new InvalidOperationException("Ana oynatma listesinde akış bulunamadı.");

            var best = variants.OrderByDescending(v => v.Bandwidth).First();
            // Any other quality value, such as "best", "mp3" or an empty string, takes the highest
            // bandwidth.
            if (quality is not ("2160" or "1080" or "720" or "480")) return best.Uri;
            int cap = int.Parse(quality, CultureInfo.InvariantCulture);
            // With variants at 1080, 720 and 480 and quality "720", the candidates are 720 and
            // 480, and 720 wins. Equal heights go to the higher bandwidth. Variants with height 0
            // are never candidates.
            var fitting = variants.Where(v => v.Height > 0 && v.Height <= cap).OrderByDescending(v => v.Height).ThenByDescending(v => v.Bandwidth).FirstOrDefault();
            // When nothing fits, FirstOrDefault yields a default tuple whose Uri is null, so the
            // lowest height is taken. Quality "480" with only 720 and 1080 picks 720. A height-0
            // variant sorts first here.
            return fitting.Uri ?? variants.OrderBy(v => v.Height).ThenBy(v => v.Bandwidth).First().Uri;
        }

        /// <summary>
        /// Returns the body together with the address the response came from, which differs from
        /// uri after a redirect. Relative playlist entries must resolve against that address.
        /// </summary>
        private async Task<(string Text, Uri FinalUri)> GetStringAsync(DownloadItem item, Uri uri, CancellationToken ct)
        {
            using var req = HttpSegmentedDownloader.CreateRequest(uri.ToString(), item.Cookies, item.Referer, item.UserAgent);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"Oynatma listesi alınamadı: HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
            return (await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false), resp.RequestMessage?.RequestUri ?? uri);
        }

        private static async Task RemuxAsync(string ffmpeg, string input, string output, CancellationToken ct)
        {
            // "-c copy" changes only the container and does not re-encode. "-y" overwrites the
            // output, and "-loglevel error" limits stderr to error lines, which RunAsync can
            // return.
            var (exitCode, lastError) = await MediaYtDlpDownloader.RunAsync(ffmpeg,
                new[] { "-y", "-hide_banner", "-loglevel", "error", "-i", input, "-c", "copy", output }, _ => { }, ct).ConfigureAwait(false);
            if (exitCode != 0)
                throw new InvalidOperationException("FFmpeg birleştirme hatası: " + (lastError ?? $"çıkış kodu {exitCode}"));
        }

        public void Dispose() => _http.Dispose();
    }
}
