using System.Diagnostics;
using Velritix.Core.Engine;
using Velritix.Core.Models;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Velritix.Core.Tests;

/// <summary>
/// A DownloadManagerService on a temporary database and download folder, with settings reset
/// (they live in the test output's portable data folder, shared by every test).
/// </summary>
public sealed class ManagerScope : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("velritix-").FullName;
    public string DownloadDir => Path.Combine(Dir, "downloads");
    public string DbPath => Path.Combine(Dir, "test.db");
    public DownloadManagerService Manager { get; }

    public ManagerScope(Action<AppSettings>? configure = null)
    {
        Manager = new DownloadManagerService(DbPath);
        var settings = new AppSettings
        {
            DefaultDownloadDirectory = DownloadDir,
            AutoComputeSha256 = false,
            YtDlpPath = "/usr/bin/yt-dlp",
            FfmpegPath = "/usr/bin/ffmpeg"
        };
        configure?.Invoke(settings);
        Manager.UpdateSettings(settings);
    }

    public static byte[] RandomBytes(int length)
    {
        var data = new byte[length];
        new Random(length).NextBytes(data);
        return data;
    }

    /// <summary>Polls the item until the condition holds; fails with its last state on timeout.</summary>
    public DownloadItem WaitFor(string id, Func<DownloadItem, bool> condition, int timeoutSec = 60)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            var item = Manager.GetAllItems().Single(x => x.Id == id);
            if (condition(item)) return item;
            if (sw.Elapsed.TotalSeconds > timeoutSec)
                throw new TimeoutException($"{item.FileName}: {item.Status} / {item.StatusDetail} / {item.ErrorMessage}");
            Thread.Sleep(50);
        }
    }

    public DownloadItem WaitDone(DownloadItem item) =>
        WaitFor(item.Id, x => x.Status is DownloadStatus.Completed or DownloadStatus.Error or DownloadStatus.Cancelled);

    public void Dispose()
    {
        Manager.Dispose();
        try { Directory.Delete(Dir, true); } catch { }
    }
}
