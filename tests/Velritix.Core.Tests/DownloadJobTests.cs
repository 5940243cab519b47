/*
 * Runs the download manager end to end against a local TestServer. Each test opens a ManagerScope
 * with its own database and download folder and adds downloads. It then polls with WaitFor or
 * WaitDone until the item reaches the wanted state, and compares the file on disk with the served
 * bytes. Throttled routes slow the server so that pause, resume and delete land mid-transfer. Some
 * tests reopen the database in a second DownloadManagerService to check what was stored, and the
 * scheduler test depends on the wall clock.
 */
using System.Diagnostics;
using Velritix.Core.Engine;
using Velritix.Core.Models;
using Velritix.Core.Storage;
using Xunit;

namespace Velritix.Core.Tests;

public class DownloadJobTests
{
    [Fact]
    public void SegmentedDownloadWritesTheSameBytes()
    {
        using var server = new TestServer();
        using var scope = new ManagerScope();
        // 1,000,003 bytes do not divide evenly by four (250,000.75 each), so the segment bounds
        // must carry a remainder, and the byte comparison below checks that they do.
        var body = ManagerScope.RandomBytes(1_000_003);
        // The Cookie, Referer and User-Agent passed here are compared later with what the server
        // last received.
        var item = scope.WaitDone(scope.Manager.AddDownload(server.Add("data.bin", body), segments: 4,
            cookies: "oturum=42", referer: "https://ref.example/", userAgent: "VelritixTest/1"));

        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.Equal(Path.Combine(scope.DownloadDir, "data.bin"), item.FinalFilePath);
        Assert.Equal(body, File.ReadAllBytes(item.FinalFilePath));
        // Four segments were requested and the server honours Range, so four segment records
        // remain.
        Assert.Equal(4, item.Segments.Count);
        Assert.All(item.Segments, s => Assert.Equal(SegmentStatus.Done, s.Status));
        Assert.False(File.Exists(item.PartFilePath));
        // The server keeps only the last request's headers, so this shows that at least that
        // request carried all three values.
        Assert.Equal("oturum=42|https://ref.example/|VelritixTest/1", server.LastClientHeaders);

        // A second download of the same name does not overwrite the first file.
        var again = scope.WaitDone(scope.Manager.AddDownload(server.Add("data.bin", body)));
        Assert.Equal(Path.Combine(scope.DownloadDir, "data (1).bin"), again.FinalFilePath);
    }

    [Fact]
    public void ServerWithoutRangesIsReadAsOneStream()
    {
        using var server = new TestServer();
        using var scope = new ManagerScope();
        var body = ManagerScope.RandomBytes(300_000);
        // With ranges: false the server sends no Accept-Ranges and answers every request with the
        // whole body, so the eight requested segments fall back to a single stream with no segment
        // records.
        var item = scope.WaitDone(scope.Manager.AddDownload(server.Add("plain.bin", body, ranges: false), segments: 8));

        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.Equal(body, File.ReadAllBytes(item.FinalFilePath));
        Assert.Empty(item.Segments);
        Assert.False(item.SupportsRange);
    }

