/*
 * Table-driven checks of the static rules in UrlInspector, DownloadItem.DetectCategory and
 * BatchUrlExpander, each input paired with its exact expected result.
 */
using System.Globalization;
using Velritix.Core.Engine;
using Velritix.Core.Models;
using Xunit;

namespace Velritix.Core.Tests;

/// <summary>The rules the download jobs rest on: engine choice, names, categories, batch patterns.</summary>
public class RuleTests
{
    /// <summary>
    /// The extension match ignores case and the query. A subdomain of a known media host picks
    /// yt-dlp, while a host that only ends in the same letters stays DirectHttp.
    /// </summary>
    [Theory]
    [InlineData("https://cdn.example.com/live/index.M3U8?token=abc", DownloadEngineType.HlsStream)]
    [InlineData("https://m.youtube.com/watch?v=1", DownloadEngineType.MediaYtDlp)]
    [InlineData("https://x.com/user/status/1", DownloadEngineType.MediaYtDlp)]
    [InlineData("https://notyoutube.com/watch?v=1", DownloadEngineType.DirectHttp)]
    [InlineData("https://example.com/setup.exe", DownloadEngineType.DirectHttp)]
    public void DetectEngine(string url, DownloadEngineType expected) => Assert.Equal(expected, UrlInspector.DetectEngine(url));

    [Fact]
    public void FileNamesAreMadeSafe()
    {
        // Dropping <, >, :, the tab, ? and * turns the input into " ab c. ", and trimming the
        // surrounding spaces and dots then leaves "ab c".
        Assert.Equal("ab c", UrlInspector.SanitizeFileName(" a<b>:\t c?*. ", "x"));
        Assert.Equal("yedek", UrlInspector.SanitizeFileName(" ... ", "yedek"));
        // The last path segment is percent-decoded as UTF-8 and the query is dropped; with no
        // segment, the fallback is returned.
        Assert.Equal("Yıllık Rapor.pdf", UrlInspector.ExtractFileNameFromUrl("https://h.example/d/Y%C4%B1ll%C4%B1k%20Rapor.pdf?v=2", "x"));
        Assert.Equal("indirme", UrlInspector.ExtractFileNameFromUrl("https://h.example/", "indirme"));
    }

    /// <summary>
    /// Only a single http or https URL to a file or media page counts; an HTML page, two URLs or an
    /// ftp address do not.
    /// </summary>
    [Theory]
    [InlineData("https://h.example/belge.pdf", true)]
    [InlineData("https://youtu.be/abc", true)]
    [InlineData("https://h.example/sayfa.html", false)]
    [InlineData("https://h.example/a.zip https://h.example/b.zip", false)]
    [InlineData("ftp://h.example/a.zip", false)]
    public void CapturableUrls(string text, bool expected) => Assert.Equal(expected, UrlInspector.LooksLikeCapturableUrl(text));

    [Fact]
    public void SizesAndSpeedsAreFormatted()
    {
        // Fixes the decimal separator to a dot for the expected strings.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("0 B/sn", UrlInspector.FormatSpeed(0));
        Assert.Equal("1.5 KB", UrlInspector.FormatBytes(1536));
        Assert.Equal("2.0 MB/sn", UrlInspector.FormatSpeed(2 * 1024 * 1024));
        Assert.Equal("3.00 GB", UrlInspector.FormatBytes(3L * 1024 * 1024 * 1024));
    }

    /// <summary>
    /// The first case takes its category from the .zip in the path, not the .pdf in the query; for
    /// yt-dlp, the quality mp3 decides Muzik.
    /// </summary>
    [Theory]
    [InlineData("https://h.example/a.zip?x=1.pdf", DownloadEngineType.DirectHttp, "best", DownloadCategory.Sikistirilmis)]
    [InlineData("FILM.MKV", DownloadEngineType.DirectHttp, "best", DownloadCategory.Videolar)]
    [InlineData("https://youtu.be/abc", DownloadEngineType.MediaYtDlp, "mp3", DownloadCategory.Muzik)]
    [InlineData("https://youtu.be/abc", DownloadEngineType.MediaYtDlp, "1080", DownloadCategory.Videolar)]
    [InlineData("https://h.example/x.m3u8", DownloadEngineType.HlsStream, "best", DownloadCategory.Videolar)]
    [InlineData("https://h.example/kurulum", DownloadEngineType.DirectHttp, "best", DownloadCategory.Genel)]
    public void DetectCategory(string name, DownloadEngineType engine, string quality, DownloadCategory expected) =>
        Assert.Equal(expected, DownloadItem.DetectCategory(name, engine, quality));

    /// <summary>
    /// The cases in order: the zero padding of 08 is kept; :3 steps 1, 4, 7; 10-1 with step 4 gives
    /// 10, 6, 2; with two brackets the first varies fastest. In the last case, the # line, a
    /// duplicate differing only in case and the ftp line are dropped, while [a-B], which mixes
    /// cases, stays literal.
    /// </summary>
    [Theory]
    [InlineData("http://h/[08-10].jpg", "http://h/08.jpg|http://h/09.jpg|http://h/10.jpg")]
    [InlineData("http://h/[1-7:3].jpg", "http://h/1.jpg|http://h/4.jpg|http://h/7.jpg")]
    [InlineData("http://h/[10-1:4].jpg", "http://h/10.jpg|http://h/6.jpg|http://h/2.jpg")]
    [InlineData("http://h/[c-a][1-2]", "http://h/c1|http://h/b1|http://h/a1|http://h/c2|http://h/b2|http://h/a2")]
    [InlineData("# yorum\nhttp://h/a\nHTTP://h/A\nftp://h/b\nhttp://h/[a-B]", "http://h/a|http://h/[a-B]")]
    public void BatchPatternsExpand(string input, string expected) =>
        Assert.Equal(expected.Split('|'), BatchUrlExpander.ExpandInput(input));

    [Fact]
    public void BatchStopsAtTheLimit() =>
        Assert.Equal(new[] { "http://h/1", "http://h/2", "http://h/3" }, BatchUrlExpander.ExpandInput("http://h/[1-100]", maxTotal: 3));
}
