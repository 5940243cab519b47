/*
 * A WPF window that shows, activates and removes the product license through a
 * BrisadexLicenseService. The constructor records whether activation is mandatory, which relabels
 * the close button and the title, then calls RefreshStatus. RefreshStatus runs again after each
 * successful activation or removal: it re-reads status from the service and redraws texts, colours
 * and button visibility. During activation the input controls are locked while the service's async
 * call runs, and a finally block restores them. In mandatory mode the dialog returns true only
 * once the service reports a license that is both valid and activated.
 */
using System;
using System.Windows;
using Velritix.Core.Licensing;

namespace Velritix.App.Dialogs;

public partial class LicenseDialog : Window
{
    private readonly BrisadexLicenseService _service;
    /// <summary>
    /// When true, the remove button stays hidden, and closing returns false unless the service
    /// reports a valid, activated license.
    /// </summary>
    private readonly bool _requireActivation;
    /// <summary>
    /// Set only by Remove_Click and never reset, so it stays true even if a new key is activated
    /// later in the same dialog.
    /// </summary>
    public bool LicenseRemoved { get; private set; }
    /// <summary>
    /// Cached from the last status read so that the copy button copies the same value the window
    /// shows.
    /// </summary>
    private string _machineId = string.Empty;

    public LicenseDialog(BrisadexLicenseService service, bool requireActivation = false)
    {
        InitializeComponent();
        _service = service;
        _requireActivation = requireActivation;
        
        if (requireActivation)
        {
            CloseBtn.Content = "Çıkış";
            Title = "Aktivasyon Gerekli — DalleVia";
        }
        
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        var status = _service.GetCurrentStatus();
        _machineId = status.MachineId;
        StatusTitle.Text = status.StatusText;
        StatusTitle.Foreground = status.IsActivated 
            ? (System.Windows.Media.Brush)FindResource("SuccessBrush") 
            : (System.Windows.Media.Brush)FindResource("AccentBrush");

        OwnerText.Text = status.IsActivated 
            ? "Lisans Sahibi: " + status.OwnerName + (string.IsNullOrWhiteSpace(status.Email) ? "" : " (" + status.Email + ")")
            : "Satın aldığınız tek kullanımlık lisans kodunu (VELRITIX-XXXX-XXXX-XXXX) aşağıya girip Etkinleştir'e basın. Çevrimdışı anahtar gerekiyorsa yukarıdaki Cihaz Kimliğini Brisadex'ya iletin.";
            
        MachineIdText.Text = status.MachineId;
                                               
        // Removal is offered only for an activated license outside mandatory mode.
        RemoveBtn.Visibility = status.IsActivated && !_requireActivation ? Visibility.Visible : Visibility.Collapsed;
        BuyBtn.Visibility = status.IsActivated ? Visibility.Collapsed : Visibility.Visible;
        
        // The box is filled only when it is empty, so a key the user typed is kept. The stored
        // activation code is preferred, with status.LicenseKey used when that code is blank.
        if (status.IsActivated && string.IsNullOrWhiteSpace(KeyBox.Text))
        {
            var code = _service.GetStoredActivationCode();
            KeyBox.Text = string.IsNullOrWhiteSpace(code) ? status.LicenseKey : code;
        }
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        string key = (KeyBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            FeedbackText.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");
            FeedbackText.Text = "✕ Lütfen lisans kodunuzu girin.";
            return;
        }

        // Kilitle: çift tık / yarış koşullarını önler.
        ActivateBtn.IsEnabled = false;
        CloseBtn.IsEnabled = false;
        KeyBox.IsEnabled = false;
        var origBtnText = ActivateBtn.Content;
        // Server-verification progress text appears only for keys that IsOfflineSignedKey rejects.
        // Offline-signed keys keep the current button and feedback text until the call returns.
        if (!BrisadexLicenseService.IsOfflineSignedKey(key))
        {
            ActivateBtn.Content = "⏳ Doğrulanıyor...";
            FeedbackText.Foreground = (System.Windows.Media.Brush)FindResource("InfoBrush");
            FeedbackText.Text = "⏳ Lisans sunucusunda doğrulanıyor (lisans.vendor.example)...";
        }
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the following control updates
            // require. Success needs both IsValid and IsActivated; any other result shows the
            // service's StatusText.
            var status = await _service.ActivateSmartAsync(key).ConfigureAwait(true);
            if (status.IsValid && status.IsActivated)
            {
                FeedbackText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
                FeedbackText.Text = "✓ Lisans başarıyla doğrulandı ve bu bilgisayara etkinleştirildi!";
                
                // Refresh UI status
                RefreshStatus();
                
                if (_requireActivation)
                {
                    // Setting DialogResult closes the modal window, so in mandatory mode a
                    // successful activation closes it with true.
                    DialogResult = true;
                }
            }
            else
            {
                FeedbackText.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");
                FeedbackText.Text = "✕ " + status.StatusText;
            }
        }
        finally
        {
            // Runs even if ActivateSmartAsync throws, so the controls are unlocked before the
            // exception leaves this async void handler.
            ActivateBtn.Content = origBtnText;
            ActivateBtn.IsEnabled = true;
            CloseBtn.IsEnabled = true;
            KeyBox.IsEnabled = true;
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        var result = System.Windows.MessageBox.Show(this, "Lisansı kaldırırsanız yeni anahtar girene kadar program kilitlenecektir. Devam edilsin mi?", 
                                                     "Lisansı Kaldır", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result == MessageBoxResult.Yes)
        {
            _service.RemoveLicense();
            LicenseRemoved = true;
            // Clearing the box matters because RefreshStatus only refills an empty box, and only
            // while a license is activated.
            KeyBox.Text = string.Empty;
            FeedbackText.Foreground = (System.Windows.Media.Brush)FindResource("WarnBrush");
            FeedbackText.Text = "Lisans kaldırıldı.";
            
            RefreshStatus();
        }
    }

    private void CopyMachineId_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any clipboard exception is swallowed, and the feedback text is then left unchanged.
            System.Windows.Clipboard.SetText(_machineId);
            FeedbackText.Foreground = (System.Windows.Media.Brush)FindResource("InfoBrush");
            FeedbackText.Text = "✓ Cihaz kimliği kopyalandı — Brisadex'ya gönderebilirsiniz.";
        }
        catch { }
    }

    private void BuyLicense_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser, because .NET
            // Core defaults it to false.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://velritix.vendor.example/#fiyatlar") { UseShellExecute = true });
        }
        catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Status is read again from the service rather than from the UI. The result is false only
        // in mandatory mode without a valid, activated license; in every other case it is true.
        var status = _service.GetCurrentStatus();
        if (_requireActivation && (!status.IsValid || !status.IsActivated))
        {
            DialogResult = false;
        }
        else
        {
            DialogResult = true;
        }
    }
}
