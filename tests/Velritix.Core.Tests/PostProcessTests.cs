/*
 * Checks what runs after a download finishes: comparison with an expected SHA-256, ZIP unpacking
 * and the Defender scan. The two ZIP tests put a stubs folder first on PATH and build archives in
 * memory. One holds a plain text entry; the other holds the EICAR test string, which must fail the
 * job and stop extraction.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Velritix.Core.Models;
using Xunit;

namespace Velritix.Core.Tests;

public class PostProcessTests
{
    [Fact]
    public void ExpectedSha256IsCheckedCaseBlind()
    {
        using var server = new TestServer();
        using var scope = new ManagerScope();
        var body = ManagerScope.RandomBytes(40_000);
        // Convert.ToHexString returns upper case. The expected hash is given in upper case and the
        // computed one is compared in lower case, so matching ignores case.
        string hash = Convert.ToHexString(SHA256.HashData(body));

        var good = scope.WaitDone(scope.Manager.AddDownload(server.Add("good.bin", body), expectedSha256: hash.ToUpperInvariant()));
        Assert.Equal(DownloadStatus.Completed, good.Status);
        Assert.Equal(hash.ToLowerInvariant(), good.ComputedSha256);
        Assert.Equal(good.PostProcessNote, good.StatusDetail);

        var bad = scope.WaitDone(scope.Manager.AddDownload(server.Add("bad.bin", body), expectedSha256: new string('0', 64)));
        Assert.Equal(DownloadStatus.Error, bad.Status);
        Assert.Contains("SHA-256", bad.ErrorMessage);
    }

    [Fact]
    public void ZipIsExtractedAndCleanFileScanned()
    {
        // Programs looked up through PATH are found in the stubs folder before anywhere else.
        Environment.SetEnvironmentVariable("PATH", StubsDir() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        using var server = new TestServer();
        using var scope = new ManagerScope(s => { s.AutoExtractZip = true; s.AutoDefenderScan = true; });
        var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposing the
        // archive first writes its central directory before ToArray is called.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(archive.CreateEntry("icerik/okubeni.txt").Open()))
            writer.Write("merhaba");

        var item = scope.WaitDone(scope.Manager.AddDownload(server.Add("paket.zip", zip.ToArray())));

        Assert.Equal(DownloadStatus.Completed, item.Status);
        // The archive unpacks into a folder named after it without .zip, keeping the entry's own
        // subfolder.
        Assert.Equal("merhaba", File.ReadAllText(Path.Combine(scope.DownloadDir, "paket", "icerik", "okubeni.txt")));
        Assert.Contains("Defender: temiz", item.StatusDetail);
    }

    [Fact]
    public void FlaggedZipEndsInErrorAndIsNotUnpacked()
    {
        Environment.SetEnvironmentVariable("PATH", StubsDir() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        using var server = new TestServer();
        using var scope = new ManagerScope(s => { s.AutoExtractZip = true; s.AutoDefenderScan = true; });
        string eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR" + "-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(archive.CreateEntry("eicar.com", CompressionLevel.NoCompression).Open()))
            writer.Write(eicar);

        var item = scope.WaitDone(scope.Manager.AddDownload(server.Add("supheli.zip", zip.ToArray())));

        Assert.Equal(DownloadStatus.Error, item.Status);
        Assert.Contains("Defender", item.ErrorMessage);
        Assert.False(Directory.Exists(Path.Combine(scope.DownloadDir, "supheli")));
    }

    private static string StubsDir()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs");
    }
}
