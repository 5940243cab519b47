/*
 * Hosts the main download list and ties a download manager to the WPF UI. Manager events can
 * arrive from any thread, so they are marshalled onto the dispatcher, where each either refreshes
 * one row view model in place or rebuilds the whole filtered list. That list is shared by the grid
 * and the card view and filtered by the active nav tag and the search text. New downloads reach
 * the manager through one dialog path, opened from buttons, clipboard, drag-and-drop, the tray
 * menu, the drop window or single-instance IPC. IPC can also add downloads directly. Closing
 * either hides the window to the tray or tears down every helper, depending on an exit flag and a
 * setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Windows.Media.Effects;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using Velritix.Core.Engine;
using Velritix.Core.Models;
using Velritix.Core.Licensing;
using Velritix.App.Dialogs;
using Velritix.App.Themes;
using Velritix.App.Services;
using Velritix.App.Models;
using WinForms = System.Windows.Forms;

namespace Velritix.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Source of settings, license service, items and the update events; created in the
        /// constructor and disposed last in OnClosing.
        /// </summary>
        private readonly DownloadManagerService _manager;
        /// <summary>
        /// Its Enabled flag is kept equal to Settings.MonitorClipboard by SyncClipboardToggleUi and
        /// MainAutoClipChk_Changed; it is attached to this window in the Loaded handler.
        /// </summary>
        private readonly ClipboardWatcher _clipboard = new ClipboardWatcher();
        private readonly SingleInstanceIpc _ipc = new SingleInstanceIpc();
        /// <summary>
        /// Holds only the rows that pass both the nav filter and the search text; it is the
        /// ItemsSource of both the grid and the card view, so both show the same rows.
        /// </summary>
        private readonly ObservableCollection<DownloadRowVm> _visibleRows = new ObservableCollection<DownloadRowVm>();
        /// <summary>
        /// Maps the id of every manager item to its row, including rows hidden by the filter;
        /// OnManagerItemUpdated treats a missing id as an item added since the last rebuild.
        /// </summary>
        private readonly Dictionary<string, DownloadRowVm> _rowMap = new Dictionary<string, DownloadRowVm>();

        /// <summary>
        /// Created either in the constructor when starting minimized or on Loaded; it stays null if
        /// creation threw, and is set back to null on close.
        /// </summary>
        private WinForms.NotifyIcon? _trayIcon;
        /// <summary>
        /// Cleared by the window's own Closed handler, so a non-null value means a drop window was
        /// opened and has not closed yet.
        /// </summary>
        private DropTargetWindow? _dropWindow;
        /// <summary>
        /// The item shown in the detail panels; RebuildFilteredList prefers its id over the grid
        /// selection when restoring focus.
        /// </summary>
        private DownloadItem? _selectedDetailItem;

        /// <summary>
        /// One of the tag strings handled in MatchesFilter; any other value, including this
        /// default, lets every item through.
        /// </summary>
        private string _activeFilter = "all";
        /// <summary>
        /// Set only by ExitApplication, so OnClosing skips the hide-to-tray path and really shuts
        /// down.
        /// </summary>
        private bool _forceExit;
        /// <summary>
        /// True while the new-download or batch dialog is open; clipboard, IPC, drop and button
        /// paths check it so a second dialog is never stacked on the first.
        /// </summary>
        private bool _dialogOpen;
        /// <summary>
        /// Raised while code sets the clipboard checkbox so MainAutoClipChk_Changed does not write
        /// the value back into settings.
        /// </summary>
        private bool _syncingClipCheck;

        /// <summary>
        /// The list source and event handlers are wired before the IPC server starts, so a command
        /// that arrives at once already finds OnIpcCommandReceived. Theme, license text, clipboard
        /// toggle and list are set up from the loaded settings before the window shows. Clipboard
        /// watching, the optional drop target and the revocation check wait for Loaded. When
        /// starting minimized, the tray icon is created before Hide so the hidden window can still
        /// be reached.
        /// </summary>
        public MainWindow(bool startMinimized = false)
        {
            InitializeComponent();
            _manager = new DownloadManagerService();
            
            DownloadsGrid.ItemsSource = _visibleRows;
            NordicCardsControl.ItemsSource = _visibleRows;

            _manager.ItemUpdated += OnManagerItemUpdated;
            _manager.ListChanged += OnManagerListChanged;
            _manager.GlobalSpeedSampled += OnGlobalSpeedSampled;
            _ipc.CommandReceived += OnIpcCommandReceived;
            _ipc.StartServer();

            var theme = ThemeManager.Apply(_manager.Settings.ThemePreset, _manager.Settings.AccentHex);
            ApplyLayoutMode(theme.LayoutMode);

            // RebuildFilteredList reads SearchBox through a null-conditional, so running it here,
            // straight after InitializeComponent, just uses an empty query if the box is missing.
            RefreshLicenseUi();
            SyncClipboardToggleUi();
            RebuildFilteredList();

            Loaded += (_, _) =>
            {
                // The start-minimized path in the constructor may already have built the icon; the
                // null check keeps a second one from appearing.
                if (_trayIcon == null) SetupTrayIcon();
                _clipboard.Enabled = _manager.Settings.MonitorClipboard;
                _clipboard.TextCopied += OnClipboardTextCopied;
                _clipboard.Attach(this);

                if (_manager.Settings.ShowDropTargetOnStart) ShowDropTarget();
                // Started without awaiting; the method swallows its own exceptions, so a failed
                // check cannot fault this handler.
                _ = CheckBackgroundLicenseRevocationAsync();
            };

            if (startMinimized)
            {
                SetupTrayIcon();
                Hide();
            }
        }

        /// <summary>
        /// Derives each panel's visibility from the one layout value. ModernStudio shows the
        /// 205-wide sidebar and hides the top bar. Command3D shows the 290-wide inspector and hides
        /// the bottom drawer, which every other layout shows. NordicCards swaps the grid for the
        /// card scroller. SoftDashboard adds the stats bar. MinimalistZen trims the drawer padding
        /// and hides its segment bar, hash text and graph. Column widths are set to zero along with
        /// Collapsed so hidden side columns keep no space.
        /// </summary>
        private void ApplyLayoutMode(UiLayoutMode mode)
        {
            bool isModern = mode == UiLayoutMode.ModernStudio;
            bool showTopBar = !isModern;
            bool isCommand = mode == UiLayoutMode.Command3D;
            bool isPro = mode != UiLayoutMode.Command3D;
            bool isNordic = mode == UiLayoutMode.NordicCards;
            bool isSoft = mode == UiLayoutMode.SoftDashboard;
            bool isMinimal = mode == UiLayoutMode.MinimalistZen;

            LeftSidebarPanel.Visibility = isModern ? Visibility.Visible : Visibility.Collapsed;
            LeftSidebarCol.Width = isModern ? new GridLength(205) : new GridLength(0);

            TopCategoryBar.Visibility = showTopBar ? Visibility.Visible : Visibility.Collapsed;
            DashboardStatsBar.Visibility = isSoft ? Visibility.Visible : Visibility.Collapsed;

            RightInspectorPanel.Visibility = isCommand ? Visibility.Visible : Visibility.Collapsed;
            RightInspectorCol.Width = isCommand ? new GridLength(290) : new GridLength(0);

            DownloadsGrid.Visibility = isNordic ? Visibility.Collapsed : Visibility.Visible;
            NordicCardsScroll.Visibility = isNordic ? Visibility.Visible : Visibility.Collapsed;

            BottomDrawerPanel.Visibility = isPro ? Visibility.Visible : Visibility.Collapsed;
            BottomDrawerPanel.Padding = isMinimal ? new Thickness(14, 6, 14, 6) : new Thickness(14, 10, 14, 10);
            
            SegmentBar.Visibility = isMinimal ? Visibility.Collapsed : Visibility.Visible;
            DetailHashText.Visibility = isMinimal ? Visibility.Collapsed : Visibility.Visible;
            BottomGraphBox.Visibility = isMinimal ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Builds the tray icon and its context menu. A missing icon file falls back to the stock
        /// application icon. Any exception leaves _trayIcon null, which ShowTrayNotice and
        /// OnClosing both allow for.
        /// </summary>
        private void SetupTrayIcon()
        {
            try
            {
                string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "velritix.ico");
                System.Drawing.Icon appIcon = File.Exists(iconPath) ? new System.Drawing.Icon(iconPath) : System.Drawing.SystemIcons.Application;

                var menu = new WinForms.ContextMenuStrip();
                // Items that touch window state go through Dispatcher.Invoke; the start-all and
                // pause-all items call the manager directly.
                menu.Items.Add("DalleVia'ı Göster", null, (_, _) => Dispatcher.Invoke(RestoreFromTray));
                menu.Items.Add("+ Yeni İndirme", null, (_, _) => Dispatcher.Invoke(() => OpenNewDownloadDialog()));
                menu.Items.Add("📌 Bırakma Kutusunu Aç/Kapa", null, (_, _) => Dispatcher.Invoke(ToggleDropTarget));
                menu.Items.Add(new WinForms.ToolStripSeparator());
                menu.Items.Add("▶ Tümünü Başlat", null, (_, _) => _manager.StartAll());
                menu.Items.Add("⏸ Tümünü Duraklat", null, (_, _) => _manager.PauseAll());
                menu.Items.Add(new WinForms.ToolStripSeparator());
                menu.Items.Add("✕ Çıkış", null, (_, _) => Dispatcher.Invoke(ExitApplication));

                _trayIcon = new WinForms.NotifyIcon
                {
                    Icon = appIcon,
                    Text = "DalleVia",
                    Visible = true,
                    ContextMenuStrip = menu
                };
                _trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(RestoreFromTray);
            }
            catch { }
        }

        /// <summary>
        /// Shows the window, un-minimizes it and activates it. Setting Topmost on and straight off
        /// lifts it above other windows without leaving it pinned on top.
        /// </summary>
        private void RestoreFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            Topmost = true;
            Topmost = false;
            Focus();
        }

        private void ExitApplication()
        {
            _forceExit = true;
            Close();
        }

        /// <summary>
        /// With the tray setting on and no forced exit, the close is cancelled and the window only
        /// hides, keeping the manager and its downloads alive. Otherwise the clipboard watcher, IPC
        /// server, drop window and tray icon are released, and the manager is disposed last.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_forceExit && _manager.Settings.MinimizeToTrayOnClose)
            {
                e.Cancel = true;
                Hide();
                return;
            }

            _clipboard.Dispose();
            _ipc.Dispose();
            _dropWindow?.Close();
            if (_trayIcon != null)
            {
                // The icon is made invisible before it is disposed so it leaves the tray at once.
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }
            _manager.Dispose();
            base.OnClosing(e);
        }

        /// <summary>
        /// Handles commands from other instances on the dispatcher. "focus" only brings the window
        /// forward. For the add actions, SaveSubfolder is sanitized and joined under the default
        /// download directory. The path is still used if creating the folder fails.
        /// </summary>
        private void OnIpcCommandReceived(IpcCommand cmd)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (cmd.Action == "focus")
                {
                    RestoreFromTray();
                    return;
                }

                string? customSaveDir = null;
                if (!string.IsNullOrWhiteSpace(cmd.SaveSubfolder))
                {
                    string safeName = UrlInspector.SanitizeFileName(cmd.SaveSubfolder, "Brisadex_Bundle");
                    customSaveDir = Path.Combine(_manager.Settings.DefaultDownloadDirectory, safeName);
                    try
                    {
                        Directory.CreateDirectory(customSaveDir);
                    }
                    catch { }
                }

                // add_url with AutoStart queues and starts the download straight away and shows a
                // balloon. Without AutoStart it restores the window and prefills the new-download
                // dialog instead. A blank URL does nothing.
                if (cmd.Action == "add_url" && !string.IsNullOrWhiteSpace(cmd.Url))
                {
                    if (cmd.AutoStart)
                    {
                        _manager.AddDownload(
                            cmd.Url,
                            string.IsNullOrWhiteSpace(cmd.FileName) ? null : cmd.FileName,
                            customSaveDir,
                            string.IsNullOrWhiteSpace(cmd.Quality) ? null : cmd.Quality,
                            cookies: cmd.Cookies ?? string.Empty,
                            referer: cmd.Referer ?? string.Empty,
                            userAgent: cmd.UserAgent ?? string.Empty,
                            startImmediately: true);

                        ShowTrayNotice("İndirme Başladı", string.IsNullOrWhiteSpace(cmd.FileName) ? cmd.Url : cmd.FileName);
                    }
                    else
                    {
                        RestoreFromTray();
                        OpenNewDownloadDialog(cmd.Url, cmd.Quality, cmd.Cookies, cmd.Referer, cmd.UserAgent, customSaveDir, cmd.FileName);
                    }
                }
                else if (cmd.Action == "add_batch" && cmd.Items != null && cmd.Items.Count > 0)
                {
                    int processed = 0;
                    foreach (var item in cmd.Items)
                    {
                        // Blank URLs are skipped and not counted, so a batch of three with one
                        // blank item reports two files.
                        if (string.IsNullOrWhiteSpace(item.Url)) continue;
                        _manager.AddDownload(
                            item.Url,
                            string.IsNullOrWhiteSpace(item.FileName) ? null : item.FileName,
                            customSaveDir,
                            string.IsNullOrWhiteSpace(item.Quality) ? null : item.Quality,
                            cookies: string.IsNullOrWhiteSpace(item.Cookies) ? cmd.Cookies ?? string.Empty : item.Cookies,
                            referer: string.IsNullOrWhiteSpace(item.Referer) ? cmd.Referer ?? string.Empty : item.Referer,
                            userAgent: string.IsNullOrWhiteSpace(item.UserAgent) ? cmd.UserAgent ?? string.Empty : item.UserAgent,
                            startImmediately: cmd.AutoStart);
                        processed++;
                    }

                    RestoreFromTray();
                    string title = "Toplu İndirme Kuyruğa Alındı";
                    // The subfolder name is appended after an arrow only when the command carried
                    // one; the unsanitized name is shown.
                    string txt = $"{processed} dosya sıraya eklendi{(string.IsNullOrWhiteSpace(cmd.SaveSubfolder) ? "" : " → " + cmd.SaveSubfolder)}.";
                    ShowTrayNotice(title, txt);
                }
            }));
        }

        /// <summary>
        /// Shows a 2500 ms balloon only when a visible tray icon exists. Text longer than 120
        /// characters is cut to its first 120 plus an ellipsis, and errors are swallowed.
        /// </summary>
        private void ShowTrayNotice(string title, string text)
        {
            try
            {
                if (_trayIcon != null && _trayIcon.Visible)
                {
                    _trayIcon.ShowBalloonTip(2500, title, text.Length > 120 ? text.Substring(0, 120) + "..." : text, WinForms.ToolTipIcon.Info);
                }
            }
            catch { }
        }

        /// <summary>
        /// The first checks run on the watcher's calling thread so that non-URL text is dropped
        /// without a dispatcher hop. _dialogOpen is checked again inside because a dialog may have
        /// opened before the queued action ran.
        /// </summary>
        private void OnClipboardTextCopied(string text)
        {
            if (_dialogOpen || !_manager.Settings.MonitorClipboard) return;
            if (!UrlInspector.LooksLikeCapturableUrl(text)) return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_dialogOpen) return;
                RestoreFromTray();
                OpenNewDownloadDialog(initialUrl: text);
            }));
        }

        /// <summary>
        /// Marshals a per-item update onto the UI thread. It then picks a cheap row refresh or a
        /// full rebuild, updates the detail panel if this item is focused, and recounts the nav
        /// totals.
        /// </summary>
        private void OnManagerItemUpdated(DownloadItem item)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Any item not yet in _rowMap is one added since the last rebuild, so a full
                // rebuild is run instead of a row refresh. So is a shown row that no longer
                // matches the filter, or a completed one that the filter now takes in, as when a
                // finished item leaves the active view and joins the done view.
                if (_rowMap.TryGetValue(item.Id, out var vm)
                    && (_visibleRows.Contains(vm) ? MatchesFilter(item, _activeFilter) : item.Status != DownloadStatus.Completed || !MatchesFilter(item, _activeFilter)))
                {
                    vm.Refresh();
                }
                else
                {
                    RebuildFilteredList();
                }

                // Ids are compared rather than references, because the detail item may be a
                // different object for the same download.
                if (_selectedDetailItem?.Id == item.Id)
                {
                    UpdateSelectedDetailPanel(item);
                }
                UpdateNavCounters();
            }));
        }

        /// <summary>
        /// Any add or removal changes which items exist, so the list is always rebuilt rather than
        /// patched.
        /// </summary>
        private void OnManagerListChanged()
        {
            Dispatcher.BeginInvoke(new Action(RebuildFilteredList));
        }

        /// <summary>
        /// Speeds of 1 or less are shown as zero instead of being formatted. The same text and
        /// history go to every speed display whichever layout is showing, so switching layout needs
        /// no resync.
        /// </summary>
        private void OnGlobalSpeedSampled(double totalSpeed, IReadOnlyList<double> history)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                string speedStr = totalSpeed > 1 ? UrlInspector.FormatSpeed(totalSpeed) : "0 B/sn";
                GlobalSpeedPill.Text = "⚡ " + speedStr;
                GraphSpeedText.Text = speedStr;
                RightGraphSpeed.Text = speedStr;
                StatSpeedText.Text = speedStr;
                
                SpeedGraph.UpdateSamples(history);
                RightSpeedGraph.UpdateSamples(history);
            }));
        }

        /// <summary>
        /// Recreates every row view model from the manager's items. Because of that, row objects
        /// held from before a rebuild no longer appear in _rowMap or _visibleRows.
        /// </summary>
        private void RebuildFilteredList()
        {
            // Focus and checkbox state are captured before the collections are cleared; otherwise
            // clearing would lose which row was focused and which were checked.
            string? focusedId = _selectedDetailItem?.Id ?? (DownloadsGrid.SelectedItem as DownloadRowVm)?.Id;
            // Only checked rows that were visible carry their check into the new rows; rows hidden
            // before the rebuild come back unchecked.
            var currentSelectedIds = _visibleRows.Where(r => r.IsSelected).Select(r => r.Id).ToHashSet();

            var all = _manager.GetAllItems();
            string q = (SearchBox?.Text ?? string.Empty).Trim();

            _visibleRows.Clear();
            _rowMap.Clear();

            foreach (var it in all)
            {
                var vm = new DownloadRowVm(it) { IsSelected = currentSelectedIds.Contains(it.Id) };
                // Every item gets a map entry before filtering, so OnManagerItemUpdated can find
                // hidden rows too.
                _rowMap[it.Id] = vm;

                if (!MatchesFilter(it, _activeFilter)) continue;
                // Search matches either the file name or the URL as a case-insensitive substring;
                // an empty query skips this test.
                if (!string.IsNullOrEmpty(q) && 
                    !it.FileName.Contains(q, StringComparison.OrdinalIgnoreCase) && 
                    !it.Url.Contains(q, StringComparison.OrdinalIgnoreCase)) continue;

                _visibleRows.Add(vm);
            }

            // Focus is restored only if the row is still visible. If the filter or search hid it,
            // the detail panel falls back to its placeholder and the focused item is cleared.
            if (!string.IsNullOrEmpty(focusedId) && _rowMap.TryGetValue(focusedId, out var focusedVm) && _visibleRows.Contains(focusedVm))
            {
                DownloadsGrid.SelectedItem = focusedVm;
                UpdateSelectedDetailPanel(focusedVm.Model);
            }
            else
            {
                UpdateSelectedDetailPanel(null);
            }

            UpdateNavCounters();
            UpdateSelectionUi();
        }

        /// <summary>
        /// "active" depends on the enum order: every status declared before Completed counts as
        /// active. The category tags compare one category each, and any other tag, including "all",
        /// matches everything.
        /// </summary>
        private static bool MatchesFilter(DownloadItem it, string filter)
        {
            return filter switch
            {
                "active" => it.Status < DownloadStatus.Completed,
                "done" => it.Status == DownloadStatus.Completed,
                "cat_video" => it.Category == DownloadCategory.Videolar,
                "cat_music" => it.Category == DownloadCategory.Muzik,
                "cat_archive" => it.Category == DownloadCategory.Sikistirilmis,
                "cat_docs" => it.Category == DownloadCategory.Belgeler,
                "cat_prog" => it.Category == DownloadCategory.Programlar,
                _ => true
            };
        }

        /// <summary>
        /// Totals are counted over all manager items and ignore the search text, so they show
        /// filter sizes rather than how many rows are on screen. The sidebar, top bar and dashboard
        /// labels all use the same counts.
        /// </summary>
        private void UpdateNavCounters()
        {
            var all = _manager.GetAllItems();
            int active = all.Count(x => MatchesFilter(x, "active"));
            int done = all.Count(x => x.Status == DownloadStatus.Completed);

            NavAll.Content = $"📂 Tümü ({all.Count})";
            NavActive.Content = $"⚡ Aktif / Kuyruk ({active})";
            NavDone.Content = $"✅ Tamamlananlar ({done})";
            NavVideo.Content = $"🎬 Videolar ({all.Count(x => x.Category == DownloadCategory.Videolar)})";
            NavMusic.Content = $"🎵 Müzik / Ses ({all.Count(x => x.Category == DownloadCategory.Muzik)})";
            NavArchive.Content = $"📦 Sıkıştırılmış ({all.Count(x => x.Category == DownloadCategory.Sikistirilmis)})";
            NavDocs.Content = $"📄 Belgeler ({all.Count(x => x.Category == DownloadCategory.Belgeler)})";
            NavPrograms.Content = $"💿 Programlar ({all.Count(x => x.Category == DownloadCategory.Programlar)})";

            TopNavAll.Content = $"Tümü ({all.Count})";
            TopNavActive.Content = $"Aktif ({active})";
            TopNavDone.Content = $"Biten ({done})";

            StatTotalText.Text = all.Count.ToString();
            StatActiveText.Text = active.ToString();
            StatDoneText.Text = done.ToString();
        }

        /// <summary>
        /// The delete button appears only when some visible row is checked; its label is singular
        /// for one row and shows the count for more. Clear-all is enabled whenever any row is
        /// visible.
        /// </summary>
        private void UpdateSelectionUi()
        {
            int selectedCount = _visibleRows.Count(r => r.IsSelected);
            if (selectedCount > 0)
            {
                DeleteSelectedInlineBtn.Content = selectedCount == 1 ? "🗑 Seçili Olanı Sil" : $"🗑 Seçili Olanları Sil ({selectedCount})";
                DeleteSelectedInlineBtn.Visibility = Visibility.Visible;
            }
            else
            {
                DeleteSelectedInlineBtn.Visibility = Visibility.Collapsed;
            }
            ClearAllListBtn.IsEnabled = _visibleRows.Count > 0;
        }

        /// <summary>
        /// Checked rows take priority. With none checked, the grid's selected row is used alone,
        /// and an empty list comes back when there is neither.
        /// </summary>
        private List<DownloadRowVm> GetCheckedOrSelectedRows()
        {
            var checkedRows = _visibleRows.Where(r => r.IsSelected).ToList();
            if (checkedRows.Count > 0) return checkedRows;

            if (DownloadsGrid.SelectedItem is DownloadRowVm singleSelected)
            {
                return new List<DownloadRowVm> { singleSelected };
            }

            return new List<DownloadRowVm>();
        }

        /// <summary>
        /// Stores the item as focused and fills both the bottom panel and the right inspector. With
        /// null, both show a prompt and the default download directory.
        /// </summary>
        private void UpdateSelectedDetailPanel(DownloadItem? item)
        {
            _selectedDetailItem = item;
            SegmentBar.UpdateFrom(item);
            RightSegmentBar.UpdateFrom(item);

            if (item == null)
            {
                DetailTitleText.Text = "Bir indirme seçin — çok parçalı canlı ilerleme burada görünür";
                DetailMetaText.Text = string.Empty;
                DetailHashText.Text = "Varsayılan hedef klasör: " + _manager.Settings.DefaultDownloadDirectory;
                
                RightDetailTitle.Text = "Bir indirme seçin";
                RightDetailMeta.Text = "—";
                RightDetailHash.Text = _manager.Settings.DefaultDownloadDirectory;
                return;
            }

            int segCount;
            // The segment list is read under a lock on that list, so the count is taken while no
            // other code holding the same lock is changing it.
            lock (item.Segments) segCount = item.Segments.Count;
            // For example, 42.5 percent with 8 segments gives "42.5% · 8 parça · " plus the status
            // detail. With no segments, the engine type name takes the segment part's place.
            string meta = $"{item.ProgressPercent:0.0}% · {(segCount > 0 ? $"{segCount} parça" : item.EngineType.ToString())} · {item.StatusDetail}";
            // The final file path is shown once it is set; before that, the target directory is
            // shown.
            string path = string.IsNullOrWhiteSpace(item.FinalFilePath) ? item.SaveDirectory : item.FinalFilePath;
            // The bottom panel shows only the first 16 characters of the hash plus an ellipsis,
            // while the right inspector shows the full hash on its own line.
            string hashLabel = string.IsNullOrWhiteSpace(item.ComputedSha256) ? "" : "   |   SHA-256: " + item.ComputedSha256[..16] + "...";

            DetailTitleText.Text = item.FileName;
            DetailMetaText.Text = meta;
            DetailHashText.Text = path + hashLabel;

            RightDetailTitle.Text = item.FileName;
            RightDetailMeta.Text = meta;
            RightDetailHash.Text = path + (string.IsNullOrWhiteSpace(item.ComputedSha256) ? "" : "\nSHA-256: " + item.ComputedSha256);
        }

        /// <summary>
        /// An activated demo license shows its remaining days, another activated edition shows its
        /// edition name, and an unactivated one shows a locked label. The owner name is appended in
        /// each place.
        /// </summary>
        private void RefreshLicenseUi()
        {
            var status = _manager.LicenseService.GetCurrentStatus();
            string text = status.IsActivated ? 
                (status.Edition == LicenseEdition.Demo ? $"✓ Deneme ({status.DaysRemaining} gün)" : $"✓ Brisadex {status.Edition}") : 
                "🔒 Lisanssız";
            SidebarLicenseTitle.Text = text;
            SidebarLicenseSub.Text = status.OwnerName;

            TopLicensePill.Text = text + " · " + status.OwnerName;
            HeaderSubtitle.Text = "v1.4.0 · " + status.OwnerName;
        }

        /// <summary>
        /// Waits three seconds, then asks the license service for an online revocation result. When
        /// the first tuple value is false it does nothing. Otherwise it shows the second value as a
        /// warning and opens a license dialog that requires activation.
        /// </summary>
        private async Task CheckBackgroundLicenseRevocationAsync()
        {
            try
            {
                await Task.Delay(3000);
                var res = await _manager.LicenseService.CheckOnlineRevocationAsync();
                if (!res.Item1) return;

                await Dispatcher.InvokeAsync(() =>
                {
                    MessageBox.Show(this, res.Item2 + "\n\nDevam etmek için yeni bir lisans kodu girmeniz gerekmektedir.", 
                                    "Lisans Doğrulaması — DalleVia", MessageBoxButton.OK, MessageBoxImage.Warning);

                    var licDlg = new LicenseDialog(_manager.LicenseService, true) { Owner = this };
                    bool? ok = licDlg.ShowDialog();
                    var check = _manager.LicenseService.GetCurrentStatus();
                    // Cancelling the dialog or ending with a license that is not valid and
                    // activated closes the app through ExitApplication, skipping hide-to-tray.
                    if (ok != true || !check.IsValid || !check.IsActivated)
                    {
                        ExitApplication();
                        return;
                    }
                    RefreshLicenseUi();
                });
            }
            catch { }
        }

        /// <summary>
        /// Pushes the stored clipboard setting into both the checkbox and the watcher, guarded by
        /// _syncingClipCheck so the checkbox handler does not save it back.
        /// </summary>
        private void SyncClipboardToggleUi()
        {
            _syncingClipCheck = true;
            MainAutoClipChk.IsChecked = _manager.Settings.MonitorClipboard;
            _clipboard.Enabled = _manager.Settings.MonitorClipboard;
            _syncingClipCheck = false;
        }

        /// <summary>
        /// The one path that turns a user choice into a new download. It returns at once if a
        /// dialog is already open. The custom folder and file name overwrite the dialog's own
        /// boxes. Cookies, referer and user agent come from the caller, not the dialog.
        /// </summary>
        private void OpenNewDownloadDialog(string initialUrl = "", string initialQuality = "", string cookies = "", string referer = "", string ua = "", string? customDir = null, string? customFileName = null)
        {
            if (_dialogOpen) return;
            _dialogOpen = true;
            try
            {
                var dlg = new NewDownloadDialog(_manager, initialUrl, initialQuality) { Owner = this };
                if (!string.IsNullOrWhiteSpace(customDir)) dlg.SaveDirBox.Text = customDir;
                if (!string.IsNullOrWhiteSpace(customFileName)) dlg.FileNameBox.Text = customFileName;

                var result = dlg.ShowDialog();
                // The dialog receives the manager, so the clipboard checkbox and watcher are
                // re-read from settings after it closes.
                SyncClipboardToggleUi();

                if (result == true)
                {
                    _manager.AddDownload(
                        dlg.ResultUrl,
                        dlg.ResultFileName,
                        dlg.ResultSaveDir,
                        dlg.ResultQuality,
                        dlg.ResultSegments,
                        dlg.ResultExpectedSha256,
                        cookies: cookies,
                        referer: referer,
                        userAgent: ua,
                        startImmediately: dlg.StartImmediately);
                }
            }
            finally
            {
                // Reset in finally so an exception from the dialog does not leave every later
                // dialog request blocked.
                _dialogOpen = false;
            }
        }

        private void RowCheckBox_Click(object sender, RoutedEventArgs e)
        {
            UpdateSelectionUi();
        }

        /// <summary>
        /// Removes only the rows currently visible, which depend on the filter and search, and
        /// keeps files on disk. Confirmation is asked only if one of them is downloading, queued or
        /// post-processing.
        /// </summary>
        private void ClearAllList_Click(object sender, RoutedEventArgs e)
        {
            var all = _visibleRows.ToList();
            if (all.Count == 0) return;

            bool anyActive = all.Any(x => x.Model.Status is DownloadStatus.Downloading or DownloadStatus.Queued or DownloadStatus.PostProcessing);
            if (anyActive && MessageBox.Show(this, "Şu an devam eden indirmeler var. Tümü durdurulup listeden temizlensin mi? (İndirilen dosyalar diskten silinmez.)", 
                                            "Tümünü Listeden Temizle", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            foreach (var vm in all) _manager.Delete(vm.Id, deleteDiskFile: false);
            UpdateSelectionUi();
        }

        /// <summary>
        /// Marks the routed click as handled so containers of the button don't also act on it; the
        /// same applies to the card resume and pause buttons.
        /// </summary>
        private void RowOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is DownloadRowVm vm)
            {
                ExplorerHelper.OpenOrFocusFolder(vm.Model.FinalFilePath, vm.Model.SaveDirectory);
            }
        }

        /// <summary>
        /// Cards have no grid selection, so a card click sets the detail panel directly.
        /// </summary>
        private void CardItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is DownloadRowVm vm)
            {
                UpdateSelectedDetailPanel(vm.Model);
            }
        }

        private void CardResume_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is DownloadRowVm vm)
            {
                _manager.StartOrResume(vm.Id);
            }
        }

        private void CardPause_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is FrameworkElement fe && fe.DataContext is DownloadRowVm vm)
            {
                _manager.Pause(vm.Id);
            }
        }

        /// <summary>
        /// Ignores changes made by SyncClipboardToggleUi and those raised before the window has
        /// loaded, when the checkbox is still at its XAML default. Otherwise it updates the watcher
        /// and saves the settings.
        /// </summary>
        private void MainAutoClipChk_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingClipCheck || !IsLoaded) return;
            _manager.Settings.MonitorClipboard = MainAutoClipChk.IsChecked == true;
            _clipboard.Enabled = _manager.Settings.MonitorClipboard;
            _manager.UpdateSettings(_manager.Settings);
        }

        private void NewDownload_Click(object sender, RoutedEventArgs e) => OpenNewDownloadDialog();

        /// <summary>
        /// Uses the same _dialogOpen guard as the single dialog. It adds nothing unless the dialog
        /// was accepted and expanded to at least one URL.
        /// </summary>
        private void BatchDownload_Click(object sender, RoutedEventArgs e)
        {
            if (_dialogOpen) return;
            _dialogOpen = true;
            try
            {
                var dlg = new BatchDownloadDialog(_manager.Settings.DefaultDownloadDirectory) { Owner = this };
                if (dlg.ShowDialog() == true && dlg.ExpandedUrls.Count > 0)
                {
                    _manager.AddBatchDownloads(dlg.ExpandedUrls, dlg.ResultSaveDir, dlg.ResultQuality, dlg.StartImmediately);
                }
            }
            finally { _dialogOpen = false; }
        }

        private void ResumeSelected_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in GetCheckedOrSelectedRows()) _manager.StartOrResume(row.Id);
        }

        private void PauseSelected_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in GetCheckedOrSelectedRows()) _manager.Pause(row.Id);
        }

        private void StartAll_Click(object sender, RoutedEventArgs e) => _manager.StartAll();
        private void PauseAll_Click(object sender, RoutedEventArgs e) => _manager.PauseAll();

        /// <summary>
        /// Removes the chosen rows from the list only, with no prompt; files stay on disk.
        /// </summary>
        private void DeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            var sel = GetCheckedOrSelectedRows();
            if (sel.Count == 0) return;
            foreach (var row in sel) _manager.Delete(row.Id, deleteDiskFile: false);
            UpdateSelectionUi();
        }

        /// <summary>
        /// Asks for confirmation, naming the file when one row is chosen and giving the count
        /// otherwise, before removing rows and their files.
        /// </summary>
        private void DeleteWithDisk_Click(object sender, RoutedEventArgs e)
        {
            var sel = GetCheckedOrSelectedRows();
            if (sel.Count == 0) return;
            string txt = sel.Count == 1 ? $"\"{sel[0].FileName}\" hem listeden hem de diskten kalıcı olarak silinsin mi?" : $"Seçili {sel.Count} dosya hem listeden hem de diskten kalıcı olarak silinsin mi?";
            if (MessageBox.Show(this, txt, "Kalıcı Silme Onayı", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            foreach (var row in sel) _manager.Delete(row.Id, deleteDiskFile: true);
            UpdateSelectionUi();
        }

        /// <summary>
        /// Uses the grid selection first and the detail item second, so the card view, which has no
        /// grid selection, still works. It opens the file through the shell only if it exists on
        /// disk.
        /// </summary>
        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            var item = (DownloadsGrid.SelectedItem as DownloadRowVm)?.Model ?? _selectedDetailItem;
            if (item != null && !string.IsNullOrEmpty(item.FinalFilePath) && File.Exists(item.FinalFilePath))
            {
                Process.Start(new ProcessStartInfo(item.FinalFilePath) { UseShellExecute = true });
            }
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            var item = (DownloadsGrid.SelectedItem as DownloadRowVm)?.Model ?? _selectedDetailItem;
            if (item != null) ExplorerHelper.OpenOrFocusFolder(item.FinalFilePath, item.SaveDirectory);
        }

        private void CopyUrl_Click(object sender, RoutedEventArgs e)
        {
            var item = (DownloadsGrid.SelectedItem as DownloadRowVm)?.Model ?? _selectedDetailItem;
            // Clipboard writes can throw while another process holds the clipboard; such failures
            // are ignored here and in CopySha_Click.
            if (item != null) { try { Clipboard.SetText(item.Url); } catch { } }
        }

        private void CopySha_Click(object sender, RoutedEventArgs e)
        {
            var item = (DownloadsGrid.SelectedItem as DownloadRowVm)?.Model ?? _selectedDetailItem;
            if (item != null && !string.IsNullOrWhiteSpace(item.ComputedSha256)) { try { Clipboard.SetText(item.ComputedSha256); } catch { } }
        }

        private void DownloadsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedDetailPanel((DownloadsGrid.SelectedItem as DownloadRowVm)?.Model);
        }

        /// <summary>
        /// A double-click opens the file only for completed downloads; other rows do nothing.
        /// </summary>
        private void DownloadsGrid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DownloadsGrid.SelectedItem is DownloadRowVm vm && vm.Model.Status == DownloadStatus.Completed)
            {
                OpenFile_Click(sender, e);
            }
        }

        /// <summary>
        /// Each nav radio button carries its filter tag. Before load the tag is only stored, and
        /// the constructor's own rebuild applies it.
        /// </summary>
        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb && rb.Tag is string tag)
            {
                _activeFilter = tag;
                if (IsLoaded) RebuildFilteredList();
            }
        }

        /// <summary>
        /// The placeholder shows only while the box is empty; the list is rebuilt on every
        /// keystroke.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            RebuildFilteredList();
        }

        private void ThemeStudio_Click(object sender, RoutedEventArgs e)
        {
            // The preview callback switches the layout live while the picker is open. Theme,
            // accent and dark flag are applied and saved only when the dialog is accepted.
            var dlg = new ThemePickerDialog(_manager.Settings.ThemePreset, _manager.Settings.AccentHex, (preset, _) => { ApplyLayoutMode(preset.LayoutMode); }) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                var applied = ThemeManager.Apply(dlg.SelectedPreset, dlg.SelectedAccent);
                ApplyLayoutMode(applied.LayoutMode);
                _manager.Settings.ThemePreset = applied.Id;
                _manager.Settings.AccentHex = dlg.SelectedAccent;
                _manager.Settings.DarkTheme = applied.IsDark;
                _manager.UpdateSettings(_manager.Settings);
            }
        }

        /// <summary>
        /// After saving, the clipboard toggle is re-synced and the detail panel redrawn, since its
        /// placeholder shows the default download directory.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SettingsDialog(_manager.Settings) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                _manager.UpdateSettings(dlg.ResultSettings);
                SyncClipboardToggleUi();
                UpdateSelectedDetailPanel(_selectedDetailItem);
            }
        }

        /// <summary>
        /// Whatever the dialog returns, the app closes if the license afterwards is not both valid
        /// and activated; otherwise the license labels are refreshed.
        /// </summary>
        private void License_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new LicenseDialog(_manager.LicenseService, requireActivation: false) { Owner = this };
            dlg.ShowDialog();
            var status = _manager.LicenseService.GetCurrentStatus();
            if (!status.IsValid || !status.IsActivated) ExitApplication();
            else RefreshLicenseUi();
        }

        private void LicenseBadge_Click(object sender, MouseButtonEventArgs e) => License_Click(sender, e);

        private void ToggleDropTarget_Click(object sender, RoutedEventArgs e) => ToggleDropTarget();

        /// <summary>
        /// A drop window that exists but is hidden counts as closed, so ShowDropTarget replaces it
        /// with a new one.
        /// </summary>
        private void ToggleDropTarget()
        {
            if (_dropWindow != null && _dropWindow.IsVisible)
            {
                _dropWindow.Close();
                _dropWindow = null;
            }
            else
            {
                ShowDropTarget();
            }
        }

        /// <summary>
        /// The new window's events are marshalled onto the dispatcher. A dropped URL restores this
        /// window and opens the prefilled dialog. Its Closed handler clears the field, so
        /// ToggleDropTarget and this guard see it as gone.
        /// </summary>
        private void ShowDropTarget()
        {
            if (_dropWindow != null && _dropWindow.IsVisible) return;
            _dropWindow = new DropTargetWindow();
            _dropWindow.UrlDropped += url => Dispatcher.BeginInvoke(new Action(() => { RestoreFromTray(); OpenNewDownloadDialog(url); }));
            _dropWindow.RestoreMainRequested += () => Dispatcher.BeginInvoke(new Action(RestoreFromTray));
            _dropWindow.Closed += (_, _) => { _dropWindow = null; };
            _dropWindow.Show();
        }

        /// <summary>
        /// Takes Unicode text, else plain text, splits it on line breaks and spaces, and opens the
        /// dialog with the first token that parses as an absolute http or https URI. Text with no
        /// such token is ignored.
        /// </summary>
        private void MainWindow_Drop(object sender, DragEventArgs e)
        {
            string? text = e.Data.GetData(DataFormats.UnicodeText) as string ?? e.Data.GetData(DataFormats.Text) as string;
            if (!string.IsNullOrWhiteSpace(text))
            {
                string? url = text.Split(new[] { '\r', '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(s => Uri.TryCreate(s, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps));
                if (!string.IsNullOrEmpty(url)) OpenNewDownloadDialog(initialUrl: url);
            }
        }
    }
}
