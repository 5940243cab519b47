/*
 * Plots a list of speed samples as a filled line chart inside a rounded frame. UpdateSamples
 * stores the list and requests a redraw. OnRender then spaces the samples evenly across the width
 * and scales them against the largest value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Velritix.App.Controls
{
    /// <summary>
    /// Lightweight live area sparkline drawn with DrawingContext geometry.
    /// </summary>
    public sealed class SpeedGraphControl : FrameworkElement
    {
        private static readonly SolidColorBrush BgFill = new(Color.FromRgb(20, 22, 30));
        private static readonly Pen BorderPen = new(new SolidColorBrush(Color.FromRgb(42, 47, 64)), 1);
        private static readonly Pen LinePen = new(new SolidColorBrush(Color.FromRgb(255, 59, 48)), 1.8);
        private static readonly SolidColorBrush AreaFill = new(Color.FromArgb(65, 255, 59, 48));

        private IReadOnlyList<double> _samples = Array.Empty<double>();

        public void UpdateSamples(IReadOnlyList<double> samples)
        {
            // The list is kept by reference, not copied, so later changes by the caller appear at
            // the next render.
            _samples = samples;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            double w = ActualWidth;
            double h = ActualHeight;
            if (w <= 4 || h <= 4) return;

            Rect bounds = new(0, 0, w, h);
            dc.DrawRoundedRectangle(BgFill, BorderPen, bounds, 5, 5);

            // A line needs two points, and a single sample would make the step below divide by
            // zero.
            if (_samples.Count < 2) return;

            // The scale top sits 15% above the peak but never below 65536, so a near-idle series
            // stays low instead of filling the height.
            double maxV = Math.Max(65536, _samples.Max() * 1.15);
            double step = (w - 4) / (_samples.Count - 1);

            StreamGeometry line = new();
            StreamGeometry area = new();
            using (StreamGeometryContext lc = line.Open())
            using (StreamGeometryContext ac = area.Open())
            {
                for (int i = 0; i < _samples.Count; i++)
                {
                    double x = 2 + i * step;
                    double normalized = Math.Clamp(_samples[i] / maxV, 0, 1);
                    // Values map into the band from y = h − 3 down by up to h − 8. Example: with h
                    // 48 and a peak of 100000, maxV is 115000, so a sample of 57500 lands at y 25.
                    double y = h - 3 - normalized * (h - 8);

                    if (i == 0)
                    {
                        lc.BeginFigure(new Point(x, y), isFilled: false, isClosed: false);
                        // The area figure starts on the baseline at the first x, climbs to the
                        // first sample and follows the line. It then drops back to the baseline at
                        // the last x, and closing the figure seals the bottom edge.
                        ac.BeginFigure(new Point(x, h - 2), isFilled: true, isClosed: true);
                        ac.LineTo(new Point(x, y), isStroked: false, isSmoothJoin: false);
                    }
                    else
                    {
                        lc.LineTo(new Point(x, y), isStroked: true, isSmoothJoin: false);
                        ac.LineTo(new Point(x, y), isStroked: false, isSmoothJoin: false);
                    }
                }
                ac.LineTo(new Point(2 + (_samples.Count - 1) * step, h - 2), isStroked: false, isSmoothJoin: false);
            }

            line.Freeze();
            area.Freeze();
            // The area is drawn first so the stroked line sits on top of it.
            dc.DrawGeometry(AreaFill, null, area);
            dc.DrawGeometry(null, LinePen, line);
        }
    }
}
