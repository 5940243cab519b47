/*
 * Collects a new download request: URL, file name, folder, quality, segment count, expected
 * SHA-256, and whether to start now or queue it. The constructor seeds the fields from the
 * manager's settings, then takes an initial URL or an http/https URL found on the clipboard and
 * schedules a probe for when the window loads. Each URL edit reclassifies the engine type locally.
 * Probes ask the manager for media or HTTP metadata, and each new probe cancels the previous one
 * through _probeCts. The Result properties read the controls live, so the caller reads them after
 * ShowDialog returns true.
 */
using System;
using System.Threading;
using System.Windows;
using Velritix.Core.Engine;
using Velritix.Core.Models;

namespace Velritix.App.Dialogs;

public partial class NewDownloadDialog : Window
{
    private readonly DownloadManagerService _manager;
    /// <summary>
    /// Holds the latest probe's token source. RunProbeAsync cancels the previous one before
    /// creating a new one, and Cancel_Click cancels the current one.
    /// </summary>
    private CancellationTokenSource? _probeCts;

    public string ResultUrl => UrlBox.Text.Trim();
    public string ResultFileName => FileNameBox.Text.Trim();
    public string ResultSaveDir => SaveDirBox.Text.Trim();
    /// <summary>
    /// Uses the selected item's Tag, or "best" when nothing is selected or the item has no Tag.
    /// </summary>
    public string ResultQuality => (QualityCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "best";
    /// <summary>
    /// Parses the selected Tag, so Tag "16" gives 16, while no selection or a non-integer Tag gives
    /// 8.
    /// </summary>
    public int ResultSegments => int.TryParse((SegmentCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString(), out int val) ? val : 8;
    public string ResultExpectedSha256 => ShaBox.Text.Trim();
    /// <summary>
    /// Changed only by the two confirm buttons; QueueLater_Click sets it to false.
    /// </summary>
    public bool StartImmediately { get; private set; } = true;

    public NewDownloadDialog(DownloadManagerService manager, string initialUrl = "", string initialQuality = "")
    {
        InitializeComponent();
        _manager = manager;

        // Load defaults snapshot once.
        SaveDirBox.Text = manager.Settings.DefaultDownloadDirectory;
        AutoClipChk.IsChecked = manager.Settings.MonitorClipboard;

        // Tags are compared with the setting formatted as a string. If none matches, the selection
        // set in XAML stays.
        foreach (System.Windows.Controls.ComboBoxItem item in SegmentCombo.Items)
        {
            string? tag = item.Tag?.ToString();
            if (tag == manager.Settings.DefaultSegmentCount.ToString())
            {
                SegmentCombo.SelectedItem = item;
                break;
            }
        }

        if (!string.IsNullOrWhiteSpace(initialQuality))
        {
            // The match ignores case, and an unknown quality leaves the default item selected.
            foreach (System.Windows.Controls.ComboBoxItem item in QualityCombo.Items)
            {
                if (string.Equals(item.Tag?.ToString(), initialQuality, StringComparison.OrdinalIgnoreCase))
                {
                    QualityCombo.SelectedItem = item;
                    break;
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(initialUrl))
        {
            UrlBox.Text = initialUrl.Trim();
            // The probe is deferred to Loaded so it runs once the window is shown. The discard
            // starts it without awaiting. Setting UrlBox.Text here already triggers
            // UrlBox_TextChanged.
            Loaded += (_, _) => _ = RunProbeAsync();
        }
        else
        {
            // Clipboard detection
            try
            {
                // The clipboard is used only when no initial URL was passed, and only when its
                // trimmed text is an absolute http or https URL.
                if (System.Windows.Clipboard.ContainsText())
                {
                    string text = System.Windows.Clipboard.GetText()?.Trim() ?? "";
                    if (System.Uri.TryCreate(text, System.UriKind.Absolute, out Uri? uriRes))
                    {
                        if (uriRes.Scheme == Uri.UriSchemeHttp || uriRes.Scheme == Uri.UriSchemeHttps)
                        {
                            UrlBox.Text = text;
                            Loaded += (_, _) => _ = RunProbeAsync();
                        }
                    }
                }
            }
            catch { /* clipboard erişimi yoksa sessizce geç */ }
        }
    }

    private void UrlBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Runs on every keystroke and only classifies the URL, without network access. Quality
        // stays enabled for every type except DirectHttp.
        var type = UrlInspector.DetectEngine(UrlBox.Text.Trim());
        QualityCombo.IsEnabled = type != DownloadEngineType.DirectHttp;
        
        ProbeInfoText.Text = type switch
        {
            DownloadEngineType.MediaYtDlp => "🎬 Medya/YouTube algılandı — 4K/MP4/MKV/MP3 kalitesini seçebilirsiniz.",
            DownloadEngineType.HlsStream => "📡 HLS (.m3u8) akışı algılandı — paralel indirilip MP4/MKV olarak birleştirilir.",
            _ => "⚡ Doğrudan dosya linki — Çok parçalı HTTP/2 motoru kullanılacak."
        };
    }

    private async void ProbeBtn_Click(object sender, RoutedEventArgs e)
    {
        await RunProbeAsync().ConfigureAwait(true);
    }

    private async System.Threading.Tasks.Task RunProbeAsync()
    {
        string url = UrlBox.Text.Trim();
        // A non-absolute URL returns at once, leaving the info text and the button unchanged.
        if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out _)) return;

        // If the manager honours the token, the earlier probe ends with
        // OperationCanceledException, which is swallowed below, instead of writing its result over
        // this one.
        _probeCts?.Cancel();
        _probeCts = new CancellationTokenSource();
        var token = _probeCts.Token;

        ProbeBtn.IsEnabled = false;
        ProbeInfoText.Text = "Sunucudan dosya / medya bilgisi alınıyor...";

        try
        {
            // Only MediaYtDlp and DirectHttp are probed. Any other type, such as HlsStream, keeps
            // the "fetching" text set above.
            var type = UrlInspector.DetectEngine(url);
            if (type == DownloadEngineType.MediaYtDlp)
            {
                var probe = await _manager.ProbeMediaAsync(url, token).ConfigureAwait(true);
                if (probe.Ok)
                {
                    // A name the user already entered is not replaced. SanitizeFileName receives
                    // "dosya" as its fallback name.
                    if (string.IsNullOrWhiteSpace(FileNameBox.Text))
                    {
                        FileNameBox.Text = UrlInspector.SanitizeFileName(probe.Title, "dosya");
                    }
                    // Duration uses mm:ss, with the full hours in front from one hour on; 3725 seconds
                    // shows as "1:02:05".
                    var duration = TimeSpan.FromSeconds(probe.DurationSeconds);
                    string durationStr = probe.DurationSeconds > 0 ? $" · Süre: {(duration.TotalHours >= 1 ? (int)duration.TotalHours + ":" : "")}{duration:mm\\:ss}" : "";
                    ProbeInfoText.Text = "✓ " + probe.Title + durationStr;
                }
                else
                {
                    ProbeInfoText.Text = "ℹ Ön izleme alınamadı; indirme başlatıldığında doğrudan çekilecek.";
                }
            }
            else if (type == DownloadEngineType.DirectHttp)
            {
                // The three extra arguments are passed as empty strings.
                var probe = await _manager.ProbeHttpAsync(url, "", "", "", token).ConfigureAwait(true);
                if (probe.Ok)
                {
                    if (string.IsNullOrWhiteSpace(FileNameBox.Text) && !string.IsNullOrWhiteSpace(probe.FileName))
                    {
                        FileNameBox.Text = probe.FileName;
                    }
                    // A ContentLength of zero or less is shown as an unknown size.
                    string sizeStr = probe.ContentLength > 0 ? UrlInspector.FormatBytes(probe.ContentLength) : "Boyut bilinmiyor";
                    string rangeStr = probe.SupportsRange ? "Çok parçalı & Duraklatma destekli ✓" : "Tek akış";
                    ProbeInfoText.Text = $"✓ {sizeStr} · {rangeStr}";
                }
                else
                {
                    ProbeInfoText.Text = "⚠ Ön kontrol: " + probe.Error;
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            ProbeBtn.IsEnabled = true;
        }
    }

    private void BrowseDir_Click(object sender, RoutedEventArgs e)
    {
        // The WinForms folder picker opens at the current text and is disposed by the using
        // declaration. Cancelling it keeps the old path.
        using var fbd = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "İndirme klasörünü seçin",
            SelectedPath = SaveDirBox.Text
        };
        if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            SaveDirBox.Text = fbd.SelectedPath;
        }
    }

    private bool ValidateInput()
    {
        // Only the URL is checked, so the file name, folder and SHA-256 may be empty.
        if (!System.Uri.TryCreate(ResultUrl, System.UriKind.Absolute, out var u) ||
            (u.Scheme != System.Uri.UriSchemeHttp && u.Scheme != System.Uri.UriSchemeHttps))
        {
            System.Windows.MessageBox.Show(this, "Lütfen geçerli bir http:// veya https:// bağlantısı girin.",
                                           "Geçersiz URL", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    private void StartNow_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateInput()) return;
        StartImmediately = true;
        DialogResult = true;
    }

    private void QueueLater_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateInput()) return;
        StartImmediately = false;
        DialogResult = true;
    }

    private void AutoClipChk_Changed(object sender, RoutedEventArgs e)
    {
        // Setting IsChecked in the constructor raises this handler before load, and this guard
        // skips that case. Later changes are saved at once, even if the dialog is then cancelled.
        if (!IsLoaded) return;
        _manager.Settings.MonitorClipboard = AutoClipChk.IsChecked == true;
        _manager.UpdateSettings(_manager.Settings);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancels any running probe before the window closes with false.
        _probeCts?.Cancel();
        DialogResult = false;
    }
}
