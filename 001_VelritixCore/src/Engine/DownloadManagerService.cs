/*
 * Manages the download list: items are kept in memory, mirrored to a repository, and run by one of
 * three engines, with at most a configured number in flight. _items, guarded by _itemsLock, holds
 * every item newest first. _activeCts maps the id of each running item to the token source of its
 * task, and an id's presence there is what marks the item as running. Every action that queues,
 * pauses or finishes an item calls PumpQueue, which starts queued items until the slots are full.
 * A one-second timer samples total speed and applies the daily start/stop schedule, and a task
 * that ends with nothing left active can trigger shutdown or sleep.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velritix.Core.Models;
using Velritix.Core.Storage;

namespace Velritix.Core.Engine
{
    public sealed class DownloadManagerService : IDisposable
    {
        private readonly HttpSegmentedDownloader _httpDownloader = new();
        private readonly HlsDirectDownloader _hlsDownloader = new();
        private readonly MediaYtDlpDownloader _mediaDownloader = new();
        /// <summary>
        /// The same limiter instance is passed to the HTTP and HLS engines, and its limit follows
        /// Settings at construction and in UpdateSettings.
        /// </summary>
        private readonly SpeedLimiter _speedLimiter = new();
        private readonly DownloadRepository _repo;
        /// <summary>
        /// Holds one entry per running task. The entry is removed either by Pause, which then
        /// cancels and disposes the source, or by the task's own finally block.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _activeCts = new();
        /// <summary>
        /// New items are inserted at index 0, so the list is newest first and PumpQueue takes from
        /// the end to start the oldest queued item.
        /// </summary>
        private readonly List<DownloadItem> _items;
        private readonly object _itemsLock = new();
        /// <summary>
        /// Holds the last 60 one-second totals. It is prefilled with zeros so subscribers get a
        /// full-length history from the first tick.
        /// </summary>
        private readonly Queue<double> _speedHistory = new();
        private readonly Timer _schedulerTimer;
        /// <summary>
        /// Set whenever something is queued to run, and cleared by PauseAll or when the post-queue
        /// action fires, so shutdown or sleep happens only after items were queued and only once
        /// per set.
        /// </summary>
        private bool _postQueuePending = false;

        public AppSettings Settings { get; private set; }
        
        /// <summary>
        /// These events can fire on thread-pool threads, because both the timer callback and the
        /// download tasks, which resume with ConfigureAwait(false), raise them.
        /// </summary>
        public event Action<DownloadItem>? ItemUpdated;
        public event Action? ListChanged;
        public event Action<double, IReadOnlyList<double>>? GlobalSpeedSampled;

        public Velritix.Core.Licensing.BrisadexLicenseService LicenseService { get; } = new Velritix.Core.Licensing.BrisadexLicenseService();

        public DownloadManagerService(string? dbPath = null)
        {
            _repo = new DownloadRepository(dbPath);
            Settings = DownloadRepository.LoadSettings();
            _speedLimiter.LimitKBps = Settings.GlobalSpeedLimitKBps;
            _items = _repo.LoadAll();

            // Prefill speed history array
            for (int i = 0; i < 60; i++) _speedHistory.Enqueue(0);

            // The first tick comes one second after construction, after every field has been
            // assigned.
            _schedulerTimer = new Timer(OnMonitorTick, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        public List<DownloadItem> GetAllItems()
        {
            lock (_itemsLock)
            {
                // Returns a snapshot of the list, but its items are the same objects the running
                // tasks update.
                return _items.ToList();
            }
        }

        public void UpdateSettings(AppSettings newSettings)
        {
            // Lowering MaxConcurrentDownloads does not stop running tasks. PumpQueue only starts
            // new ones when the limit leaves free slots.
            Settings = newSettings;
            _speedLimiter.LimitKBps = Settings.GlobalSpeedLimitKBps;
            DownloadRepository.SaveSettings(Settings);
            PumpQueue();
        }

        public Task<HttpProbeResult> ProbeHttpAsync(string url, string cookies = "", string referer = "", string ua = "", CancellationToken ct = default)
        {
            return _httpDownloader.ProbeAsync(url, cookies, referer, ua, ct);
        }

        public Task<MediaProbeInfo> ProbeMediaAsync(string url, CancellationToken ct = default)
        {
            return _mediaDownloader.ProbeAsync(url, Settings, ct);
        }

        /// <summary>
        /// The stored item starts at once only when startImmediately is true and a slot is free;
        /// otherwise it waits as Queued or Paused.
        /// </summary>
        public DownloadItem AddDownload(string url, string? customFileName = null, string? customSaveDir = null, string? mediaQuality = null, int? segments = null, string? expectedSha256 = null, string? queueName = null, string cookies = "", string referer = "", string userAgent = "", bool startImmediately = true)
        {
            var engine = UrlInspector.DetectEngine(url);
            var quality = string.IsNullOrWhiteSpace(mediaQuality) ? "best" : mediaQuality;

            // Custom names are sanitised, and direct HTTP takes its name from the URL. Other
            // engines get an empty name here, which the HLS branch fills and the FileName fallback
            // below covers.
            string baseName = !string.IsNullOrWhiteSpace(customFileName)
                ? UrlInspector.SanitizeFileName(customFileName, "dosya")
                : (engine == DownloadEngineType.DirectHttp ? UrlInspector.ExtractFileNameFromUrl(url, "indirme") : string.Empty);

            // HLS videolarını MP4/MKV dosya adıyla hazırla
            if (engine == DownloadEngineType.HlsStream)
            {
                var ext = quality.Equals("mkv", StringComparison.OrdinalIgnoreCase) ? ".mkv" : ".mp4";
                // Only the stem of the stream name is kept. If the URL yields playlist.m3u8,
                // quality best becomes playlist.mp4 and quality mkv becomes playlist.mkv.
                var core = string.IsNullOrWhiteSpace(baseName) ? Path.GetFileNameWithoutExtension(UrlInspector.ExtractFileNameFromUrl(url, "video")) : Path.GetFileNameWithoutExtension(baseName);
                if (string.IsNullOrWhiteSpace(core)) core = "video";
                baseName = UrlInspector.SanitizeFileName(core + ext, "dosya");
            }

            // With no name yet, the category is detected from the URL itself.
            var category = DownloadItem.DetectCategory(string.IsNullOrEmpty(baseName) ? url : baseName, engine, quality);
            var saveDir = Settings.ResolveSaveDirectory(category, customSaveDir);

            // SegmentCount is clamped to 1..32, so a request for 64 becomes 32 and 0 becomes 1.
            var item = new DownloadItem
            {
                Url = url.Trim(),
                FileName = string.IsNullOrEmpty(baseName) ? UrlInspector.ExtractFileNameFromUrl(url, "medya") : baseName,
                SaveDirectory = saveDir,
                Category = category,
                EngineType = engine,
                MediaQuality = quality,
                SegmentCount = Math.Clamp(segments ?? Settings.DefaultSegmentCount, 1, 32),
                ExpectedSha256 = (expectedSha256 ?? string.Empty).Trim(),
                QueueName = string.IsNullOrWhiteSpace(queueName) ? "Ana Kuyruk" : queueName,
                Cookies = cookies,
                Referer = referer,
                UserAgent = userAgent,
                Status = startImmediately ? DownloadStatus.Queued : DownloadStatus.Paused,
                StatusDetail = startImmediately ? "Kuyrukta bekliyor..." : "Duraklatıldı"
            };

            lock (_itemsLock)
            {
                _items.Insert(0, item);
            }
            // The item joins the list under the lock before its row is written, so a task started
            // by the pump below finds it there when it persists.
            _repo.Upsert(item);
            ListChanged?.Invoke();

            if (startImmediately)
            {
                _postQueuePending = true;
                PumpQueue();
            }

            return item;
        }

        public List<DownloadItem> AddBatchDownloads(IEnumerable<string> urls, string? customSaveDir = null, string? mediaQuality = null, bool startImmediately = true)
        {
            var result = new List<DownloadItem>();
            foreach (var url in urls)
            {
                // Each URL is added paused so AddDownload does not pump the queue once per URL.
                // The items are flipped to Queued here, and the queue is pumped once after the
                // loop.
                var item = AddDownload(url, null, customSaveDir, mediaQuality, null, startImmediately: false);
                if (startImmediately)
                {
                    item.Status = DownloadStatus.Queued;
                    item.StatusDetail = "Kuyrukta bekliyor...";
                    _repo.Upsert(item);
                }
                result.Add(item);
            }
            if (startImmediately && result.Count > 0)
            {
                _postQueuePending = true;
                PumpQueue();
            }
            // Raised once more after the batch, in addition to the per-item events from
            // AddDownload.
            ListChanged?.Invoke();
            return result;
        }

        public void StartOrResume(string id)
        {
            var item = FindItem(id);
            // Completed items and items that already have a running task are left alone.
            if (item == null || item.Status == DownloadStatus.Completed || _activeCts.ContainsKey(id)) return;

            item.Status = DownloadStatus.Queued;
            item.ErrorMessage = string.Empty;
            item.StatusDetail = "Kuyruğa alındı...";
            _repo.Upsert(item);
            ItemUpdated?.Invoke(item);
            _postQueuePending = true;
            PumpQueue();
        }

        public void Pause(string id)
        {
            var item = FindItem(id);
            if (item == null) return;

            // The source is taken out of the map before cancelling. The task's finally block then
            // finds no matching entry and does not dispose it again, and a later resume can add a
            // fresh source for the same id at once.
            if (_activeCts.TryRemove(id, out var cts))
            {
                try { cts.Cancel(); } catch { }
                cts.Dispose();
            }

            // Only in-flight states become Paused; Error, Cancelled and Completed items keep their
            // status.
            if (item.Status == DownloadStatus.Downloading || item.Status == DownloadStatus.Queued || item.Status == DownloadStatus.PostProcessing || item.Status == DownloadStatus.Probing)
            {
                item.Status = DownloadStatus.Paused;
                item.SpeedBytesPerSec = 0;
                item.EtaSeconds = -1;
                item.StatusDetail = "Duraklatıldı";
                _repo.Upsert(item);
                ItemUpdated?.Invoke(item);
            }
            // The freed slot goes to the next queued item.
            PumpQueue();
        }

        public void StartAll()
        {
            lock (_itemsLock)
            {
                foreach (var item in _items)
                {
                    // Completed items are never requeued.
                    if (item.Status == DownloadStatus.Paused || item.Status == DownloadStatus.Error || item.Status == DownloadStatus.Cancelled)
                    {
                        item.Status = DownloadStatus.Queued;
                        item.ErrorMessage = string.Empty;
                        item.StatusDetail = "Kuyrukta bekliyor...";
                        _repo.Upsert(item);
                    }
                }
            }
            _postQueuePending = true;
            ListChanged?.Invoke();
            PumpQueue();
        }

        public void PauseAll()
        {
            // Clearing the flag keeps a paused queue from triggering shutdown or sleep when its
            // cancelled tasks finish.
            _postQueuePending = false;
            // Queued items are paused first, so the PumpQueue inside each Pause below finds
            // nothing left to start.
            lock (_itemsLock)
            {
                foreach (var item in _items.Where(x => x.Status == DownloadStatus.Queued))
                {
                    item.Status = DownloadStatus.Paused;
                    item.StatusDetail = "Duraklatıldı";
                    _repo.Upsert(item);
                }
            }
            // The keys are copied first because Pause removes entries from the map.
            foreach (var id in _activeCts.Keys.ToList())
            {
                Pause(id);
            }
            ListChanged?.Invoke();
        }

        public void Delete(string id, bool deleteDiskFile = false)
        {
            // Pause cancels any running task first. That task's Persist then sees the item gone
            // from the list and writes nothing back.
            Pause(id);
            DownloadItem? item;
            lock (_itemsLock)
            {
                item = _items.FirstOrDefault(x => x.Id == id);
                if (item != null) _items.Remove(item);
            }

            if (item != null)
            {
                // File errors are swallowed so the repository row is still removed below.
                try
                {
                    if (!string.IsNullOrEmpty(item.PartFilePath) && File.Exists(item.PartFilePath)) File.Delete(item.PartFilePath);
                    // HLS segments live under the data directory, in a folder named after the item
                    // id.
                    var hlsTmp = Path.Combine(AppPaths.DataDirectory, "hls_tmp", item.Id);
                    if (Directory.Exists(hlsTmp)) Directory.Delete(hlsTmp, true);
                    if (deleteDiskFile && !string.IsNullOrEmpty(item.FinalFilePath) && File.Exists(item.FinalFilePath)) File.Delete(item.FinalFilePath);
                }
                catch { }
            }

            _repo.Delete(id);
            ListChanged?.Invoke();
        }

        private void PumpQueue()
        {
            // The setting is clamped to 1..10, so 0 still allows one download and 50 allows ten.
            int maxConc = Math.Clamp(Settings.MaxConcurrentDownloads, 1, 10);
            while (_activeCts.Count < maxConc)
            {
                DownloadItem? target;
                lock (_itemsLock)
                {
                    // Because the list is newest first, LastOrDefault picks the oldest queued item
                    // that is not already running.
                    target = _items.LastOrDefault(x => x.Status == DownloadStatus.Queued && !_activeCts.ContainsKey(x.Id));
                }

                if (target == null) break;

                var cts = new CancellationTokenSource();
                // TryAdd fails if another thread started the same item between the search and
                // here. The next iteration then skips that item because its id is now in the map.
                if (_activeCts.TryAdd(target.Id, cts))
                {
                    // The task is not awaited. It catches its own exceptions and runs
                    // synchronously until its first incomplete await.
                    _ = RunDownloadTaskAsync(target, cts);
                }
            }
        }

        /// <summary>
        /// Runs one item through its engine and post-processing, then records the final status. cts
        /// is the source stored under the item's id when this task started.
        /// </summary>
        private async Task RunDownloadTaskAsync(DownloadItem item, CancellationTokenSource cts)
        {
            var ct = cts.Token;
            long lastPersistMs = 0;
            var persistSw = Stopwatch.StartNew();

            void Progress(DownloadItem it)
            {
                ItemUpdated?.Invoke(it);
                // UI updates go out on every callback, but the row is written at most once per 800
                // ms. With callbacks every 100 ms, roughly every eighth one persists.
                if (persistSw.ElapsedMilliseconds - lastPersistMs >= 800)
                {
                    lastPersistMs = persistSw.ElapsedMilliseconds;
                    Persist();
                }
            }

            // Writes the item only while it is still in the list, so a task that Delete cancelled
            // does not bring its row back.
            void Persist()
            {
                lock (_itemsLock)
                {
                    if (_items.Contains(item)) _repo.Upsert(item);
                }
            }

            try
            {
                switch (item.EngineType)
                {
                    case DownloadEngineType.MediaYtDlp:
                        await _mediaDownloader.DownloadAsync(item, Settings, Progress, ct).ConfigureAwait(false);
                        break;
                    case DownloadEngineType.HlsStream:
                        await _hlsDownloader.DownloadAsync(item, Settings, _speedLimiter, Progress, ct).ConfigureAwait(false);
                        break;
                    // Direct HTTP and any other engine type go to the segmented HTTP downloader.
                    default:
                        await _httpDownloader.DownloadAsync(item, _speedLimiter, Progress, ct).ConfigureAwait(false);
                        break;
                }

                item.Status = DownloadStatus.PostProcessing;
                item.StatusDetail = "İndirme sonrası kontrol...";
                ItemUpdated?.Invoke(item);

                // Post-processing can set PostProcessNote, which then replaces the completed
                // status text.
                await PostProcessor.RunAsync(item, Settings, ct).ConfigureAwait(false);

                item.Status = DownloadStatus.Completed;
                item.CompletedAt = DateTime.Now;
                item.ProgressPercent = 100;
                item.SpeedBytesPerSec = 0;
                item.EtaSeconds = 0;
                item.StatusDetail = string.IsNullOrWhiteSpace(item.PostProcessNote) ? "Tamamlandı" : item.PostProcessNote;
                item.ErrorMessage = string.Empty;
            }
            catch (Exception) when (_activeCts.TryGetValue(item.Id, out var current) && current != cts)
            {
                // Pause cancelled this task and a resume has already started a new one for the
                // item, so the item's state belongs to the new task.
            }
            catch (OperationCanceledException)
            {
                item.SpeedBytesPerSec = 0;
                item.EtaSeconds = -1;
                // Cancellation becomes Paused unless something has already marked the item
                // Cancelled, or a resume has queued it again since Pause.
                if (item.Status != DownloadStatus.Cancelled && item.Status != DownloadStatus.Queued)
                {
                    item.Status = DownloadStatus.Paused;
                    item.StatusDetail = "Duraklatıldı";
                }
            }
            catch (Exception ex)
            {
                // Any other failure, from an engine or from post-processing, leaves the item in
                // Error with the exception message.
                item.Status = DownloadStatus.Error;
                item.SpeedBytesPerSec = 0;
                item.EtaSeconds = -1;
                item.ErrorMessage = ex.Message;
                item.StatusDetail = "Hata: " + ex.Message;
            }
            finally
            {
                // Removal is skipped when Pause already took the token source out and disposed it,
                // and a token source that a resume added for a new task is left to that task.
                if (_activeCts.TryRemove(new KeyValuePair<string, CancellationTokenSource>(item.Id, cts)))
                {
                    cts.Dispose();
                }
                // The final state is written even when the 800 ms throttle skipped the last
                // progress write.
                Persist();
                ItemUpdated?.Invoke(item);
                // The pump runs before the completion check, so a drained queue is detected only
                // when no queued item was left to start.
                PumpQueue();
                CheckPostQueueCompletion();
            }
        }

        private void OnMonitorTick(object? state)
        {
            // Only items in Downloading status contribute their last reported speed.
            double totalSpeed = 0;
            lock (_itemsLock)
            {
                foreach (var item in _items)
                {
                    if (item.Status == DownloadStatus.Downloading) totalSpeed += item.SpeedBytesPerSec;
                }
            }

            List<double> historyCopy;
            // The history queue serves as its own lock, and the copy handed to subscribers is
            // taken inside it.
            lock (_speedHistory)
            {
                _speedHistory.Enqueue(totalSpeed);
                while (_speedHistory.Count > 60) _speedHistory.Dequeue();
                historyCopy = _speedHistory.ToList();
            }

            GlobalSpeedSampled?.Invoke(totalSpeed, historyCopy);

            if (Settings.SchedulerEnabled)
            {
                // Times are compared as exact HH:mm strings, so settings must hold zero-padded
                // 24-hour values such as 09:05. Start is checked before stop, so equal times only
                // start.
                var now = DateTime.Now.ToString("HH:mm");
                if (now == Settings.ScheduleStartTime)
                {
                    StartAll();
                }
                else if (now == Settings.ScheduleStopTime)
                {
                    PauseAll();
                }
            }
        }

        private void CheckPostQueueCompletion()
        {
            if (!_postQueuePending || Settings.PostQueueAction == PostQueueAction.None) return;

            bool hasActive;
            lock (_itemsLock)
            {
                // Any status whose enum value is below Paused counts as active.
                hasActive = _items.Any(x => x.Status < DownloadStatus.Paused);
            }

            if (!hasActive && _activeCts.IsEmpty)
            {
                // The flag is cleared before launching, so the action runs once per queued set.
                _postQueuePending = false;
                try
                {
                    if (Settings.PostQueueAction == PostQueueAction.Shutdown)
                    {
                        // Starts a Windows shutdown with a 30 second delay and a message.
                        Process.Start(new ProcessStartInfo("shutdown", "/s /t 30 /c \"Brisadex Download Manager: İndirmeler tamamlandı, 30 saniye içinde kapatılıyor.\"") { CreateNoWindow = true, UseShellExecute = false });
                    }
                    else if (Settings.PostQueueAction == PostQueueAction.Sleep)
                    {
                        // Requests sleep through the SetSuspendState export of powrprof.dll.
                        Process.Start(new ProcessStartInfo("rundll32.exe", "powrprof.dll,SetSuspendState 0,1,0") { CreateNoWindow = true, UseShellExecute = false });
                    }
                }
                catch { }
            }
        }

        private DownloadItem? FindItem(string id)
        {
            lock (_itemsLock)
            {
                return _items.FirstOrDefault(x => x.Id == id);
            }
        }

        public void Dispose()
        {
            // The timer is stopped first so no tick can restart downloads while the tasks are
            // being cancelled.
            _schedulerTimer.Dispose();
            foreach (var cts in _activeCts.Values)
            {
                try { cts.Cancel(); cts.Dispose(); } catch { }
            }
            _activeCts.Clear();
            _httpDownloader.Dispose();
            _hlsDownloader.Dispose();
        }
    }
}