    [Fact]
    public void PauseThenResumeContinuesEachSegment()
    {
        using var server = new TestServer();
        using var scope = new ManagerScope();
        var body = ManagerScope.RandomBytes(2_000_000);
        // throttleMs: 25 delays the server after each 16 KB. Each of the four 500,000-byte
        // segments needs 31 chunks and so takes at least 775 ms, which leaves time to pause part
        // way.
        var added = scope.Manager.AddDownload(server.Add("big.bin", body, throttleMs: 25), segments: 4);

        scope.WaitFor(added.Id, x => x.DownloadedBytes > 300_000);
        scope.Manager.Pause(added.Id);
        var paused = scope.WaitFor(added.Id, x => x.Status == DownloadStatus.Paused);
        Thread.Sleep(300);
        Assert.True(File.Exists(paused.PartFilePath));
        // These are the segments' own start offsets; any later Range start not in this set comes
        // from a resumed request.
        var segmentStarts = paused.Segments.Select(s => s.StartByte).ToHashSet();

        scope.Manager.StartOrResume(added.Id);
        // Resumed before the cancelled task has ended: the new run keeps its slot and can be paused.
        scope.WaitFor(added.Id, x => x.DownloadedBytes > 600_000);
        // Pauses and resumes in quick succession three times; the wait below times out if these
        // toggles leave the item outside Downloading.
        for (int i = 0; i < 3; i++)
        {
            scope.Manager.Pause(added.Id);
            scope.Manager.StartOrResume(added.Id);
        }
        scope.WaitFor(added.Id, x => x.DownloadedBytes > 900_000 && x.Status == DownloadStatus.Downloading);
        scope.Manager.Pause(added.Id);
        Thread.Sleep(300);
        // The item read earlier is sampled twice, 500 ms apart; an unchanged byte count shows that
        // no task keeps writing after the last Pause.
        var bytes = paused.DownloadedBytes;
        Thread.Sleep(500);
        Assert.Equal(DownloadStatus.Paused, paused.Status);
        Assert.Equal(bytes, paused.DownloadedBytes);

        scope.Manager.StartOrResume(added.Id);
        var item = scope.WaitDone(added);

        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.Equal(body, File.ReadAllBytes(item.FinalFilePath));
        // The resumed requests start inside segments, where the first run stopped.
        Assert.Contains(server.RangeStarts, start => !segmentStarts.Contains(start));
    }

    [Fact]
    public void StartAllAndPauseAllMoveTheWholeList()
    {
        using var server = new TestServer();
        // More items than slots: pausing the running one must not start a queued one.
        using var scope = new ManagerScope(s => s.MaxConcurrentDownloads = 2);
        var body = ManagerScope.RandomBytes(1_500_000);
        var items = new[] { "a.bin", "b.bin", "c.bin" }
            .Select(name => scope.Manager.AddDownload(server.Add(name, body, throttleMs: 25), startImmediately: false)).ToList();
        Assert.Equal(DownloadStatus.Paused, items[0].Status);

        scope.Manager.StartAll();
        // Waiting for bytes on the first two items makes sure both really run before PauseAll.
        scope.WaitFor(items[0].Id, x => x.DownloadedBytes > 0);
        scope.WaitFor(items[1].Id, x => x.DownloadedBytes > 0);
        scope.Manager.PauseAll();
        Thread.Sleep(500);
        Assert.All(scope.Manager.GetAllItems(), x => Assert.Equal(DownloadStatus.Paused, x.Status));
        // The third item never received a byte: it stayed waiting while both slots were busy, and
        // PauseAll did not let it start.
        Assert.Equal(0, scope.Manager.GetAllItems().Single(x => x.Id == items[2].Id).DownloadedBytes);

        scope.Manager.StartAll();
        Assert.All(items, x => Assert.Equal(body, File.ReadAllBytes(scope.WaitDone(x).FinalFilePath)));
    }

    [Fact]
    public void DeleteRemovesTheEntryAndTheFileOnlyWhenAsked()
    {
        using var server = new TestServer();
        using var scope = new ManagerScope();
        var keep = scope.WaitDone(scope.Manager.AddDownload(server.Add("keep.txt", ManagerScope.RandomBytes(1000))));
        var drop = scope.WaitDone(scope.Manager.AddDownload(server.Add("drop.txt", ManagerScope.RandomBytes(1000))));

        var running = scope.Manager.AddDownload(server.Add("running.bin", ManagerScope.RandomBytes(2_000_000), throttleMs: 25));
        scope.WaitFor(running.Id, x => x.DownloadedBytes > 0);

        // Without deleteDiskFile the list entry goes but the finished file stays, as the
        // assertions below check.
        scope.Manager.Delete(keep.Id);
        scope.Manager.Delete(drop.Id, deleteDiskFile: true);
        scope.Manager.Delete(running.Id, deleteDiskFile: true);
        Thread.Sleep(500);

        Assert.Empty(scope.Manager.GetAllItems());
        Assert.True(File.Exists(keep.FinalFilePath));
        Assert.False(File.Exists(drop.FinalFilePath));
        Assert.False(File.Exists(running.PartFilePath));
        // The cancelled task does not write the deleted item back.
        using var reloaded = new DownloadManagerService(scope.DbPath);
        // The finished items and the running one are absent from the reopened database as well as
        // from the live list.
        Assert.Empty(reloaded.GetAllItems());
    }

