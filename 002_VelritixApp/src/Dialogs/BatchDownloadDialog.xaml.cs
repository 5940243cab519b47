using System.Collections.Generic;
using System.Windows;
using Velritix.Core.Engine;

namespace Velritix.App.Dialogs;

public partial class BatchDownloadDialog : Window
{
    public List<string> ExpandedUrls { get; private set; } = new();
    public string ResultSaveDir => SaveDirBox.Text.Trim();
    /// <summary>
    /// Falls back to "best" when no item is selected or it has no Tag.
    /// </summary>
    public string ResultQuality => (QualityCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "best";
    public bool StartImmediately { get; private set; } = true;

    public BatchDownloadDialog(string defaultDir)
    {
        InitializeComponent();
        SaveDirBox.Text = defaultDir;
    }

    private void PatternBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        CountText.Text = $"{BatchUrlExpander.ExpandInput(PatternBox.Text).Count} bağlantı";
    }

    private void BrowseDir_Click(object sender, RoutedEventArgs e)
    {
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

    /// <summary>
    /// Expands the box once more and closes only when it gives at least one URL.
    /// </summary>
    private void Finish(bool startImmediately)
    {
        ExpandedUrls = BatchUrlExpander.ExpandInput(PatternBox.Text);
        if (ExpandedUrls.Count == 0)
        {
            MessageBox.Show(this, "Geçerli bir http:// veya https:// bağlantısı bulunamadı. Her satıra bir URL ya da desen girin.",
                            "Toplu İndirme", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        StartImmediately = startImmediately;
        DialogResult = true;
    }

    private void StartNow_Click(object sender, RoutedEventArgs e) => Finish(true);

    private void QueueLater_Click(object sender, RoutedEventArgs e) => Finish(false);

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
