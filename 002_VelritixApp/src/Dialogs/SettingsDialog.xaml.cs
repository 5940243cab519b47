/*
 * Edits a copy of the application settings in a modal WPF window. The constructor copies the
 * passed AppSettings into ResultSettings, fills the controls from that copy and shows which
 * external tools are detected. Save reads the controls back into ResultSettings, parsing and
 * clamping numbers and applying the start-with-Windows choice at once, then sets DialogResult to
 * true. Cancel sets it to false, so callers should read ResultSettings only when ShowDialog
 * returns true.
 */
using System;
using System.Windows;
using Velritix.App.Services;
using Velritix.Core;
using Velritix.Core.Models;
using WinForms = System.Windows.Forms;

namespace Velritix.App.Dialogs;

public partial class SettingsDialog : Window
{
    /// <summary>
    /// Separate object from the one passed in, so edits never touch the caller's settings until the
    /// caller takes this result.
    /// </summary>
    public AppSettings ResultSettings { get; }

    public SettingsDialog(AppSettings current)
    {
        InitializeComponent();
        // DarkTheme, ThemePreset, AccentHex and PythonPath have no control in this dialog, so they
        // pass through to the result unchanged.
        ResultSettings = new AppSettings
        {
            DefaultDownloadDirectory = current.DefaultDownloadDirectory,
            UseCategorySubfolders = current.UseCategorySubfolders,
            MaxConcurrentDownloads = current.MaxConcurrentDownloads,
            DefaultSegmentCount = current.DefaultSegmentCount,
            GlobalSpeedLimitKBps = current.GlobalSpeedLimitKBps,
            DarkTheme = current.DarkTheme,
            ThemePreset = current.ThemePreset,
            AccentHex = current.AccentHex,
            MonitorClipboard = current.MonitorClipboard,
            ShowDropTargetOnStart = current.ShowDropTargetOnStart,
            MinimizeToTrayOnClose = current.MinimizeToTrayOnClose,
            StartWithWindows = current.StartWithWindows,
            AutoComputeSha256 = current.AutoComputeSha256,
            AutoExtractZip = current.AutoExtractZip,
            AutoDefenderScan = current.AutoDefenderScan,
            SchedulerEnabled = current.SchedulerEnabled,
            ScheduleStartTime = current.ScheduleStartTime,
            ScheduleStopTime = current.ScheduleStopTime,
            PostQueueAction = current.PostQueueAction,
            PythonPath = current.PythonPath,
            YtDlpPath = current.YtDlpPath,
            FfmpegPath = current.FfmpegPath,
            NodePath = current.NodePath
        };
        DefaultDirBox.Text = ResultSettings.DefaultDownloadDirectory;
        CategoryFoldersChk.IsChecked = ResultSettings.UseCategorySubfolders;
        MaxConcBox.Text = ResultSettings.MaxConcurrentDownloads.ToString();
        DefaultSegsBox.Text = ResultSettings.DefaultSegmentCount.ToString();
        SpeedLimitBox.Text = ResultSettings.GlobalSpeedLimitKBps.ToString();
        ClipboardChk.IsChecked = ResultSettings.MonitorClipboard;
        DropTargetChk.IsChecked = ResultSettings.ShowDropTargetOnStart;
        TrayOnCloseChk.IsChecked = ResultSettings.MinimizeToTrayOnClose;
        StartWinChk.IsChecked = ResultSettings.StartWithWindows;
        AutoShaChk.IsChecked = ResultSettings.AutoComputeSha256;
        AutoZipChk.IsChecked = ResultSettings.AutoExtractZip;
        AutoDefenderChk.IsChecked = ResultSettings.AutoDefenderScan;
        SchedulerChk.IsChecked = ResultSettings.SchedulerEnabled;
        StartTimeBox.Text = ResultSettings.ScheduleStartTime;
        StopTimeBox.Text = ResultSettings.ScheduleStopTime;
        // The combo index is the enum's numeric value, so the combo items must stay in
        // PostQueueAction order.
        PostQueueCombo.SelectedIndex = (int)ResultSettings.PostQueueAction;
        YtDlpBox.Text = ResultSettings.YtDlpPath;
        FfmpegBox.Text = ResultSettings.FfmpegPath;
        NodeBox.Text = ResultSettings.NodePath;
        RefreshToolDetection();
    }