    [Fact]
    public void BatchPatternDownloadsEveryExpandedUrl()
    {
        using var server = new TestServer();
        using var scope = new ManagerScope();
        var bodies = new Dictionary<string, byte[]>();
        foreach (var path in new[] { "part01.bin", "part02.bin", "part03.bin", "a/ayni.bin", "b/ayni.bin" })
        {
            // Sizes differ by one byte per file, and RandomBytes seeds its generator with the
            // length, so every URL serves different bytes and a swapped file fails the comparison.
            var body = ManagerScope.RandomBytes(5000 + bodies.Count);
            bodies[server.Add(path, body)] = body;
        }

        // The two URLs that end in one name come first, so they start at the same moment.
        var urls = BatchUrlExpander.ExpandInput($"{server.BaseUrl}/[a-b]/ayni.bin\n{server.BaseUrl}/part[01-03].bin");
        var items = scope.Manager.AddBatchDownloads(urls, Path.Combine(scope.Dir, "batch"));

        Assert.Equal(5, items.Count);
        foreach (var item in items.Select(scope.WaitDone))
        {
            Assert.True(item.Status == DownloadStatus.Completed, item.ErrorMessage);
            Assert.Equal(Path.Combine(scope.Dir, "batch"), item.SaveDirectory);
            Assert.Equal(bodies[item.Url], File.ReadAllBytes(item.FinalFilePath));
        }
        // Sorted before comparing, so the check holds whichever of the two same-named URLs
        // received the " (1)" suffix.
        Assert.Equal(new[] { "ayni (1).bin", "ayni.bin" }, items.Select(x => x.FileName).Where(x => x.StartsWith("ayni")).Order());
    }

    [Fact]
    public async Task ProbeReadsSizeRangeAndNameAndReportsErrors()
    {
        using var server = new TestServer();
        using var scope = new ManagerScope();
        // The query string is appended after the route is registered, and the server matches on
        // the path alone. The name must therefore come from Content-Disposition, with its quotes
        // removed and its space kept.
        var probe = await scope.Manager.ProbeHttpAsync(server.Add("get", ManagerScope.RandomBytes(12345), disposition: "attachment; filename=\"rapor 2026.pdf\"") + "?id=7");
        Assert.True(probe.Ok, probe.Error);
        Assert.Equal(12345, probe.ContentLength);
        Assert.True(probe.SupportsRange);
        Assert.Equal("rapor 2026.pdf", probe.FileName);

        // No route is registered for this path, so the server answers 404.
        var missing = await scope.Manager.ProbeHttpAsync(server.BaseUrl + "/yok.bin");
        Assert.False(missing.Ok);
        Assert.Contains("404", missing.Error);

        // The same missing URL added as a download ends in Error rather than Completed, with the
        // status code in the message.
        var failed = scope.WaitDone(scope.Manager.AddDownload(server.BaseUrl + "/yok.bin"));
        Assert.Equal(DownloadStatus.Error, failed.Status);
        Assert.Contains("404", failed.ErrorMessage);
    }

