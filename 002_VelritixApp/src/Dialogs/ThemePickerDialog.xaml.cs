/*
 * Lets the user pick a theme preset and an accent colour, applying each change at once through
 * ThemeManager.Apply. The resolved preset is passed to an optional callback for live preview.
 * Preset cards and palette swatches are rebuilt from scratch after every selection, because their
 * selected look is fixed when each control is created. SelectedPreset and SelectedAccent hold the
 * choice that the caller reads after Save. Cancel, or closing the window any other way, reapplies
 * the values the dialog opened with. An empty accent string stands for the preset's own default
 * accent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Velritix.App.Themes;

namespace Velritix.App.Dialogs
{
    public partial class ThemePickerDialog : Window
    {
        /// <summary>
        /// These hold the values after defaulting: a blank preset is stored as ModernKoyu and a
        /// null accent as empty, so a rollback reapplies those rather than the raw arguments.
        /// </summary>
        private readonly string _originalPreset;
        private readonly string _originalAccent;
        /// <summary>
        /// Optional. When it is null, changes are still applied through ThemeManager, but no caller
        /// is told.
        /// </summary>
        private readonly Action<ThemePresetInfo, string> _onLivePreview;

        /// <summary>
        /// Read by the caller once the dialog returns. An empty SelectedAccent means the preset
        /// default, not a colour.
        /// </summary>
        public string SelectedPreset { get; private set; }
        public string SelectedAccent { get; private set; }

        public ThemePickerDialog(string currentPreset, string currentAccent, Action<ThemePresetInfo, string> onLivePreview = null)
        {
            InitializeComponent();
            _originalPreset = string.IsNullOrWhiteSpace(currentPreset) ? "ModernKoyu" : currentPreset;
            _originalAccent = currentAccent ?? string.Empty;
            _onLivePreview = onLivePreview;

            SelectedPreset = _originalPreset;
            SelectedAccent = _originalAccent;

            // With no custom accent, the box shows the preset's default hex, so the user edits
            // from a real value instead of an empty field.
            CustomHexBox.Text = string.IsNullOrWhiteSpace(SelectedAccent)
                ? ThemeManager.GetPreset(SelectedPreset).DefaultAccent
                : SelectedAccent;

            // All three read SelectedPreset and SelectedAccent, so they must run after both are
            // set above.
            BuildPresetCards();
            BuildPaletteSwatches();
            UpdateSummary();
        }

        // ---------- live preview -------------------------------------------

        private void ApplyPreview()
        {
            // The resolved preset is forwarded together with the raw accent string, which stays
            // empty while the preset default is in use.
            ThemePresetInfo resolved = ThemeManager.Apply(SelectedPreset, SelectedAccent);
            _onLivePreview?.Invoke(resolved, SelectedAccent);
        }

        // ---------- preset cards with layout mini-thumbnails ---------------

        private void BuildPresetCards()
        {
            // Every call recreates all cards, so a click rebuilds the list with the new
            // selection's border, checkmark and thickness.
            PresetsList.Children.Clear();
            foreach (ThemePresetInfo preset in ThemeManager.Presets)
            {
                // Ids match ignoring case, so a stored value that differs only in case still shows
                // as selected.
                bool selected = preset.Id.Equals(SelectedPreset, StringComparison.OrdinalIgnoreCase);

                // ConvertFromString throws on a string it cannot parse, so one bad colour in any
                // preset stops the list, and the constructor, from completing.
                SolidColorBrush bgBrush     = new SolidColorBrush((Color)ColorConverter.ConvertFromString(preset.Bg));
                SolidColorBrush surfBrush   = new SolidColorBrush((Color)ColorConverter.ConvertFromString(preset.Surface));
                SolidColorBrush textBrush   = new SolidColorBrush((Color)ColorConverter.ConvertFromString(preset.Text));
                SolidColorBrush mutedBrush  = new SolidColorBrush((Color)ColorConverter.ConvertFromString(preset.Muted));
                SolidColorBrush accentBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(preset.DefaultAccent));
                // The selected card is outlined in the preset's own default accent, not the user's
                // chosen accent. That is why accent changes never need to rebuild the cards.
                SolidColorBrush borderBrush = selected ? accentBrush : new SolidColorBrush((Color)ColorConverter.ConvertFromString(preset.Border));

                Border card = new Border
                {
                    Background = surfBrush,
                    BorderBrush = borderBrush,
                    BorderThickness = selected ? new Thickness(2.2) : new Thickness(1),
                    CornerRadius = new CornerRadius(preset.CardRadius),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 8),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // Only the bottom edge is replaced, turning it into a depth strip of
                // BottomDepthWidth pixels plus one when selected. Example: a depth of 3 gives a
                // bottom of 3 or 4 under sides of 1 or 2.2.
                card.BorderThickness = new Thickness(card.BorderThickness.Left, card.BorderThickness.Top,
                    card.BorderThickness.Right, preset.BottomDepthWidth + (selected ? 1 : 0));

                Grid grid = new Grid();
                // The 68-pixel column holds the 66-pixel thumbnail, followed by a 12-pixel gap;
                // the text column takes the rest.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // ---- Mini layout preview (column 0) ----
                Border thumb = BuildLayoutThumbnail(preset.LayoutMode, bgBrush, surfBrush, accentBrush, borderBrush);
                Grid.SetColumn(thumb, 0);
                grid.Children.Add(thumb);

                // ---- Text meta (column 2) ----
                StackPanel meta = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                DockPanel titleRow = new DockPanel();
                TextBlock name = new TextBlock
                {
                    Text = selected ? "✓ " + preset.Name : preset.Name,
                    FontWeight = FontWeights.Bold,
                    FontSize = 13.5,
                    Foreground = textBrush
                };
                // As the DockPanel's last child, the badge gets the space left after the name, and
                // its right alignment pushes it to the far edge of the row.
                Border modeBadge = new Border
                {
                    Background = bgBrush,
                    BorderBrush = borderBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(7, 2, 7, 2),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Child = new TextBlock
                    {
                        Text = preset.IsDark ? "Koyu" : "Açık",
                        FontSize = 10,
                        Foreground = mutedBrush,
                        FontWeight = FontWeights.SemiBold
                    }
                };
                titleRow.Children.Add(name);
                titleRow.Children.Add(modeBadge);

                TextBlock tagline = new TextBlock
                {
                    Text = preset.Tagline,
                    FontSize = 11.5,
                    Foreground = mutedBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                meta.Children.Add(titleRow);
                meta.Children.Add(tagline);

                Grid.SetColumn(meta, 2);
                grid.Children.Add(meta);

                card.Child = grid;

                // Only the id is captured. On click, the handler selects that preset, previews it,
                // then redraws the cards and the summary.
                string capturedId = preset.Id;
                card.MouseLeftButtonUp += (_, _) =>
                {
                    SelectedPreset = capturedId;
                    ApplyPreview();
                    BuildPresetCards();
                    UpdateSummary();
                };

                PresetsList.Children.Add(card);
            }
        }

        /// <summary>
        /// Draws a 66×46 "application layout" mini thumbnail:
        ///  - ModernStudio: left sidebar (16px) + right content pane with
        ///    an accent header bar + content rows.
        ///  - MinimalistZen: a single content block with an accent bar on top.
        ///  - Command3D: two side-by-side panels, the right one outlined in the
        ///    accent colour with a 2px bottom border to simulate an "active" tab.
        ///  - NordicCards: three stacked cards, the middle one outlined in the
        ///    accent colour.
        ///  - SoftDashboard: 4-column KPI band with an accent filled card and
        ///    a content block below.
        /// </summary>
        private static Border BuildLayoutThumbnail(UiLayoutMode mode,
            Brush bg, Brush surf, Brush accent, Brush border)
        {
            // The frame is 66×46; its 1-pixel border and 3-pixel padding leave a 58×38 area for
            // the layout sketch.
            Border outer = new Border
            {
                Width = 66, Height = 46,
                Background = bg,
                BorderBrush = border, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(3)
            };

            Grid grid = new Grid();

            // There is no default branch, so any mode outside these five leaves the grid empty and
            // draws just the frame.
            switch (mode)
            {
                case UiLayoutMode.ModernStudio:
                {
                    // A 16-pixel sidebar; the content column takes the remaining 42 of the 58
                    // inner pixels.
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    Border sidebar = new Border { Background = surf, Margin = new Thickness(0, 0, 2, 0), CornerRadius = new CornerRadius(2) };
                    StackPanel content = new StackPanel();
                    content.Children.Add(new Border { Height = 5, Background = accent, CornerRadius = new CornerRadius(1), Margin = new Thickness(0, 0, 0, 3) });
                    content.Children.Add(new Border { Height = 20, Background = surf, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 0, 3) });
                    content.Children.Add(new Border { Height = 6, Background = surf, CornerRadius = new CornerRadius(1) });

                    Grid.SetColumn(sidebar, 0);
                    Grid.SetColumn(content, 1);
                    grid.Children.Add(sidebar);
                    grid.Children.Add(content);
                    break;
                }
                case UiLayoutMode.MinimalistZen:
                {
                    StackPanel stack = new StackPanel();
                    stack.Children.Add(new Border { Height = 5, Background = accent, Margin = new Thickness(0, 0, 0, 3) });
                    stack.Children.Add(new Border { Height = 28, Background = surf, Margin = new Thickness(0, 0, 0, 2) });
                    grid.Children.Add(stack);
                    break;
                }
                case UiLayoutMode.Command3D:
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    // The right panel is fixed at 22 pixels, so the left one gets the other 36.
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });

                    Border leftPanel = new Border { Background = surf, Margin = new Thickness(0, 0, 2, 0), CornerRadius = new CornerRadius(2), BorderBrush = border, BorderThickness = new Thickness(0,0,0,2) };
                    // Right active panel with accent underline
                    Border midPanel = new Border { Background = surf, BorderBrush = accent, BorderThickness = new Thickness(1, 1, 1, 2), CornerRadius = new CornerRadius(3) };

                    Grid.SetColumn(leftPanel, 0);
                    Grid.SetColumn(midPanel, 1);
                    grid.Children.Add(leftPanel);
                    grid.Children.Add(midPanel);
                    break;
                }
                case UiLayoutMode.NordicCards:
                {
                    StackPanel stack = new StackPanel();
                    stack.Children.Add(new Border { Height = 10, Background = surf, BorderBrush = border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 0, 3) });
                    stack.Children.Add(new Border { Height = 10, Background = surf, BorderBrush = accent, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 0, 3) });
                    stack.Children.Add(new Border { Height = 10, Background = surf, BorderBrush = border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3) });
                    grid.Children.Add(stack);
                    break;
                }
                case UiLayoutMode.SoftDashboard:
                {
                    StackPanel stack = new StackPanel();
                    // Four equal cells, the last one painted with the accent. Across 58 pixels
                    // each cell is 14.5 wide, or 12.5 after its 1-pixel side margins.
                    UniformGrid kpi = new UniformGrid { Columns = 4, Height = 11, Margin = new Thickness(0, 0, 0, 3) };
                    for (int i = 0; i < 4; i++)
                    {
                        kpi.Children.Add(new Border
                        {
                            Background = i == 3 ? accent : surf,
                            CornerRadius = new CornerRadius(3),
                            Margin = new Thickness(1, 0, 1, 0)
                        });
                    }
                    stack.Children.Add(kpi);
                    stack.Children.Add(new Border { Height = 23, Background = surf, CornerRadius = new CornerRadius(4) });
                    grid.Children.Add(stack);
                    break;
                }
            }

            outer.Child = grid;
            return outer;
        }

        // ---------- palette ------------------------------------------------

        private void BuildPaletteSwatches()
        {
            // Swatches are rebuilt on every accent change, because each button's checkmark and
            // white border are set when it is created.
            PalettePanel.Children.Clear();
            foreach (AccentSwatch swatch in ThemeManager.Palette)
            {
                Color color = (Color)ColorConverter.ConvertFromString(swatch.Hex);
                // The comparison ignores case, so an upper-cased custom entry still marks a
                // palette swatch with the same digits.
                bool selected = string.Equals(SelectedAccent, swatch.Hex, StringComparison.OrdinalIgnoreCase);

                Button btn = new Button
                {
                    Width = 34, Height = 28,
                    Margin = new Thickness(0, 0, 7, 6),
                    ToolTip = swatch.Name + " (" + swatch.Hex + ")",
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Background = new SolidColorBrush(color),
                    BorderBrush = selected ? Brushes.White : new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)),
                    BorderThickness = new Thickness(selected ? 2.5 : 1),
                    Content = selected ? "✓" : "",
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold
                };

                string capturedHex = swatch.Hex;
                btn.Click += (_, _) =>
                {
                    // A swatch click also fills the custom box, so the box shows the current
                    // accent afterwards.
                    SelectedAccent = capturedHex;
                    CustomHexBox.Text = capturedHex;
                    ApplyPreview();
                    BuildPaletteSwatches();
                    UpdateSummary();
                };

                PalettePanel.Children.Add(btn);
            }
        }

        private void UpdateSummary()
        {
            ThemePresetInfo preset = ThemeManager.GetPreset(SelectedPreset);
            // An empty accent reads as the preset default, with its hex in brackets; otherwise the
            // stored hex is shown as is.
            string accentLabel = string.IsNullOrWhiteSpace(SelectedAccent)
                ? "Varsayılan (" + preset.DefaultAccent + ")"
                : SelectedAccent;
            SelectedSummaryText.Text = preset.Name + " · Renk: " + accentLabel;
        }

        private void ApplyCustomHex_Click(object sender, RoutedEventArgs e)
        {
            // Input such as ff3b30 gets a leading '#'. If IsValidHex then accepts it, it is stored
            // upper-cased as #FF3B30.
            string raw = CustomHexBox.Text.Trim();
            if (!raw.StartsWith('#')) raw = "#" + raw;
            // On rejection, a warning is shown, and the selection, preview and box text all stay
            // as they were.
            if (!ThemeManager.IsValidHex(raw))
            {
                MessageBox.Show(this, "Geçerli bir 6 haneli Hex renk kodu girin (Örn: #FF3B30).", "Renk Kodu",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only the swatches and summary are rebuilt, since the preset cards don't depend on
            // the accent. The box keeps the text as typed, not the normalised value.
            SelectedAccent = raw.ToUpperInvariant();
            ApplyPreview();
            BuildPaletteSwatches();
            UpdateSummary();
        }

        private void ResetAccent_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the accent hands colour choice back to the preset default, which the box
            // now displays.
            SelectedAccent = string.Empty;
            CustomHexBox.Text = ThemeManager.GetPreset(SelectedPreset).DefaultAccent;
            ApplyPreview();
            BuildPaletteSwatches();
            UpdateSummary();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The preview already holds the chosen theme, so Save only sets DialogResult, which
            // closes a window shown with ShowDialog.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Reapplies the opening preset and accent and tells the callback, undoing every live
            // preview made while the dialog was open.
            ThemePresetInfo restored = ThemeManager.Apply(_originalPreset, _originalAccent);
            _onLivePreview?.Invoke(restored, _originalAccent);
            DialogResult = false;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing the window without Save or Cancel rolls the live preview back as Cancel
            // does.
            if (DialogResult == null) Cancel_Click(this, new RoutedEventArgs());
            base.OnClosing(e);
        }
    }
}
