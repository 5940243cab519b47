/*
 * Holds user preferences with their defaults set at construction and decides where a download is
 * saved. ResolveSaveDirectory uses a non-blank override first, then DefaultDownloadDirectory, then
 * the user downloads path. It adds a category subfolder only when no override was given and tries
 * to create the result.
 */
using System.Xml.Serialization;

namespace Velritix.Core.Models;

/// <summary>
/// VELRITIX uygulama ayarları.
/// </summary>
public sealed class AppSettings
{
    public string DefaultDownloadDirectory { get; set; } = AppPaths.DefaultUserDownloadsDirectory;
    public int MaxConcurrentDownloads { get; set; } = 3;
    public int DefaultSegmentCount { get; set; } = 8;
    public bool DarkTheme { get; set; } = true;
    public string ThemePreset { get; set; } = "ModernKoyu";
    public string AccentHex { get; set; } = string.Empty;
    public bool MonitorClipboard { get; set; } = true;
    public bool MinimizeToTrayOnClose { get; set; } = true;
    public bool AutoComputeSha256 { get; set; } = true;
    public string ScheduleStartTime { get; set; } = "02:00";
    public string ScheduleStopTime { get; set; } = "07:00";
    public string PythonPath { get; set; } = string.Empty;
    public string YtDlpPath { get; set; } = string.Empty;
    public string FfmpegPath { get; set; } = string.Empty;
    public string NodePath { get; set; } = string.Empty;

    public bool UseCategorySubfolders { get; set; } = false;
    public int GlobalSpeedLimitKBps { get; set; } = 0;
    public bool ShowDropTargetOnStart { get; set; } = false;
    public bool StartWithWindows { get; set; } = false;
    public bool AutoExtractZip { get; set; } = false;
    public bool AutoDefenderScan { get; set; } = false;
    public bool SchedulerEnabled { get; set; } = false;
    public PostQueueAction PostQueueAction { get; set; } = PostQueueAction.None;

    public string ResolveSaveDirectory(DownloadCategory category, string? customOverride = null)
    {
        string baseDir = !string.IsNullOrWhiteSpace(customOverride)
            ? customOverride
            : (string.IsNullOrWhiteSpace(DefaultDownloadDirectory)
                ? AppPaths.DefaultUserDownloadsDirectory
                : DefaultDownloadDirectory);

        // An override is used as given: with subfolders on, a video goes to the default
        // directory's Videolar folder, but an override path gets no subfolder.
        if (UseCategorySubfolders && string.IsNullOrWhiteSpace(customOverride))
        {
            baseDir = System.IO.Path.Combine(baseDir, DownloadItem.GetCategoryFolderName(category));
        }

        // Creation errors are swallowed, so the returned directory may not exist.
        try { System.IO.Directory.CreateDirectory(baseDir); } catch { }
        return baseDir;
    }
}