    [Fact]
    public void GlobalSpeedLimitSlowsTheDownload()
    {
        using var server = new TestServer();
        // At 64 KB/s, 192 KB needs about three seconds; the assertion allows two, and the four
        // segments must share the one limit to stay above it.
        using var scope = new ManagerScope(s => s.GlobalSpeedLimitKBps = 64);
        var body = ManagerScope.RandomBytes(192 * 1024);
        var sw = Stopwatch.StartNew();
        var item = scope.WaitDone(scope.Manager.AddDownload(server.Add("slow.bin", body), segments: 4));

        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.True(sw.Elapsed.TotalSeconds >= 2, $"took {sw.Elapsed.TotalSeconds:0.00} s");
    }

    [Fact]
    public void SettingsAreKeptByUpdateSettings()
    {
        using var scope = new ManagerScope(s =>
        {
            s.MaxConcurrentDownloads = 7;
            s.PostQueueAction = PostQueueAction.None;
            s.ThemePreset = "Iskandinav";
            s.ScheduleStartTime = "03:30";
        });

        // A second service on a different database file still reads these values, so settings are
        // stored apart from the download database.
        using var other = new DownloadManagerService(Path.Combine(scope.Dir, "other.db"));
        Assert.Equal(7, other.Settings.MaxConcurrentDownloads);
        Assert.Equal("Iskandinav", other.Settings.ThemePreset);
        Assert.Equal("03:30", other.Settings.ScheduleStartTime);
        Assert.Equal(scope.DownloadDir, other.Settings.DefaultDownloadDirectory);
    }

    [Fact]
    public void ReloadedListBringsRunningItemsBackPaused()
    {
        using var scope = new ManagerScope();
        // Writes rows straight through the repository, bypassing the manager, with statuses a
        // service holds while work is in progress.
        var repo = new DownloadRepository(scope.DbPath);
        var states = new[] { DownloadStatus.Probing, DownloadStatus.Downloading, DownloadStatus.Queued, DownloadStatus.Completed };
        foreach (var state in states)
        {
            var item = new DownloadItem { Url = "http://127.0.0.1:1/" + state, FileName = state.ToString(), Status = state };
            item.Segments.Add(new SegmentState { Index = 0, StartByte = 0, EndByte = 99, DownloadedBytes = 40 });
            repo.Upsert(item);
        }

        using var reloaded = new DownloadManagerService(scope.DbPath);
        var items = reloaded.GetAllItems().ToDictionary(x => x.FileName);
        // Probing, Downloading and Queued all come back Paused on load, Completed stays as stored,
        // and the segment's 40 downloaded bytes survive.
        Assert.Equal(DownloadStatus.Paused, items["Probing"].Status);
        Assert.Equal(DownloadStatus.Paused, items["Downloading"].Status);
        Assert.Equal(DownloadStatus.Paused, items["Queued"].Status);
        Assert.Equal(DownloadStatus.Completed, items["Completed"].Status);
        Assert.Equal(40, items["Downloading"].Segments.Single().DownloadedBytes);
    }

    [Fact]
    public void SchedulerStartsPausedWorkAtTheStartTime()
    {
        using var server = new TestServer();
        // Keep clear of a minute change between setting the time and the next tick.
        if (DateTime.Now.Second > 55) Thread.Sleep((61 - DateTime.Now.Second) * 1000);
        using var scope = new ManagerScope(s =>
        {
            s.SchedulerEnabled = true;
            // Start is the current minute and stop is two hours later, so the present time lies
            // inside the window.
            s.ScheduleStartTime = DateTime.Now.ToString("HH:mm");
            s.ScheduleStopTime = DateTime.Now.AddHours(2).ToString("HH:mm");
        });
        var item = scope.Manager.AddDownload(server.Add("night.bin", ManagerScope.RandomBytes(4000)), startImmediately: false);

        // The item was added paused, so it completes only if the scheduler starts it; the wait
        // here is 10 s instead of 60.
        Assert.Equal(DownloadStatus.Completed, scope.WaitFor(item.Id, x => x.Status == DownloadStatus.Completed, 10).Status);
    }
}
