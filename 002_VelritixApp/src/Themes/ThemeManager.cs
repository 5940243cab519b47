using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace Velritix.App.Themes
{
    public enum UiLayoutMode
    {
        ModernStudio,
        MinimalistZen,
        Command3D,
        NordicCards,
        SoftDashboard
    }

    public sealed class ThemePresetInfo
    {
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Tagline { get; init; } = string.Empty;
        public bool IsDark { get; init; }
        public UiLayoutMode LayoutMode { get; init; }
        public string Bg { get; init; } = "#FFFFFF";
        public string Surface { get; init; } = "#FFFFFF";
        public string Text { get; init; } = "#000000";
        public string Muted { get; init; } = "#808080";
        public string Border { get; init; } = "#C0C0C0";
        /// <summary>"#RRGGBB", used when no accent of the user's own is set.</summary>
        public string DefaultAccent { get; init; } = "#FF3B30";
        public double CardRadius { get; init; }
        public double BottomDepthWidth { get; init; }
    }

    public sealed class AccentSwatch
    {
        public string Name { get; init; } = string.Empty;
        public string Hex { get; init; } = string.Empty;
    }

    /// <summary>
    /// The theme presets, one per layout mode, and the accent palette. Apply puts the preset's
    /// brushes into the application's resources, where the windows take them by DynamicResource.
    /// </summary>
    public static class ThemeManager
    {
        public static IReadOnlyList<ThemePresetInfo> Presets { get; } = new[]
        {
            new ThemePresetInfo
            {
                Id = "ModernKoyu", Name = "Modern Koyu", Tagline = "Sol menülü koyu stüdyo düzeni, alt detay çekmecesi.",
                IsDark = true, LayoutMode = UiLayoutMode.ModernStudio,
                Bg = "#0F1117", Surface = "#171A23", Text = "#E6E8EE", Muted = "#8A90A2", Border = "#2A2F40",
                DefaultAccent = "#FF3B30", CardRadius = 8, BottomDepthWidth = 1
            },
            new ThemePresetInfo
            {
                Id = "ZenSade", Name = "Zen Sade", Tagline = "Az öğe, bol boşluk; yalnızca liste ve sade bir alt bilgi.",
                IsDark = false, LayoutMode = UiLayoutMode.MinimalistZen,
                Bg = "#F7F6F2", Surface = "#FFFFFF", Text = "#22252B", Muted = "#7B7F88", Border = "#E2E0DA",
                DefaultAccent = "#2F855A", CardRadius = 4, BottomDepthWidth = 1
            },
            new ThemePresetInfo
            {
                Id = "Komuta3B", Name = "Komuta 3B", Tagline = "Sağda canlı denetçi paneli, derinlikli kartlar.",
                IsDark = true, LayoutMode = UiLayoutMode.Command3D,
                Bg = "#0B0E14", Surface = "#141A24", Text = "#DDE3EE", Muted = "#7F8AA3", Border = "#243044",
                DefaultAccent = "#38BDF8", CardRadius = 6, BottomDepthWidth = 3
            },
            new ThemePresetInfo
            {
                Id = "Iskandinav", Name = "İskandinav Kartlar", Tagline = "Açık, serin tonlarda kart görünümü.",
                IsDark = false, LayoutMode = UiLayoutMode.NordicCards,
                Bg = "#ECEFF4", Surface = "#FFFFFF", Text = "#2E3440", Muted = "#6B7385", Border = "#D8DEE9",
                DefaultAccent = "#5E81AC", CardRadius = 10, BottomDepthWidth = 1
            },
            new ThemePresetInfo
            {
                Id = "YumusakPano", Name = "Yumuşak Pano", Tagline = "Üstte özet göstergeleri olan yumuşak köşeli pano.",
                IsDark = false, LayoutMode = UiLayoutMode.SoftDashboard,
                Bg = "#F4F1FA", Surface = "#FFFFFF", Text = "#2D2640", Muted = "#857C99", Border = "#E4DEF0",
                DefaultAccent = "#8B5CF6", CardRadius = 14, BottomDepthWidth = 2
            }
        };

        public static IReadOnlyList<AccentSwatch> Palette { get; } = new[]
        {
            new AccentSwatch { Name = "Kırmızı", Hex = "#FF3B30" },
            new AccentSwatch { Name = "Turuncu", Hex = "#FF9500" },
            new AccentSwatch { Name = "Sarı", Hex = "#FFCC00" },
            new AccentSwatch { Name = "Yeşil", Hex = "#34C759" },
            new AccentSwatch { Name = "Turkuaz", Hex = "#14B8A6" },
            new AccentSwatch { Name = "Mavi", Hex = "#0A84FF" },
            new AccentSwatch { Name = "Mor", Hex = "#8B5CF6" },
            new AccentSwatch { Name = "Pembe", Hex = "#EC4899" }
        };

        /// <summary>Case is ignored; an unknown or blank id gives ModernKoyu.</summary>
        public static ThemePresetInfo GetPreset(string id) =>
            Presets.FirstOrDefault(p => p.Id.Equals(id?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Presets[0];

        public static bool IsValidHex(string hex) => hex != null && Regex.IsMatch(hex, "^#[0-9A-Fa-f]{6}$");

        public static ThemePresetInfo Apply(string presetId, string accentHex)
        {
            var preset = GetPreset(presetId);
            var resources = Application.Current.Resources;
            resources["BgBrush"] = Brush(preset.Bg);
            resources["SurfaceBrush"] = Brush(preset.Surface);
            resources["TextBrush"] = Brush(preset.Text);
            resources["MutedBrush"] = Brush(preset.Muted);
            resources["BorderBrush"] = Brush(preset.Border);
            resources["AccentBrush"] = Brush(IsValidHex(accentHex) ? accentHex : preset.DefaultAccent);
            resources["SuccessBrush"] = Brush(preset.IsDark ? "#22C55E" : "#15803D");
            resources["WarnBrush"] = Brush(preset.IsDark ? "#F59E0B" : "#B45309");
            resources["InfoBrush"] = Brush(preset.IsDark ? "#38BDF8" : "#0369A1");
            return preset;
        }

        private static SolidColorBrush Brush(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
