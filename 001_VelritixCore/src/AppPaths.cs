/*
 * Works out where the application keeps its data and where it finds external executables. Portable
 * mode is detected by a portable.flag file beside the executable or one folder above it. In that
 * mode data goes in a "data" folder under the located project root; otherwise it goes under the
 * user's local application data folder. The data getters create their folder on every access, so
 * callers always receive a directory that exists. FindTool tries an ordered chain of locations for
 * each candidate, and the Detect helpers feed it fixed candidate lists.
 */
using System;
using System.IO;

namespace Velritix.Core
{
    public static class AppPaths
    {
        /// <summary>
        /// Trailing separators are stripped so Directory.GetParent returns the real parent; for
        /// "C:\app\" it would otherwise return "C:\app" itself.
        /// </summary>
        public static string AppDirectory
            => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        public static bool IsPortableMode
        {
            get
            {
                // Only two levels are checked here, the app folder and its parent, while
                // FindProjectRoot searches further up.
                if (File.Exists(Path.Combine(AppDirectory, "portable.flag"))) return true;
                string? parent = Directory.GetParent(AppDirectory)?.FullName;
                if (!string.IsNullOrEmpty(parent) && File.Exists(Path.Combine(parent, "portable.flag"))) return true;
                return false;
            }
        }

        public static string DataDirectory
        {
            get
            {
                // In portable mode the root can lie up to five levels above the app folder. If
                // none is found, data sits beside the executable.
                string dir = IsPortableMode
                    ? Path.Combine(FindProjectRoot(AppDirectory) ?? AppDirectory, "data")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brisadex Download Manager");
                // CreateDirectory does nothing when the folder exists, but this file-system call
                // runs on every read of the property.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Reading any of these paths creates the data folder through DataDirectory, but never the
        /// file itself.
        /// </summary>
        public static string DatabasePath => Path.Combine(DataDirectory, "velritix.db");
        public static string SettingsPath => Path.Combine(DataDirectory, "settings.json");
        public static string LicensePath => Path.Combine(DataDirectory, "license.dat");

        public static string MediaCacheDirectory
        {
            get
            {
                string dir = Path.Combine(DataDirectory, "ytdlp_cache");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string DefaultUserDownloadsDirectory
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                // A failure to create the folder is ignored, so the returned path may not exist.
                try { Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }

        /// <summary>
        /// Checks startDir and up to five ancestors (depth 0 to 5). It returns the first folder
        /// holding portable.flag or holding both a src and a tools subfolder, and null if none
        /// match or the file-system root is passed.
        /// </summary>
        private static string? FindProjectRoot(string startDir)
        {
            var dir = new DirectoryInfo(startDir);
            for (int depth = 0; depth < 6 && dir != null; dir = dir.Parent, depth++)
            {
                if (File.Exists(Path.Combine(dir.FullName, "portable.flag"))
                    || (Directory.Exists(Path.Combine(dir.FullName, "src")) && Directory.Exists(Path.Combine(dir.FullName, "tools"))))
                    return dir.FullName;
            }
            return null;
        }

        /// <summary>
        /// Resolve a tool in this order: explicit path -> tools\\ under app dir -> tools\\ under project root (dev)
        /// -> bare exe name (PATH lookup). Never "guess randomly" - if the user gave an explicit path that doesn't
        /// exist, we keep going down the chain rather than trusting the bad path.
        /// </summary>
        public static string FindTool(string preferredPath, params string[] candidates)
        {
            // 1) explicit user path
            if (!string.IsNullOrWhiteSpace(preferredPath) && File.Exists(preferredPath)) return preferredPath;

            string toolsDir = Path.Combine(AppDirectory, "tools");
            // Without a project root this equals toolsDir, so the same file is checked twice.
            string projTools = Path.Combine(FindProjectRoot(AppDirectory) ?? AppDirectory, "tools");

            // Each relative candidate goes through every location before the next candidate is
            // tried, so a first candidate found on PATH wins over a later one sitting in the tools
            // folder.
            foreach (var c in candidates)
            {
                if (string.IsNullOrWhiteSpace(c)) continue;
                // Rooted candidates are only tested for existence and are never combined with the
                // tools folders.
                if (Path.IsPathRooted(c))
                {
                    if (File.Exists(c)) return c;
                    continue;
                }
                string p = Path.Combine(toolsDir, c);
                if (File.Exists(p)) return p;
                string pp = Path.Combine(projTools, c);
                if (File.Exists(pp)) return pp;
                string inPath = FindInSystemPath(c);
                if (!string.IsNullOrEmpty(inPath)) return inPath;
            }
            // An empty string means nothing was found, and callers must check for it.
            return string.Empty;
        }

        /// <summary>
        /// Matches only the exact file name in each PATH entry, with no extensions appended. An
        /// entry that makes Path.Combine or File.Exists throw is skipped.
        /// </summary>
        private static string FindInSystemPath(string exeName)
        {
            var paths = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in paths)
            {
                try { string f = Path.Combine(p.Trim(), exeName); if (File.Exists(f)) return f; } catch { }
            }
            return string.Empty;
        }

        /// <summary>
        /// For Python a fixed rooted path is tried before the name-based search; yt-dlp and node
        /// try the name first.
        /// </summary>
        public static string DetectPython(string preferred = "")
            => FindTool(preferred, @"G:\Program Files\Python313\python.exe", "python.exe");
        public static string DetectYtDlp(string preferred = "")
            => FindTool(preferred, "yt-dlp.exe", @"G:\Program Files\Python313\Scripts\yt-dlp.exe");
        /// <summary>
        /// The bare name is tried first; the rooted fallbacks are checked only for existence, in
        /// the order listed.
        /// </summary>
        public static string DetectFfmpeg(string preferred = "")
            => FindTool(preferred,
                "ffmpeg.exe",
                @"G:\VoxCPM2-Studio\.venv\Scripts\ffmpeg.exe",
                @"G:\F5-TTS\.venv\Scripts\ffmpeg.exe",
                @"G:\VoiceStudio\data\media_tools\shims\ffmpeg.exe",
                @"G:\Program Files\Topaz Labs LLC\Topaz Video\ffmpeg.exe");
        public static string DetectNode(string preferred = "")
            => FindTool(preferred, "node.exe", @"G:\Program Files\nodejs\node.exe");
    }
}
