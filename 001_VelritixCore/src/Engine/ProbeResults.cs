namespace Velritix.Core.Engine
{
    public sealed class HttpProbeResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        /// <summary>-1 when the server does not tell the size.</summary>
        public long ContentLength { get; set; } = -1;
        public bool SupportsRange { get; set; }
        public string ETag { get; set; } = string.Empty;
        public string LastModified { get; set; } = string.Empty;
    }

    public sealed class MediaProbeInfo
    {
        public bool Ok { get; set; }
        public string Title { get; set; } = string.Empty;
        public double DurationSeconds { get; set; }
        public string Error { get; set; } = string.Empty;
    }
}
