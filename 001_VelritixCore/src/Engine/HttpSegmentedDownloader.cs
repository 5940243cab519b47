/*
 * Downloads one file over HTTP after a probe request for the first byte, which shows whether the
 * server honours ranges and how large the file is. With ranges and a known size, the file is split
 * into byte ranges that download at once into one preallocated part file. Each range tracks its
 * own offset, so a paused download resumes from those offsets if size, ETag and Last-Modified
 * still match. Otherwise the whole body is streamed from the start. Bytes flow through a shared
 * meter that throttles reports, and the part file takes the final name only when every byte is in.
 * The HLS engine reuses the request builder and path choice, and both other engines format
 * progress with Detail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Velritix.Core.Models;

namespace Velritix.Core.Engine
{
    /// <summary>
    /// Downloads one file over HTTP: in parallel byte ranges into the .kdmpart file when the server
    /// serves ranges and tells the size, else as one stream. A cancelled download keeps its part
    /// file and segment state, and the next start resumes from them.
    /// </summary>
    public sealed class HttpSegmentedDownloader : IDisposable
    {
        /// <summary>
        /// 64 KiB is both the read buffer and the FileStream buffer for every engine that writes
        /// chunks.
        /// </summary>
        internal const int ChunkSize = 64 * 1024;

        /// <summary>
        /// The timeout is infinite because large bodies can outlast any fixed limit; the probe sets
        /// its own 30-second limit. With decompression off, ranges and lengths count the bytes
        /// exactly as the server sends them.
        /// </summary>
        private readonly HttpClient _http = new(new SocketsHttpHandler
        {
            // The item's own Cookie header is sent as it is.
            UseCookies = false,
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(20)
        })
        { Timeout = Timeout.InfiniteTimeSpan };

        public async Task<HttpProbeResult> ProbeAsync(string url, string cookies, string referer, string userAgent, CancellationToken ct)
        {
            var result = new HttpProbeResult();
            try
            {
                using var req = CreateRequest(url, cookies, referer, userAgent);
                // Asking for bytes 0-0 makes a range-capable server answer 206 with the full size
                // in Content-Range. Only headers are awaited, so the body is not read.
                req.Headers.Range = new RangeHeaderValue(0, 0);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    result.Error = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}";
                    return result;
                }

                var range = resp.Content.Headers.ContentRange;
                // A 200 reply to a range request means the server ignores ranges. A 206 without a
                // total length cannot be split either.
                result.SupportsRange = resp.StatusCode == HttpStatusCode.PartialContent && range?.Length != null;
                // For "Content-Range: bytes 0-0/1048576" the length is 1048576. Otherwise the
                // value comes from Content-Length, which on a 200 is the whole file, or -1 when
                // that header is absent.
                result.ContentLength = result.SupportsRange ? range!.Length!.Value : resp.Content.Headers.ContentLength ?? -1;
                result.ETag = resp.Headers.ETag?.ToString() ?? string.Empty;
                // "R" gives the RFC 1123 form, so the date compares as a plain string on resume.
                result.LastModified = resp.Content.Headers.LastModified?.ToString("R") ?? string.Empty;

                var disposition = resp.Content.Headers.ContentDisposition;
                // FileNameStar holds the filename* form and takes precedence. The plain filename
                // may arrive quoted.
                string? name = disposition?.FileNameStar ?? disposition?.FileName?.Trim('"');
                result.FileName = string.IsNullOrWhiteSpace(name)
                    ? UrlInspector.ExtractFileNameFromUrl(resp.RequestMessage?.RequestUri?.ToString() ?? url, "indirme")
                    : UrlInspector.SanitizeFileName(name, "indirme");
                result.Ok = true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (OperationCanceledException) { result.Error = "Sunucu yanıt vermedi (zaman aşımı)."; }
            catch (Exception ex) when (ex is HttpRequestException or UriFormatException or InvalidOperationException or NotSupportedException)
            {
                result.Error = ex.Message;
            }
            return result;
        }

        public async Task DownloadAsync(DownloadItem item, SpeedLimiter speedLimiter, Action<DownloadItem> progress, CancellationToken ct)
        {
            item.Status = DownloadStatus.Probing;
            item.StatusDetail = "Sunucu bilgisi alınıyor...";
            progress(item);

            var probe = await ProbeAsync(item.Url, item.Cookies, item.Referer, item.UserAgent, ct).ConfigureAwait(false);
            if (!probe.Ok) throw new InvalidOperationException(probe.Error);

            EnsureFinalPath(item);

            // A content length of zero or unknown forces the single stream, even when the server
            // serves ranges.
            bool segmented = probe.SupportsRange && probe.ContentLength > 0;
            int segmentCount;
            lock (item.Segments) segmentCount = item.Segments.Count;
            // Resume only what the same file left behind: same size and same validators.
            bool resume = segmented && segmentCount > 0 && File.Exists(item.PartFilePath)
                && item.TotalBytes == probe.ContentLength && item.ETag == probe.ETag && item.LastModified == probe.LastModified;

            // The old values are compared above before these lines overwrite them with the
            // probe's.
            item.SupportsRange = probe.SupportsRange;
            item.ETag = probe.ETag;
            item.LastModified = probe.LastModified;
            // An unknown length of -1 is stored as 0, which the meter reads as "no total".
            item.TotalBytes = Math.Max(0, probe.ContentLength);

            var meter = new ProgressMeter(item, progress);
            if (segmented)
            {
                // A fresh layout also truncates the part file, so bytes from an old run never mix
                // with a new one.
                if (!resume) CreateSegments(item);
                await DownloadSegmentsAsync(item, speedLimiter, meter, ct).ConfigureAwait(false);
            }
            else
            {
                // A single stream always starts over, so stale segment state is dropped.
                lock (item.Segments) item.Segments.Clear();
                await DownloadSingleStreamAsync(item, speedLimiter, meter, ct).ConfigureAwait(false);
            }

            // Moving only after every byte has arrived means a partial file never carries the
            // final name.
            File.Move(item.PartFilePath, item.FinalFilePath, overwrite: true);
            // After the move, the counted bytes become the total, which also gives a single-stream
            // download of unknown size a total.
            item.TotalBytes = item.DownloadedBytes;
            meter.Report(force: true);
        }

        private static void CreateSegments(DownloadItem item)
        {
            long total = item.TotalBytes;
            // The count stays between 1 and 32 and never exceeds the byte count, so every segment
            // gets at least one byte. Callers reach this only with total > 0; otherwise Clamp
            // would throw because its maximum would fall below 1.
            int count = (int)Math.Clamp(item.SegmentCount, 1, Math.Min(32, total));
            // Integer division leaves a remainder that the last segment absorbs. For 100 bytes in
            // 8 segments the size is 12: segments run 0–11 up to 72–83, and the last covers 84–99,
            // 16 bytes.
            long size = total / count;
            var segments = Enumerable.Range(0, count).Select(i => new SegmentState
            {
                Index = i,
                StartByte = i * size,
                EndByte = i == count - 1 ? total - 1 : (i + 1) * size - 1,
                Status = SegmentStatus.Pending
            }).ToList();
            lock (item.Segments)
            {
                item.Segments.Clear();
                item.Segments.AddRange(segments);
            }
            // Setting the length up front lets every segment seek to its own offset. Sharing
            // ReadWrite lets all segment streams open the file at once.
            using var fs = new FileStream(item.PartFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            fs.SetLength(total);
        }

        private async Task DownloadSegmentsAsync(DownloadItem item, SpeedLimiter speedLimiter, ProgressMeter meter, CancellationToken ct)
        {
            List<SegmentState> segments;
            // A snapshot lets the segments be walked without holding the lock across awaits.
            lock (item.Segments) segments = item.Segments.ToList();
            // The running total resumes from what each segment already holds, capped at its
            // length.
            item.DownloadedBytes = segments.Sum(s => Math.Min(s.DownloadedBytes, s.TotalLength));
            item.Status = DownloadStatus.Downloading;
            meter.Label = $"İndiriliyor ({segments.Count} parça)";
            meter.Report(force: true);

            // One failed segment stops the others; the user's cancel stays a pause.
            using var failFast = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // ToList starts the task of every unfinished segment right away, each one sharing
            // failFast.
            var tasks = segments.Where(s => s.RemainingBytes > 0).Select(async seg =>
            {
                try
                {
                    await DownloadSegmentAsync(item, seg, speedLimiter, meter, failFast.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A cancelled segment stays Pending so a later run retries it; only a real
                    // failure marks Error. Cancelling failFast then stops the other segments.
                    seg.Status = ex is OperationCanceledException ? SegmentStatus.Pending : SegmentStatus.Error;
                    failFast.Cancel();
                    throw;
                }
            }).ToList();
            // Segments that already hold all their bytes are not fetched and are marked Done here.
            foreach (var seg in segments.Where(s => s.RemainingBytes == 0)) seg.Status = SegmentStatus.Done;

            try
            {
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch when (!ct.IsCancellationRequested)
            {
                // After one segment fails, the others end in cancellations from failFast, and the
                // awaited exception may be one of those. So the first fault that is not a
                // cancellation is rethrown as the cause. Cancelled tasks are not faulted and drop
                // out of this search. On a user cancel the filter is false and the cancellation
                // propagates unchanged.
                var failure = tasks.Where(t => t.IsFaulted).SelectMany(t => t.Exception!.InnerExceptions)
                    .FirstOrDefault(e => e is not OperationCanceledException);
                if (failure != null) throw failure;
                throw;
            }
        }

        private async Task DownloadSegmentAsync(DownloadItem item, SegmentState seg, SpeedLimiter speedLimiter, ProgressMeter meter, CancellationToken ct)
        {
            seg.Status = SegmentStatus.Downloading;
            using var req = CreateRequest(item.Url, item.Cookies, item.Referer, item.UserAgent);
            // The range starts at the segment's current offset, so a resumed segment asks only for
            // its missing bytes.
            req.Headers.Range = new RangeHeaderValue(seg.CurrentOffset, seg.EndByte);
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // Anything but 206 is rejected, because a 200 would send the file from byte 0 into
            // this segment's place.
            if (resp.StatusCode != HttpStatusCode.PartialContent)
                throw new InvalidOperationException($"Parça {seg.Index + 1} alınamadı: HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");

            await using var input = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var output = new FileStream(item.PartFilePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, ChunkSize, useAsync: true);
            // All segments share the file, so each seeks to its own offset and writes only inside
            // its range.
            output.Seek(seg.CurrentOffset, SeekOrigin.Begin);
            var buffer = new byte[ChunkSize];
            while (seg.RemainingBytes > 0)
            {
                // Each read is capped at RemainingBytes, so a server that sends more never spills
                // into the next segment.
                int read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, seg.RemainingBytes)), ct).ConfigureAwait(false);
                // A premature end throws. The bytes already written stay counted, so the segment
                // resumes from there.
                if (read == 0) throw new IOException($"Parça {seg.Index + 1} erken bitti: sunucu bağlantıyı kapattı.");
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                // The offset moves only once the bytes are written, so a pause resumes after them.
                await output.FlushAsync(ct).ConfigureAwait(false);
                // The meter then adds the bytes to the item's total and may report; the limiter
                // waits afterwards to hold the overall rate.
                seg.DownloadedBytes += read;
                meter.Add(read);
                await speedLimiter.WaitAsync(read, ct).ConfigureAwait(false);
            }
            seg.Status = SegmentStatus.Done;
        }

        private async Task DownloadSingleStreamAsync(DownloadItem item, SpeedLimiter speedLimiter, ProgressMeter meter, CancellationToken ct)
        {
            using var req = CreateRequest(item.Url, item.Cookies, item.Referer, item.UserAgent);
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");

            // The count restarts at zero because FileMode.Create truncates any earlier part file.
            item.DownloadedBytes = 0;
            item.Status = DownloadStatus.Downloading;
            meter.Label = "İndiriliyor (tek akış)";
            meter.Report(force: true);

            await using var input = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var output = new FileStream(item.PartFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, ChunkSize, useAsync: true);
            var buffer = new byte[ChunkSize];
            int read;
            while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                meter.Add(read);
                await speedLimiter.WaitAsync(read, ct).ConfigureAwait(false);
            }
        }

        internal static HttpRequestMessage CreateRequest(string url, string cookies, string referer, string userAgent)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            // TryAddWithoutValidation passes values as given, so header parsing does not reject an
            // unusual user agent or cookie string. A blank user agent is replaced by a fixed
            // browser-style one.
            req.Headers.TryAddWithoutValidation("User-Agent", string.IsNullOrWhiteSpace(userAgent) ? "Mozilla/5.0 (Windows NT 10.0; Win64; x64) Velritix/1.4" : userAgent);
            if (!string.IsNullOrWhiteSpace(cookies)) req.Headers.TryAddWithoutValidation("Cookie", cookies);
            if (!string.IsNullOrWhiteSpace(referer)) req.Headers.TryAddWithoutValidation("Referer", referer);
            return req;
        }

        /// <summary>
        /// Unless the item has a final path already, gives it SaveDirectory/FileName, or
        /// "name (1).ext", "name (2).ext"... when that file or its .kdmpart already exists. The
        /// empty .kdmpart it creates claims the name, so downloads that start at the same moment
        /// never share one. The folder is created either way.
        /// </summary>
        internal static void EnsureFinalPath(DownloadItem item)
        {
            if (!string.IsNullOrWhiteSpace(item.FinalFilePath))
            {
                // An existing final path is kept as it is, so a resumed item writes to the same
                // file; only its folder is created.
                Directory.CreateDirectory(Path.GetDirectoryName(item.FinalFilePath)!);
                return;
            }
            string dir = item.SaveDirectory;
            string stem = Path.GetFileNameWithoutExtension(item.FileName);
            string ext = Path.GetExtension(item.FileName);
            Directory.CreateDirectory(dir);
            // NameLock is static, so the check and the claim happen as one step across every
            // instance in the process.
            lock (NameLock)
            {
                item.FinalFilePath = Path.Combine(dir, item.FileName);
                // If "video.mp4" or its part file exists, the loop tries "video (1).mp4", then
                // "video (2).mp4", and so on until both paths are free.
                for (int i = 1; File.Exists(item.FinalFilePath) || File.Exists(item.PartFilePath); i++) item.FinalFilePath = Path.Combine(dir, $"{stem} ({i}){ext}");
                File.Create(item.PartFilePath).Dispose();
            }
            // FileName follows whatever suffix the loop picked.
            item.FileName = Path.GetFileName(item.FinalFilePath);
        }

        private static readonly object NameLock = new();

        public void Dispose() => _http.Dispose();

        /// <summary>
        /// Counts bytes from every segment and, at most every 400 ms, updates speed, percent and
        /// ETA on the item and reports it.
        /// </summary>
        internal sealed class ProgressMeter
        {
            private readonly DownloadItem _item;
            private readonly Action<DownloadItem> _progress;
            /// <summary>
            /// Speed is measured between reports rather than from the start. _lastBytes and
            /// _lastSec mark the previous measurement.
            /// </summary>
            private readonly Stopwatch _clock = Stopwatch.StartNew();
            private readonly object _lock = new();
            private long _lastBytes;
            private double _lastSec;

            /// <summary>What the download is doing; StatusDetail is this with size, speed and time left.</summary>
            public string Label { get; set; } = string.Empty;

            public ProgressMeter(DownloadItem item, Action<DownloadItem> progress)
            {
                _item = item;
                _progress = progress;
                // Starting from the item's current count keeps bytes downloaded earlier out of the
                // first speed measurement.
                _lastBytes = item.DownloadedBytes;
            }

            public void Add(long bytes)
            {
                // Segments call Add concurrently, so the total is updated under the lock.
                lock (_lock) _item.DownloadedBytes += bytes;
                Report(force: false);
            }

            public void Report(bool force)
            {
                lock (_lock)
                {
                    double now = _clock.Elapsed.TotalSeconds;
                    // An unforced call within 400 ms of the last measurement returns without
                    // reporting.
                    if (!force && now - _lastSec < 0.4) return;
                    // A forced call inside that window updates percent and ETA but keeps the
                    // previous speed, so a measurement over a few milliseconds causes no spike.
                    // Outside the window, 2 MB over 0.5 s gives 4 MB/s.
                    if (now - _lastSec >= 0.4)
                    {
                        // The floor at 0 covers a count that fell, as when a single stream resets
                        // DownloadedBytes to 0, below _lastBytes.
                        _item.SpeedBytesPerSec = Math.Max(0, (_item.DownloadedBytes - _lastBytes) / (now - _lastSec));
                        _lastBytes = _item.DownloadedBytes;
                        _lastSec = now;
                    }
                    long total = _item.TotalBytes;
                    // The percent is capped at 100 and stays 0 while the total is unknown.
                    _item.ProgressPercent = total > 0 ? Math.Min(100.0, _item.DownloadedBytes * 100.0 / total) : 0;
                    _item.EtaSeconds = total > 0 && _item.SpeedBytesPerSec > 0
                        ? (total - _item.DownloadedBytes) / _item.SpeedBytesPerSec : -1;
                    _item.StatusDetail = Detail(Label, _item);
                }
                // The callback runs outside the lock, so a slow handler does not block segments
                // adding bytes.
                _progress(_item);
            }

            /// <summary>
            /// "label · 1.2 MB / 3.0 MB · 300 KB/sn · 0:08 kaldı", shared by every engine; the size
            /// stands alone while the total is unknown, and the time only once it is known.
            /// </summary>
            internal static string Detail(string label, DownloadItem item)
            {
                string size = item.TotalBytes > 0
                    ? $"{UrlInspector.FormatBytes(item.DownloadedBytes)} / {UrlInspector.FormatBytes(item.TotalBytes)}"
                    : UrlInspector.FormatBytes(item.DownloadedBytes);
                string text = $"{label} · {size} · {UrlInspector.FormatSpeed(item.SpeedBytesPerSec)}";
                if (item.EtaSeconds < 0) return text;
                // The ETA rounds up to whole seconds: 75.3 s becomes 76 s and shows as "0:01:16".
                // Hours do not wrap at 24.
                var eta = TimeSpan.FromSeconds(Math.Ceiling(item.EtaSeconds));
                return text + $" · {(int)eta.TotalHours}:{eta:mm\\:ss} kaldı";
            }
        }
    }
}
