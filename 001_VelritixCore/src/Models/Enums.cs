namespace Velritix.Core.Models;

public enum DownloadCategory
{
    Genel,
    Videolar,
    Muzik,
    Sikistirilmis,
    Belgeler,
    Programlar
}

public enum DownloadEngineType
{
    DirectHttp,
    HlsStream,
    MediaYtDlp
}

/// <summary>
/// The order matters: the code compares with <c>&lt; Paused</c> and <c>&lt; Completed</c>, so every
/// unfinished state stands before them.
/// </summary>
public enum DownloadStatus
{
    Pending,
    Probing,
    Queued,
    Downloading,
    PostProcessing,
    Paused,
    Completed,
    Error,
    Cancelled
}

public enum SegmentStatus
{
    Pending,
    Downloading,
    Done,
    Error
}

/// <summary>SettingsDialog casts its combo index 0..2 to these values.</summary>
public enum PostQueueAction
{
    None,
    Sleep,
    Shutdown
}

public enum LicenseEdition
{
    Unlicensed,
    Demo,
    Pro,
    Lifetime
}
