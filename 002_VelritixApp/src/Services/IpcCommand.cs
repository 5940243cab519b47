using System.Collections.Generic;

namespace Velritix.App.Services
{
    /// <summary>
    /// A request sent to the running copy over the pipe: "focus", "add_url" (Url and its options)
    /// or "add_batch" (Items, with the top-level values as their defaults).
    /// </summary>
    public sealed class IpcCommand
    {
        public string Action { get; set; } = "focus";
        public string Url { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string Quality { get; set; } = string.Empty;
        public string Cookies { get; set; } = string.Empty;
        public string Referer { get; set; } = string.Empty;
        public string UserAgent { get; set; } = string.Empty;
        public string SaveSubfolder { get; set; } = string.Empty;
        public bool AutoStart { get; set; }
        public List<IpcItem> Items { get; set; } = new();
    }

    public sealed class IpcItem
    {
        public string Url { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string Quality { get; set; } = string.Empty;
        public string Cookies { get; set; } = string.Empty;
        public string Referer { get; set; } = string.Empty;
        public string UserAgent { get; set; } = string.Empty;
    }
}