    private void RefreshToolDetection()
    {
        // The current text of each path box is handed to its detector; a null or empty result is
        // shown as "Bulunamadı" below.
        var ytd = AppPaths.DetectYtDlp(YtDlpBox.Text);
        var ff = AppPaths.DetectFfmpeg(FfmpegBox.Text);
        var node = AppPaths.DetectNode(NodeBox.Text);
        DetectedToolsText.Text =
            $"yt-dlp : {(string.IsNullOrEmpty(ytd) ? "Bulunamadı" : ytd)}\n" +
            $"FFmpeg : {(string.IsNullOrEmpty(ff) ? "Bulunamadı" : ff)}\n" +
            $"Node.js: {(string.IsNullOrEmpty(node) ? "Bulunamadı" : node)}\n" +
            $"Veri   : {AppPaths.DataDirectory}";
    }

    private void BrowseDir_Click(object sender, RoutedEventArgs e)
    {
        // The browser opens at the current box text; if it is cancelled, the box keeps its old
        // value.
        using var dlg = new WinForms.FolderBrowserDialog { SelectedPath = DefaultDirBox.Text };
        if (dlg.ShowDialog() == WinForms.DialogResult.OK)
            DefaultDirBox.Text = dlg.SelectedPath;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only input falls back to AppPaths.DefaultUserDownloadsDirectory
        // instead of storing an empty path.
        ResultSettings.DefaultDownloadDirectory = string.IsNullOrWhiteSpace(DefaultDirBox.Text)
            ? AppPaths.DefaultUserDownloadsDirectory
            : DefaultDirBox.Text.Trim();
        ResultSettings.UseCategorySubfolders = CategoryFoldersChk.IsChecked == true;
        // Parsed values are clamped to 1..10, so "25" becomes 10 and "0" becomes 1, while
        // unparsable text such as "abc" gives 3.
        ResultSettings.MaxConcurrentDownloads = int.TryParse(MaxConcBox.Text, out var mc)
            ? Math.Clamp(mc, 1, 10) : 3;
        // Same pattern with range 1..32 and fallback 8, so "64" becomes 32.
        ResultSettings.DefaultSegmentCount = int.TryParse(DefaultSegsBox.Text, out var dsc)
            ? Math.Clamp(dsc, 1, 32) : 8;
        // Negative input becomes 0, and unparsable text also gives 0.
        ResultSettings.GlobalSpeedLimitKBps = int.TryParse(SpeedLimitBox.Text, out var sl)
            ? Math.Max(0, sl) : 0;
        ResultSettings.MonitorClipboard = ClipboardChk.IsChecked == true;
        ResultSettings.ShowDropTargetOnStart = DropTargetChk.IsChecked == true;
        ResultSettings.MinimizeToTrayOnClose = TrayOnCloseChk.IsChecked == true;
        ResultSettings.StartWithWindows = StartWinChk.IsChecked == true;
        // The startup registration is applied here as a side effect of Save, before the dialog
        // returns, not by the caller.
        StartupManager.SetStartWithWindows(ResultSettings.StartWithWindows);
        ResultSettings.AutoComputeSha256 = AutoShaChk.IsChecked == true;
        ResultSettings.AutoExtractZip = AutoZipChk.IsChecked == true;
        ResultSettings.AutoDefenderScan = AutoDefenderChk.IsChecked == true;
        ResultSettings.SchedulerEnabled = SchedulerChk.IsChecked == true;
        // Schedule times are only trimmed and are not validated as times here.
        ResultSettings.ScheduleStartTime = StartTimeBox.Text.Trim();
        ResultSettings.ScheduleStopTime = StopTimeBox.Text.Trim();
        // A SelectedIndex of -1 (nothing selected) clamps to 0, and anything above 2 clamps to 2,
        // keeping the cast within three enum values.
        ResultSettings.PostQueueAction = (PostQueueAction)Math.Clamp(PostQueueCombo.SelectedIndex, 0, 2);
        ResultSettings.YtDlpPath = YtDlpBox.Text.Trim();
        ResultSettings.FfmpegPath = FfmpegBox.Text.Trim();
        ResultSettings.NodePath = NodeBox.Text.Trim();
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>
    /// Cancel leaves ResultSettings as the constructor's copy, but a false result tells the caller
    /// to ignore it.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
