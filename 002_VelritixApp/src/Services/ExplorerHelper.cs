using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Velritix.App.Services
{
    public static class ExplorerHelper
    {
        /// <summary>Opens Explorer with the file selected when it exists, else its folder.</summary>
        public static void OpenOrFocusFolder(string finalFilePath, string saveDirectory)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(finalFilePath) && File.Exists(finalFilePath))
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{finalFilePath}\"") { UseShellExecute = true });
                else if (!string.IsNullOrWhiteSpace(saveDirectory) && Directory.Exists(saveDirectory))
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{saveDirectory}\"") { UseShellExecute = true });
            }
            catch (Win32Exception) { }
        }
    }
}
