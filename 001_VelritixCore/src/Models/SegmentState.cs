namespace Velritix.Core.Models;

/// <summary>
/// Parçalı indirme motorunda segment durum bilgisi.
/// </summary>
public sealed class SegmentState
{
    public int Index { get; set; }
    public long StartByte { get; set; }
    public long EndByte { get; set; }
    public long DownloadedBytes { get; set; } = 0;
    public SegmentStatus Status { get; set; }

    /// <summary>
    /// EndByte is inclusive, so bytes 0..99 give a length of 100; an inverted range gives 0.
    /// </summary>
    public long TotalLength => EndByte < StartByte ? 0 : (EndByte - StartByte + 1);
    /// <summary>
    /// Resume position is StartByte plus bytes already written, e.g. 1000 + 250 = 1250.
    /// </summary>
    public long CurrentOffset => StartByte + DownloadedBytes;

    /// <summary>Segmentin henüz indirilmemiş kalan byte sayısı.</summary>
    public long RemainingBytes => Math.Max(0, TotalLength - DownloadedBytes);

    /// <summary>Segmentin yüzde olarak tamamlanma oranı.</summary>
    public double ProgressPercent => TotalLength > 0
        ? Math.Min(100.0, DownloadedBytes * 100.0 / TotalLength)
        : 0;
}
