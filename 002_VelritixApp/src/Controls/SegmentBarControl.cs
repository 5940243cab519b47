/*
 * Draws a download's progress as a rounded track. A completed download fills the whole track
 * green. With at least two segments and a known total, each byte range gets its own proportional
 * fill. Otherwise a single bar shows the overall percent. UpdateFrom copies the item's values into
 * private fields and requests a redraw, and OnRender draws only from that copy.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Velritix.Core.Models;

namespace Velritix.App.Controls
{
    /// <summary>
    /// Segmented progress bar in Internet Download Manager tradition: the bar is
    /// sliced into segments which fill independently as each connection
    /// advances. Shows an approximate overall percent when per-segment detail
    /// isn't available (single-stream downloads).
    /// </summary>
    public sealed class SegmentBarControl : FrameworkElement
    {
        private static readonly SolidColorBrush TrackBrush = new(Color.FromRgb(30, 34, 46));
        private static readonly SolidColorBrush BorderStroke = new(Color.FromRgb(48, 54, 72));
        private static readonly SolidColorBrush ActiveBrush = new(Color.FromRgb(255, 59, 48));
        private static readonly SolidColorBrush DoneBrush = new(Color.FromRgb(34, 197, 94));
        private static readonly SolidColorBrush PendingBrush = new(Color.FromRgb(56, 189, 248));
        private static readonly Pen DividerPen = new(new SolidColorBrush(Color.FromArgb(130, 13, 14, 18)), 1);

        /// <summary>
        /// Snapshot of each segment's byte range, bytes done and status. The end is inclusive, as
        /// the width formula's end + 1 shows.
        /// </summary>
        private List<(long start, long end, long downloaded, SegmentStatus status)> _segments = new();
        private long _totalBytes;
        private double _fallbackPct;
        private DownloadStatus _status;

        /// <summary>
        /// No reference to the item is kept, so the bar only changes when this is called again with
        /// fresh data.
        /// </summary>
        public void UpdateFrom(DownloadItem item)
        {
            // A null item clears every field, leaving just the empty track on the next render.
            if (item is null)
            {
                _totalBytes = 0;
                _fallbackPct = 0;
                _status = DownloadStatus.Pending;
                _segments.Clear();
                InvalidateVisual();
                return;
            }

            _totalBytes = item.TotalBytes;
            _fallbackPct = item.ProgressPercent;
            _status = item.Status;

            List<(long, long, long, SegmentStatus)> next = new();
            // Copying under a lock on the list stops a writer that takes the same lock from
            // changing it mid-enumeration. The finished copy is then swapped in whole rather than
            // edited in place.
            lock (item.Segments)
            {
                foreach (SegmentState seg in item.Segments)
                    next.Add((seg.StartByte, seg.EndByte, seg.DownloadedBytes, seg.Status));
            }
            _segments = next;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            double w = ActualWidth;
            double h = ActualHeight;
            // Too small for the 1-pixel inset and rounded corners, so nothing is drawn.
            if (w <= 4 || h <= 4) return;

            Rect trackRect = new(0, 0, w, h);
            dc.DrawRoundedRectangle(TrackBrush, new Pen(BorderStroke, 1), trackRect, 5, 5);

            // Completion overrides segment data: the inner area turns green whatever the byte
            // counts say.
            if (_status == DownloadStatus.Completed)
            {
                dc.DrawRoundedRectangle(DoneBrush, null,
                    new Rect(1, 1, Math.Max(0, w - 2), Math.Max(0, h - 2)), 4, 4);
                return;
            }

            // One segment, or a total of zero, falls through to the percent bar, which also keeps
            // the divisions below from using a zero total.
            if (_segments.Count > 1 && _totalBytes > 0)
            {
                double usable = w - 2;
                double barHeight = h - 2;
                foreach (var seg in _segments)
                {
                    // Byte offsets map linearly onto the width inside the 1-pixel border. Example:
                    // total 1000 bytes and width 202 give usable 200; a segment 500–749 with 125
                    // bytes done starts at x 101, spans 50 and fills 25.
                    double x = 1 + (seg.start * usable / _totalBytes);
                    double segWidth = (seg.end + 1 - seg.start) * usable / _totalBytes;
                    double fill = seg.downloaded * usable / _totalBytes;
                    // The fill is capped at the segment's own slot, so it never spills into the
                    // next one.
                    fill = Math.Clamp(fill, 0, Math.Max(0, segWidth - 0));

                    // Fills under half a pixel are skipped; a Done segment uses the green brush,
                    // any other status the red one.
                    if (fill > 0.5)
                    {
                        SolidColorBrush fillBrush = seg.status == SegmentStatus.Done ? DoneBrush : ActiveBrush;
                        dc.DrawRectangle(fillBrush, null, new Rect(x, 1, fill, barHeight));
                    }

                    // segment divider
                    if (x > 2)
                        dc.DrawLine(DividerPen, new Point(x, 1), new Point(x, h - 1));
                }
            }
            else if (_fallbackPct > 0)
            {
                // Example: 40 percent on width 102 gives a 40-pixel fill. Paused downloads use the
                // pending brush instead of the active one.
                double fill = Math.Clamp((w - 2) * (_fallbackPct / 100.0), 0, w - 2);
                SolidColorBrush fillBrush = _status == DownloadStatus.Paused ? PendingBrush : ActiveBrush;
                dc.DrawRoundedRectangle(fillBrush, null, new Rect(1, 1, fill, h - 2), 4, 4);
            }
        }
    }
}
