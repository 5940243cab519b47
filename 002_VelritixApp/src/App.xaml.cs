/*
 * Starts the WPF application. It reports unhandled UI-thread exceptions in a message box and keeps
 * running, and uses a system-wide named mutex so that only one instance runs. A later instance
 * passes a command-line URL, or a focus request, to the running instance and exits. The first
 * instance applies the saved theme and requires a valid, activated license before it creates the
 * main window, which is hidden when --minimized is passed. On exit it releases and disposes the
 * mutex.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using Velritix.Core.Licensing;
using Velritix.Core.Models;
using Velritix.Core.Storage;
using Velritix.App.Dialogs;
using Velritix.App.Services;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using Velritix.App.Themes;

namespace Velritix.App
{
    public partial class App : System.Windows.Application
    {
        private System.Threading.Mutex? _singleInstanceMutex;
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherUnhandledException += (_, exArgs) =>
            {
                System.Windows.MessageBox.Show(
                    "Beklenmeyen bir hata oluştu:\n" + exArgs.Exception.Message,
                    "DalleVia",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                exArgs.Handled = true;
            };

            _singleInstanceMutex = new System.Threading.Mutex(initiallyOwned: true, "Global\\DalleVia_SingleInstance", out bool createdNew);
            if (!createdNew)
            {
                string? urlArg = e.Args.FirstOrDefault(a =>
                    a.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    a.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
                SingleInstanceIpc.TrySendToExisting(new IpcCommand
                {
                    Action = string.IsNullOrEmpty(urlArg) ? "focus" : "add_url",
                    Url = urlArg ?? string.Empty
                });
                Shutdown();
                return;
            }

            var settings = DownloadRepository.LoadSettings();
            // An explicit ThemePreset wins; a blank or whitespace preset falls back to one picked
            // by the DarkTheme flag.
            var preset = string.IsNullOrWhiteSpace(settings.ThemePreset)
                ? (settings.DarkTheme ? "ModernKoyu" : "Iskandinav")
                : settings.ThemePreset;
            ThemeManager.Apply(preset, settings.AccentHex);

            // --- LISANS KONTROLU ---
            var licenseService = new BrisadexLicenseService();
            var status = licenseService.GetCurrentStatus();
            if (!status.IsValid || !status.IsActivated)
            {
                // Keeps the closing of the license dialog from ending the app, since no main
                // window exists yet.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var dlg = new Dialogs.LicenseDialog(licenseService, requireActivation: true);
                var dlgResult = dlg.ShowDialog();
                // Status is read again because the dialog's result alone does not prove that
                // activation succeeded.
                var afterStatus = licenseService.GetCurrentStatus();
                if (dlgResult != true || !afterStatus.IsValid || !afterStatus.IsActivated)
                {
                    Shutdown();
                    return;
                }
            }
            ShutdownMode = ShutdownMode.OnLastWindowClose;

            bool startMin = e.Args.Any(a => a.Equals("--minimized", System.StringComparison.OrdinalIgnoreCase));
            var main = new MainWindow(startMin);
            MainWindow = main;
            if (!startMin)
                main.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // ReleaseMutex throws when this thread does not own the mutex, as in an instance that
            // found the name already taken, so the error is swallowed before disposing.
            try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
            _singleInstanceMutex?.Dispose();
            base.OnExit(e);
        }
    }
}
