/*
 * Runs the HLS and yt-dlp engines against clips that FFmpeg renders into the scope's folder and
 * the TestServer serves. The HLS test puts a master playlist in front of the generated variant and
 * reaches it through a redirect. The yt-dlp tests probe, download under the default and a given
 * name, and check failures from a missing URL or a missing tool.
 */
using System.Diagnostics;
using System.Text;
using Velritix.Core.Models;
using Xunit;

namespace Velritix.Core.Tests;

/// <summary>The HLS and yt-dlp engines, against media that FFmpeg makes at test time.</summary>
public class MediaJobTests
{
    /// <summary>
    /// Every call feeds FFmpeg two generated inputs, a 3 s 128x96 test pattern at 10 frames per
    /// second and a 3 s sine tone, then the caller's arguments. Stderr is read to the end before
    /// waiting so that a full pipe cannot stall the process, and a non-zero exit fails the test
    /// with that text.
    /// </summary>
    private static void Ffmpeg(params string[] args)
    {
        var psi = new ProcessStartInfo("/usr/bin/ffmpeg") { RedirectStandardError = true };
        foreach (var a in new[] { "-y", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=duration=3:size=128x96:rate=10", "-f", "lavfi", "-i", "sine=duration=3" }.Concat(args))
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
    }

    [Fact]
    public void HlsStreamIsJoinedIntoAnMp4()
    {
        using var server = new TestServer();
        using var scope = new ManagerScope();
        string src = Path.Combine(scope.Dir, "src");
        Directory.CreateDirectory(src);
        // One-second HLS segments with a keyframe every 10 frames, which is one per second at this
        // rate; a list size of 0 keeps every segment in high.m3u8.
        Ffmpeg("-c:v", "libx264", "-g", "10", "-c:a", "aac", "-f", "hls", "-hls_time", "1", "-hls_list_size", "0",
            "-hls_segment_filename", Path.Combine(src, "seg%03d.ts"), Path.Combine(src, "high.m3u8"));
        foreach (var f in Directory.GetFiles(src)) server.Add("live/" + Path.GetFileName(f), File.ReadAllBytes(f));
        // The master's best variant is the real one; the other one does not exist.
        server.Add("live/master.m3u8", Encoding.ASCII.GetBytes(
            "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=200000,RESOLUTION=320x240\nlow/missing.m3u8\n" +
            "#EXT-X-STREAM-INF:BANDWIDTH=900000,RESOLUTION=128x96\nhigh.m3u8\n"));

        // Relative URIs resolve against the address the redirect leads to.
        server.AddRedirect("watch/master.m3u8", "/live/master.m3u8");

        var added = scope.Manager.AddDownload(server.BaseUrl + "/watch/master.m3u8?token=1", segments: 2);
        // The .m3u8 path selects the HLS engine even with a query string.
        Assert.Equal(DownloadEngineType.HlsStream, added.EngineType);
        var item = scope.WaitDone(added);

        Assert.True(item.Status == DownloadStatus.Completed, item.ErrorMessage);
        Assert.Equal(Path.Combine(scope.DownloadDir, "master.mp4"), item.FinalFilePath);
        // An MP4 file has the box type "ftyp" at bytes 4 to 7.
        Assert.Equal("ftyp", Encoding.ASCII.GetString(File.ReadAllBytes(item.FinalFilePath), 4, 4));
        // The per-item temporary folder under hls_tmp is removed after joining.
        Assert.False(Directory.Exists(Path.Combine(AppPaths.DataDirectory, "hls_tmp", item.Id)));
    }

    [Fact]
    public void HlsWithoutFfmpegEndsInError()
    {
        using var server = new TestServer();
        using var scope = new ManagerScope(s => s.FfmpegPath = "/yok/ffmpeg");
        // The playlist is only a header; the missing FFmpeg path ends the job in Error, with
        // FFmpeg named in the message.
        var item = scope.WaitDone(scope.Manager.AddDownload(server.Add("a.m3u8", Encoding.ASCII.GetBytes("#EXTM3U\n"))));

        Assert.Equal(DownloadStatus.Error, item.Status);
        Assert.Contains("FFmpeg", item.ErrorMessage);
    }

    [Fact]
    public async Task YtDlpProbesAndDownloadsALocalClip()
    {
        using var server = new TestServer();
        using var scope = new ManagerScope();
        string clip = Path.Combine(scope.Dir, "clip.mp4");
        Ffmpeg("-c:v", "mpeg4", "-c:a", "aac", clip);
        var body = File.ReadAllBytes(clip);
        string url = server.Add("media/clip.mp4", body, contentType: "video/mp4");

        var probe = await scope.Manager.ProbeMediaAsync(url);
        Assert.True(probe.Ok, probe.Error);
        Assert.Equal("clip", probe.Title);

        var added = scope.Manager.AddDownload(url, startImmediately: false);
        // Added paused, so the engine can be switched to yt-dlp on the returned item before
        // StartOrResume runs it.
        added.EngineType = DownloadEngineType.MediaYtDlp;
        scope.Manager.StartOrResume(added.Id);
        var item = scope.WaitDone(added);

        Assert.True(item.Status == DownloadStatus.Completed, item.ErrorMessage);
        Assert.Equal(Path.Combine(scope.DownloadDir, "clip.mp4"), item.FinalFilePath);
        Assert.Equal("clip.mp4", item.FileName);
        Assert.Equal(body, File.ReadAllBytes(item.FinalFilePath));
        Assert.Equal(body.Length, item.TotalBytes);

        // A given name names the file, with the extension yt-dlp writes; "mkv" gives Matroska.
        var named = scope.Manager.AddDownload(url, "film.mp4", mediaQuality: "mkv", startImmediately: false);
        named.EngineType = DownloadEngineType.MediaYtDlp;
        scope.Manager.StartOrResume(named.Id);
        var mkv = scope.WaitDone(named);

        Assert.True(mkv.Status == DownloadStatus.Completed, mkv.ErrorMessage);
        Assert.Equal(Path.Combine(scope.DownloadDir, "film.mkv"), mkv.FinalFilePath);
        // Matroska files begin with the EBML magic bytes 1A 45 DF A3.
        Assert.Equal(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }, File.ReadAllBytes(mkv.FinalFilePath)[..4]);
    }

    [Fact]
    public async Task YtDlpFailureIsReported()
    {
        using var server = new TestServer();
        using var scope = new ManagerScope();
        var probe = await scope.Manager.ProbeMediaAsync(server.BaseUrl + "/yok.mp4");
        Assert.False(probe.Ok);
        Assert.Contains("404", probe.Error);

        using var noTool = new ManagerScope(s => s.YtDlpPath = "/yok/yt-dlp");
        // A yt-dlp path that does not exist makes the probe fail as well.
        Assert.False((await noTool.Manager.ProbeMediaAsync(server.BaseUrl + "/yok.mp4")).Ok);
    }
}
