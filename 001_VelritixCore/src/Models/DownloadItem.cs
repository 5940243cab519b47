/*
 * Describes one download job: its source URL, target paths, engine, progress counters, segment
 * states and request headers. DetectCategory classifies a job by engine first, then by the
 * extension of the URL or name with the query string removed. GetCategoryFolderName gives the
 * subfolder name that AppSettings.ResolveSaveDirectory appends.
 */
using System.Xml.Serialization;

namespace Velritix.Core.Models;

/// <summary>
/// İndirme görevi — bir URL, kaydedilecek dosya ve parçalı indirme bilgilerini taşır.
/// </summary>
public sealed class DownloadItem
{
    /// <summary>
    /// Keeps the first 12 of the 32 hyphen-free hex characters of a new GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string Url { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string SaveDirectory { get; set; } = AppPaths.DefaultUserDownloadsDirectory;
    public string FinalFilePath { get; set; } = string.Empty;

    /// <summary>
    /// İndirme için TAM ANLIK artifact yolu (<c>FinalFilePath + ".kdmpart"</c>).
    /// </summary>
    public string PartFilePath
    {
        get
        {
            // Stays empty until FinalFilePath is set; C:\d\a.zip gives C:\d\a.zip.kdmpart.
            return !string.IsNullOrWhiteSpace(FinalFilePath)
                ? FinalFilePath + ".kdmpart"
                : string.Empty;
        }
    }

    /// <summary>
    /// İndirme kategorisi (otomatik uzantı algılama ile).
    /// DetectCategory() statik yardımcı olarak kullanılır.
    /// </summary>
    public DownloadCategory Category { get; set; }

    public DownloadEngineType EngineType { get; set; }
    public DownloadStatus Status { get; set; }

    public long TotalBytes { get; set; }
    public long DownloadedBytes { get; set; }
    public double ProgressPercent { get; set; }
    public double SpeedBytesPerSec { get; set; }
    public string StatusDetail { get; set; } = string.Empty;
    public double EtaSeconds { get; set; } = -1;

    public int SegmentCount { get; set; } = 8;
    public bool SupportsRange { get; set; } = false;
    public DateTime? CompletedAt { get; set; }
    public string ETag { get; set; } = string.Empty;
    public string LastModified { get; set; } = string.Empty;

    public string MediaQuality { get; set; } = "best";
    public string QueueName { get; set; } = "Ana Kuyruk";
    public string ExpectedSha256 { get; set; } = string.Empty;
    public string ComputedSha256 { get; set; } = string.Empty;
    public string PostProcessNote { get; set; } = string.Empty;

    public string Cookies { get; set; } = string.Empty;
    public string Referer { get; set; } = string.Empty;
    public string UserAgent { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public List<SegmentState> Segments { get; set; } = new();

    /// <summary>
    /// URL'den dosya uzantısına göre otomatik kategori algılar.
    ///  .mp4, .mkv, .webm ...✔ Videolar
    /// .mp3, .flac, .wav ... ✔ Muzik
    /// .zip, .rar, .7z ... ✔ Sikistirilmis
    /// .pdf, .doc, .docx ... ✔ Belgeler
    /// .exe, .msi, .apk ... ✔ Programlar
    /// Bilinmeyen ✔ Genel
    /// </summary>
    public static DownloadCategory DetectCategory(string fileNameOrUrl, DownloadEngineType engineType, string mediaQuality)
    {
        if (engineType == DownloadEngineType.MediaYtDlp)
        {
            // Only the exact lowercase values mp3, m4a and wav count as audio; any other quality,
            // including "best", counts as video.
            bool isAudio = mediaQuality == "mp3" || mediaQuality == "m4a" || mediaQuality == "wav";
            return isAudio ? DownloadCategory.Muzik : DownloadCategory.Videolar;
        }
        if (engineType == DownloadEngineType.HlsStream)
        {
            return DownloadCategory.Videolar;
        }
        string ext = string.Empty;
        try
        {
            // Dropping the query turns "file.zip?x=1" into ".zip". A fragment is kept, so
            // "a.pdf#p2" gives ".pdf#p2" and falls to Genel. Null input throws here and also
            // yields Genel.
            string plainUrl = fileNameOrUrl.Split('?')[0];
            ext = Path.GetExtension(plainUrl).ToLowerInvariant();
        }
        catch { }
        return ext switch
        {
            ".mp4" or ".mkv" or ".webm" or ".avi" or ".mov" or ".flv" or ".m4v" or ".ts" or ".wmv" => DownloadCategory.Videolar,
            ".mp3" or ".m4a" or ".wav" or ".flac" or ".ogg" or ".aac" or ".opus" or ".wma" => DownloadCategory.Muzik,
            ".zip" or ".rar" or ".7z" or ".tar" or ".gz" or ".xz" or ".bz2" or ".iso" => DownloadCategory.Sikistirilmis,
            ".pdf" or ".doc" or ".docx" or ".xls" or ".xlsx" or ".ppt" or ".pptx" or ".txt" or ".epub" or ".csv" => DownloadCategory.Belgeler,
            ".exe" or ".msi" or ".msix" or ".bat" or ".ps1" or ".apk" or ".dmg" or ".deb" => DownloadCategory.Programlar,
            _ => DownloadCategory.Genel
        };
    }

    public static string GetCategoryFolderName(DownloadCategory cat)
    {
        // Known categories map to folder names equal to their member names; any other value maps
        // to Genel.
        return cat switch {
            DownloadCategory.Videolar => "Videolar",
            DownloadCategory.Muzik => "Muzik",
            DownloadCategory.Sikistirilmis => "Sikistirilmis",
            DownloadCategory.Belgeler => "Belgeler",
            DownloadCategory.Programlar => "Programlar",
            _ => "Genel"
        };
    }
}
