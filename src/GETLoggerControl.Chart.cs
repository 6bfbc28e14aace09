/*
 * Draws the loaded logs on a canvas and handles mouse interaction with it. RedrawChart clears and
 * rebuilds everything from the filtered rows, the visible channels and the shared view range
 * _viewXMin/_viewXMax. Zoom, pan and reset only change that range, clamped to _dataXMin/_dataXMax,
 * and then call RedrawChart. Mouse movement finds the rows nearest the cursor, draws a crosshair,
 * fills the cursor panel, and pans while a drag is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ECUFlasher
{
    public partial class GETLoggerControl
    {
        /// <summary>
        /// All visible channels share one y scale, taken from their values in both logs after
        /// filtering. The canvas stays empty when it is under 80 px, when there is no data, or when
        /// no channel is visible.
        /// </summary>
        private void RedrawChart()
        {
            chartCanvas.Children.Clear();
            PositionHint();
            double W = chartCanvas.ActualWidth, H = chartCanvas.ActualHeight;
            if (W < 80 || H < 80 || _rows.Count == 0) return;

            // The plot area is the canvas minus padding; an 800 px wide canvas leaves 725 px.
            double pW = W - PAD_L - PAD_R;
            double pH = H - PAD_T - PAD_B;

            var visible = _channels.Where(c => c.Visible).ToList();
            if (visible.Count == 0) return;

            var rows = GetFilteredRows();
            var rows2 = GetFilteredComparisonRows();
            string xCol = string.IsNullOrEmpty(_xAxisCol) ? _timeCol : _xAxisCol;
            string xLabel = string.IsNullOrEmpty(_xAxisCol) ? _timeCol : _rpmCol + " (RPM)";

            // The y range covers rows outside the x view too, so zooming doesn't rescale y.
            var allVals = rows.SelectMany(r => visible.Where(c => r.ContainsKey(c.Name)).Select(c => r[c.Name])).ToList();
            if (rows2 != null) allVals.AddRange(rows2.SelectMany(r => visible.Where(c => r.ContainsKey(c.Name)).Select(c => r[c.Name])));
            if (allVals.Count == 0) return;

            double yMin = allVals.Min(), yMax = allVals.Max();
            // Adds 6% padding: a range of 0 to 100 becomes -6 to 106. A flat series gets ±1
            // instead, so the later division never hits zero.
            double pad = (yMax - yMin) * 0.06;
            yMin -= pad; yMax += pad;
            if (yMax == yMin) { yMax += 1; yMin -= 1; }

            double xMin = _viewXMin, xMax = _viewXMax;
            // A zero-width x range is widened to 1 to avoid dividing by zero.
            if (xMax == xMin) { xMax = xMin + 1; }

            DrawGrid(pW, pH);

            foreach (var ch in visible)
            {
                // Primary log - solid line
                var pts = new PointCollection();
                // Points join in row order, not sorted by x, so on the rpm axis the line follows
                // the log's sequence.
                foreach (var row in rows)
                {
                    if (!row.ContainsKey(xCol) || !row.ContainsKey(ch.Name)) continue;
                    double xv = row[xCol];
                    if (xv < xMin || xv > xMax) continue;
                    // Maps linearly with y flipped. An x at the view midpoint lands at PAD_L +
                    // pW/2, and yMax lands at PAD_T.
                    pts.Add(new System.Windows.Point(
                        PAD_L + (xv - xMin) / (xMax - xMin) * pW,
                        PAD_T + pH - (row[ch.Name] - yMin) / (yMax - yMin) * pH));
                }
                // A polyline needs at least two points.
                if (pts.Count >= 2)
                    chartCanvas.Children.Add(new Polyline { Points = pts, Stroke = new SolidColorBrush(ch.Color), StrokeThickness = 1.6, StrokeLineJoin = System.Windows.Media.PenLineJoin.Round });

                // Comparison log - dashed line
                if (rows2 != null && rows2.Any(r => r.ContainsKey(ch.Name)))
                {
                    // The comparison log is drawn dashed on the same scales, using its own time or
                    // rpm column.
                    string xCol2 = string.IsNullOrEmpty(_xAxisCol) ? _timeCol2 : _rpmCol2;
                    var pts2 = new PointCollection();
                    foreach (var row in rows2)
                    {
                        if (!row.ContainsKey(xCol2) || !row.ContainsKey(ch.Name)) continue;
                        double xv = row[xCol2];
                        if (xv < xMin || xv > xMax) continue;
                        pts2.Add(new System.Windows.Point(
                            PAD_L + (xv - xMin) / (xMax - xMin) * pW,
                            PAD_T + pH - (row[ch.Name] - yMin) / (yMax - yMin) * pH));
                    }
                    if (pts2.Count >= 2)
                        chartCanvas.Children.Add(new Polyline
                        {
                            Points = pts2,
                            Stroke = new SolidColorBrush(ch.Color),
                            StrokeThickness = 1.6,
                            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                            StrokeDashArray = new DoubleCollection { 5, 3 },
                            Opacity = 0.85
                        });
                }
            }

            // Axes are drawn last so they sit on top of the lines.
            DrawAxes(pW, pH, xMin, xMax, yMin, yMax, xLabel);
        }

        /// <summary>
        /// Draws 7 horizontal and 9 vertical dashed lines, giving the 6 and 8 bands that DrawAxes
        /// labels.
        /// </summary>
        private void DrawGrid(double pW, double pH)
        {
            var br = new SolidColorBrush(Color.FromArgb(35, 255, 255, 255));
            for (int i = 0; i <= 6; i++)
            { double y = PAD_T + pH * i / 6.0; chartCanvas.Children.Add(new Line { X1 = PAD_L, Y1 = y, X2 = PAD_L + pW, Y2 = y, Stroke = br, StrokeThickness = 0.7, StrokeDashArray = new DoubleCollection { 4, 4 } }); }
            for (int i = 0; i <= 8; i++)
            { double x = PAD_L + pW * i / 8.0; chartCanvas.Children.Add(new Line { X1 = x, Y1 = PAD_T, X2 = x, Y2 = PAD_T + pH, Stroke = br, StrokeThickness = 0.7, StrokeDashArray = new DoubleCollection { 4, 4 } }); }
        }

        /// <summary>
        /// Tick i counts from the top, so the value uses (6 - i). With y from -6 to 106, i = 0
        /// gives 106 and i = 3 gives 50.
        /// </summary>
        private void DrawAxes(double pW, double pH, double xMin, double xMax, double yMin, double yMax, string xLabel)
        {
            var axisBr = new SolidColorBrush(Color.FromRgb(160, 160, 160));
            var lblBr = new SolidColorBrush(Color.FromRgb(130, 130, 130));
            chartCanvas.Children.Add(new Line { X1 = PAD_L, Y1 = PAD_T, X2 = PAD_L, Y2 = PAD_T + pH, Stroke = axisBr, StrokeThickness = 1.5 });
            chartCanvas.Children.Add(new Line { X1 = PAD_L, Y1 = PAD_T + pH, X2 = PAD_L + pW, Y2 = PAD_T + pH, Stroke = axisBr, StrokeThickness = 1.5 });
            for (int i = 0; i <= 6; i++)
            {
                double val = yMin + (yMax - yMin) * (6 - i) / 6.0;
                double y = PAD_T + pH * i / 6.0;
                var lbl = new TextBlock { Text = FmtTick(val), Foreground = lblBr, FontSize = 10, FontFamily = new FontFamily("Consolas") };
                Canvas.SetLeft(lbl, 2); Canvas.SetTop(lbl, y - 8);
                chartCanvas.Children.Add(lbl);
            }
            for (int i = 0; i <= 8; i++)
            {
                double val = xMin + (xMax - xMin) * i / 8.0;
                double x = PAD_L + pW * i / 8.0;
                var lbl = new TextBlock { Text = FmtTick(val), Foreground = lblBr, FontSize = 10, FontFamily = new FontFamily("Consolas") };
                // The -16 offset roughly centres each label under its grid line.
                Canvas.SetLeft(lbl, x - 16); Canvas.SetTop(lbl, PAD_T + pH + 4);
                chartCanvas.Children.Add(lbl);
            }
            var xl = new TextBlock { Text = xLabel, Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)), FontSize = 11 };
            Canvas.SetLeft(xl, PAD_L + pW / 2 - 20); Canvas.SetTop(xl, PAD_T + pH + 20);
            chartCanvas.Children.Add(xl);
        }

        /// <summary>
        /// Converts the cursor to an x value and picks the filtered row closest in x, with rows
        /// lacking x sorted last. The whole filtered list is sorted on each move.
        /// </summary>
        private void Chart_MouseMove(object sender, MouseEventArgs e)
        {
            double W = chartCanvas.ActualWidth, H = chartCanvas.ActualHeight;
            if (W < 80 || H < 80 || _rows.Count == 0) return;
            double pW = W - PAD_L - PAD_R, pH = H - PAD_T - PAD_B;
            var pt = e.GetPosition(chartCanvas);
            // Outside the plot area the crosshair is removed and nothing else changes.
            if (pt.X < PAD_L || pt.X > PAD_L + pW || pt.Y < PAD_T || pt.Y > PAD_T + pH) { RemoveCrosshair(); return; }

            string xCol = string.IsNullOrEmpty(_xAxisCol) ? _timeCol : _xAxisCol;
            // Inverse of the draw mapping. With a view of 0 to 20, a cursor a quarter of the way
            // across gives 5.
            double xCursor = _viewXMin + (pt.X - PAD_L) / pW * (_viewXMax - _viewXMin);
            var nearest = GetFilteredRows()
                .OrderBy(r => r.ContainsKey(xCol) ? Math.Abs(r[xCol] - xCursor) : double.MaxValue).FirstOrDefault();
            // null only happens when the filtered list is empty.
            if (nearest == null) return;

            DrawCrosshair(pt.X);

            // Find nearest comparison row at same time
            Dictionary<string, double> nearest2 = null;
            var cmpRows = GetFilteredComparisonRows();
            if (cmpRows != null && cmpRows.Count > 0)
            {
                string xCol2 = string.IsNullOrEmpty(_xAxisCol) ? _timeCol2 : _rpmCol2;
                nearest2 = cmpRows
                    .OrderBy(r => r.ContainsKey(xCol2) ? Math.Abs(r[xCol2] - xCursor) : double.MaxValue).FirstOrDefault();
            }

            UpdateCursorPanel(nearest, xCol, nearest2);

            // The shift is measured from _dragViewStart, captured at mouse down, so it doesn't
            // accumulate across moves. Moving right shows earlier data.
            if (_hasDrag)
            {
                double dx = pt.X - _dragStart.X;
                double range = _viewXMax - _viewXMin;
                double shift = -(dx / pW) * range;
                double nMin = _dragViewStart + shift, nMax = nMin + range;
                // Clamping keeps the width. With range 10, data 0 to 100 and nMin at -3, the view
                // becomes 0 to 10.
                if (nMin < _dataXMin) { nMin = _dataXMin; nMax = nMin + range; }
                if (nMax > _dataXMax) { nMax = _dataXMax; nMin = nMax - range; }
                _viewXMin = nMin; _viewXMax = nMax;
                RedrawChart();
            }
        }

        /// <summary>
        /// Only one crosshair is tracked; the previous one is removed first.
        /// </summary>
        private void DrawCrosshair(double x)
        {
            RemoveCrosshair();
            _crosshairLine = new Line { X1 = x, Y1 = PAD_T, X2 = x, Y2 = chartCanvas.ActualHeight - PAD_B, Stroke = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 3 } };
            chartCanvas.Children.Add(_crosshairLine);
        }

        private void RemoveCrosshair()
        {
            if (_crosshairLine != null) { chartCanvas.Children.Remove(_crosshairLine); _crosshairLine = null; }
        }

        /// <summary>
        /// Shows a card for each visible channel present in the nearest row, plus a "vs" line when
        /// the comparison row also has that channel. The unit text only reflects which axis mode is
        /// active.
        /// </summary>
        private void UpdateCursorPanel(Dictionary<string, double> row, string xCol,
            Dictionary<string, double> row2 = null)
        {
            pnlCursorValues.Children.Clear();
            string unit = string.IsNullOrEmpty(_xAxisCol) ? "s" : "rpm";
            // A row without the x column shows 0.
            double xVal = row.ContainsKey(xCol) ? row[xCol] : 0;
            txtCursorTime.Text = xCol + " = " + xVal.ToString("F3") + " " + unit;

            foreach (var ch in _channels.Where(c => c.Visible && row.ContainsKey(c.Name)))
            {
                var card = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                    BorderBrush = new SolidColorBrush(ch.Color),
                    BorderThickness = new System.Windows.Thickness(0, 0, 0, 2),
                    Margin = new System.Windows.Thickness(3, 2, 3, 2),
                    Padding = new System.Windows.Thickness(6, 3, 6, 3)
                };
                var sp = new StackPanel();
                sp.Children.Add(new TextBlock { Text = ch.Name, Foreground = new SolidColorBrush(ch.Color), FontSize = 10, FontFamily = new FontFamily("Consolas") });
                sp.Children.Add(new TextBlock { Text = row[ch.Name].ToString("F3"), Foreground = Brushes.White, FontSize = 13, FontFamily = new FontFamily("Consolas"), FontWeight = System.Windows.FontWeights.Bold });
                if (row2 != null && row2.ContainsKey(ch.Name))
                    sp.Children.Add(new TextBlock { Text = "vs " + row2[ch.Name].ToString("F3"), Foreground = new SolidColorBrush(Color.FromArgb(190, ch.Color.R, ch.Color.G, ch.Color.B)), FontSize = 11, FontFamily = new FontFamily("Consolas"), FontStyle = System.Windows.FontStyles.Italic });
                card.Child = sp;
                pnlCursorValues.Children.Add(card);
            }
        }

        private void Chart_MouseLeave(object s, MouseEventArgs e) { RemoveCrosshair(); pnlCursorValues.Children.Clear(); }
        /// <summary>
        /// Capturing the mouse keeps move and up events coming while the pointer leaves the canvas,
        /// so a drag always ends.
        /// </summary>
        private void Chart_MouseDown(object s, MouseButtonEventArgs e) { _hasDrag = true; _dragStart = e.GetPosition(chartCanvas); _dragViewStart = _viewXMin; chartCanvas.CaptureMouse(); }
        private void Chart_MouseUp(object s, MouseButtonEventArgs e) { _hasDrag = false; chartCanvas.ReleaseMouseCapture(); }

        /// <summary>
        /// Scrolling up narrows the view to 0.85 of its width and scrolling down widens it by 1.15,
        /// around the centre, clamped to the data. A view of 0 to 10 scrolled up becomes 0.75 to
        /// 9.25.
        /// </summary>
        private void Chart_MouseWheel(object s, MouseWheelEventArgs e)
        {
            if (_rows.Count == 0) return;
            double factor = e.Delta > 0 ? 0.85 : 1.15;
            double center = (_viewXMin + _viewXMax) / 2, half = (_viewXMax - _viewXMin) / 2 * factor;
            _viewXMin = Math.Max(_dataXMin, center - half); _viewXMax = Math.Min(_dataXMax, center + half);
            // A view narrower than 0.01 is reset to 0.01 wide around the old centre.
            if (_viewXMax - _viewXMin < 0.01) { _viewXMin = center - 0.005; _viewXMax = center + 0.005; }
            RedrawChart();
        }

        private void ZoomIn_Click(object s, RoutedEventArgs e)
        {
            // Buttons zoom by 0.7 and 1.4 about the centre, with the same clamping.
            double center = (_viewXMin + _viewXMax) / 2, half = (_viewXMax - _viewXMin) / 2 * 0.7;
            _viewXMin = Math.Max(_dataXMin, center - half); _viewXMax = Math.Min(_dataXMax, center + half);
            RedrawChart();
        }

        private void ZoomOut_Click(object s, RoutedEventArgs e)
        {
            double center = (_viewXMin + _viewXMax) / 2, half = (_viewXMax - _viewXMin) / 2 * 1.4;
            _viewXMin = Math.Max(_dataXMin, center - half); _viewXMax = Math.Min(_dataXMax, center + half);
            RedrawChart();
        }

        private void ZoomReset_Click(object s, RoutedEventArgs e) { _viewXMin = _dataXMin; _viewXMax = _dataXMax; RedrawChart(); }
        private void Chart_SizeChanged(object s, SizeChangedEventArgs e) { RedrawChart(); PositionHint(); }

        /// <summary>
        /// Centres the hint, treating it as about 300 × 20 px and never placing it at a negative
        /// position.
        /// </summary>
        private void PositionHint()
        {
            System.Windows.Controls.Canvas.SetLeft(txtChartHint, Math.Max(0, (chartCanvas.ActualWidth - 300) / 2));
            System.Windows.Controls.Canvas.SetTop(txtChartHint, Math.Max(0, (chartCanvas.ActualHeight - 20) / 2));
        }

        /// <summary>
        /// Examples: 12345 gives "1.2e4", 0.005 gives "5e-3", 250 gives "250.0", 3.14159 gives
        /// "3.14", and 0 gives "0.00".
        /// </summary>
        private static string FmtTick(double v)
        {
            if (Math.Abs(v) >= 10000 || (Math.Abs(v) < 0.01 && v != 0)) return v.ToString("0.#e0");
            return Math.Abs(v) >= 100 ? v.ToString("F1") : v.ToString("F2");
        }
    }
}
