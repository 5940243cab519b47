using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Velritix.Core.Models;

namespace Velritix.Core.Engine
{
    /// <summary>
    /// Runs after a download: SHA-256, a Defender scan and ZIP extraction as the settings ask. A
    /// hash mismatch or a threat throws, which ends the item in Error; the rest is written to
    /// PostProcessNote.
    /// </summary>
    public static class PostProcessor
    {
        private const string DefenderPath = @"C:\Program Files\Windows Defender\MpCmdRun.exe";

        public static async Task RunAsync(DownloadItem item, AppSettings settings, CancellationToken ct)
        {
            var notes = new List<string>();
            string file = item.FinalFilePath;

            if (settings.AutoComputeSha256 || !string.IsNullOrWhiteSpace(item.ExpectedSha256))
            {
                await using (var fs = File.OpenRead(file))
                {
                    item.ComputedSha256 = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false)).ToLowerInvariant();
                }
                if (!string.IsNullOrWhiteSpace(item.ExpectedSha256))
                {
                    if (!string.Equals(item.ExpectedSha256.Trim(), item.ComputedSha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException($"SHA-256 uyuşmuyor: beklenen {item.ExpectedSha256.Trim()}, hesaplanan {item.ComputedSha256}");
                    notes.Add("SHA-256 doğrulandı ✓");
                }
                else
                {
                    notes.Add("SHA-256 hesaplandı");
                }
            }

            // The scan comes before extraction, so a flagged archive is never unpacked.
            if (settings.AutoDefenderScan)
            {
                string scanner = AppPaths.FindTool(string.Empty, DefenderPath, "MpCmdRun.exe");
                if (string.IsNullOrEmpty(scanner))
                {
                    notes.Add("Defender bulunamadı, tarama atlandı");
                }
                else
                {
                    var (exitCode, _) = await MediaYtDlpDownloader.RunAsync(scanner,
                        new[] { "-Scan", "-ScanType", "3", "-File", file, "-DisableRemediation" }, _ => { }, ct).ConfigureAwait(false);
                    // MpCmdRun exits with 2 when the scanned file holds a threat.
                    if (exitCode == 2)
                        throw new InvalidOperationException("Defender tehdit buldu: " + Path.GetFileName(file));
                    notes.Add(exitCode == 0 ? "Defender: temiz ✓" : $"Defender taraması tamamlanamadı (kod {exitCode})");
                }
            }

            if (settings.AutoExtractZip && string.Equals(Path.GetExtension(file), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                string target = Path.Combine(Path.GetDirectoryName(file)!, Path.GetFileNameWithoutExtension(file));
                try
                {
                    await Task.Run(() => ZipFile.ExtractToDirectory(file, target, overwriteFiles: true), ct).ConfigureAwait(false);
                    notes.Add("ZIP açıldı → " + target);
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
                {
                    notes.Add("ZIP açılamadı: " + ex.Message);
                }
            }

            item.PostProcessNote = string.Join(" · ", notes);
        }
    }
}
