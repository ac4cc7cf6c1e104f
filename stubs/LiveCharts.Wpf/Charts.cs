// Stand-in for the LiveCharts.Wpf chart library (no registry here serves it): the series, values,
// axes and the two charts that ShopSurveyFragment uses. The charts draw plainly: a line through
// the points of each line series, and one slice a pie series.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCharts
{
    public enum LegendLocation { None, Bottom }

    public enum TooltipSelectionMode { SharedXInSeries }

    /// <summary>The values of one series; each value is drawn as a number.</summary>
    public interface IChartValues
    {
        IEnumerable<double> Numbers();
    }

    public class ChartValues<T> : ObservableCollection<T>, IChartValues
    {
        public IEnumerable<double> Numbers()
        {
            foreach (var value in this)
            {
                yield return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
        }
    }

    public class SeriesCollection : ObservableCollection<Wpf.Series> { }
}

namespace LiveCharts.Defaults
{
    /// <summary>A point of a series; ShopSurveyFragment only keeps an (empty) list of them.</summary>
    public class ObservablePoint
    {
    }
}

namespace LiveCharts.Wpf
{
    public abstract class Series
    {
        public string Title { get; set; }
        public IChartValues Values { get; set; }
        /// <summary>
        /// DataLabels is only stored here, and neither chart draws value labels. LiveCharts shows
        /// each point's value when it is set.
        /// </summary>
        public bool DataLabels { get; set; }
    }

    public class LineSeries : Series { }

    public class PieSeries : Series { }

    public class Axis : FrameworkElement
    {
        public IList<string> Labels { get; set; }
        /// <summary>
        /// LabelFormatter is never called here, so the y axis gets no labels. LiveCharts formats
        /// its axis labels with it.
        /// </summary>
        public Func<double, string> LabelFormatter { get; set; }
        public double MinValue { get; set; } = double.NaN;
        public double MaxValue { get; set; } = double.NaN;
    }

    public class DefaultTooltip : UserControl
    {
        public TooltipSelectionMode SelectionMode { get; set; }
    }

    public abstract class Chart : Control
    {
        private SeriesCollection mSeries;

        /// <summary>
        /// LegendLocation is only stored, and no legend is drawn, unlike LiveCharts.
        /// </summary>
        public LegendLocation LegendLocation { get; set; }

        public SeriesCollection Series
        {
            get => mSeries;
            set
            {
                mSeries = value;
                // The chart repaints only when a whole new collection is assigned, so adding
                // series or values later does not redraw it. LiveCharts updates on such collection
                // changes.
                InvalidateVisual();
            }
        }

        protected static readonly Brush[] Palette =
        {
            Brushes.SteelBlue, Brushes.DarkOrange, Brushes.SeaGreen, Brushes.Firebrick, Brushes.MediumPurple, Brushes.Goldenrod
        };

        protected static FormattedText Text(string text, Visual visual) => new FormattedText(text ?? "", CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Brushes.Black, VisualTreeHelper.GetDpi(visual).PixelsPerDip);
    }

    public class CartesianChart : Chart
    {
        public List<Axis> AxisX { get; } = new List<Axis>();
        public List<Axis> AxisY { get; } = new List<Axis>();
        public object DataTooltip { get; set; }

        protected override void OnRender(DrawingContext dc)
        {
            var lines = Series?.OfType<LineSeries>().Where(s => s.Values != null).ToList();
            if (lines == null || lines.Count == 0 || ActualWidth <= 0 || ActualHeight <= 0) return;
            var all = lines.SelectMany(s => s.Values.Numbers()).ToList();
            if (all.Count == 0) return;
            var yAxis = AxisY.FirstOrDefault();
            var min = yAxis != null && !double.IsNaN(yAxis.MinValue) ? yAxis.MinValue : all.Min();
            var max = yAxis != null && !double.IsNaN(yAxis.MaxValue) ? yAxis.MaxValue : all.Max();
            if (max <= min) max = min + 1;
            const double pad = 24;
            var width = ActualWidth - 2 * pad;
            var height = ActualHeight - 2 * pad;
            dc.DrawLine(new Pen(Brushes.Gray, 1), new Point(pad, pad + height), new Point(pad + width, pad + height));
            for (var n = 0; n < lines.Count; n++)
            {
                var values = lines[n].Values.Numbers().ToList();
                var pen = new Pen(Palette[n % Palette.Length], 2);
                var step = values.Count > 1 ? width / (values.Count - 1) : 0;
                Point? last = null;
                for (var i = 0; i < values.Count; i++)
                {
                    var point = new Point(pad + i * step, pad + height - (values[i] - min) / (max - min) * height);
                    if (last != null) dc.DrawLine(pen, last.Value, point);
                    dc.DrawEllipse(pen.Brush, null, point, 3, 3);
                    last = point;
                }
            }
            var labels = AxisX.FirstOrDefault()?.Labels;
            if (labels == null) return;
            var labelStep = labels.Count > 1 ? width / (labels.Count - 1) : 0;
            for (var i = 0; i < labels.Count; i++)
            {
                dc.DrawText(Text(labels[i], this), new Point(pad + i * labelStep, pad + height + 4));
            }
        }
    }

    public class PieChart : Chart
    {
        protected override void OnRender(DrawingContext dc)
        {
            var slices = Series?.Where(s => s.Values != null).Select(s => (s.Title, Value: s.Values.Numbers().Sum())).ToList();
            if (slices == null || ActualWidth <= 0 || ActualHeight <= 0) return;
            var total = slices.Sum(s => s.Value);
            if (total <= 0) return;
            var radius = Math.Min(ActualWidth, ActualHeight) / 2 - 24;
            if (radius <= 0) return;
            var centre = new Point(ActualWidth / 2, ActualHeight / 2);
            var angle = 0.0;
            for (var n = 0; n < slices.Count; n++)
            {
                var sweep = slices[n].Value / total * 2 * Math.PI;
                var start = new Point(centre.X + radius * Math.Cos(angle), centre.Y + radius * Math.Sin(angle));
                var end = new Point(centre.X + radius * Math.Cos(angle + sweep), centre.Y + radius * Math.Sin(angle + sweep));
                var figure = new PathFigure { StartPoint = centre, IsClosed = true };
                figure.Segments.Add(new LineSegment(start, true));
                figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, sweep > Math.PI, SweepDirection.Clockwise, true));
                dc.DrawGeometry(Palette[n % Palette.Length], null, new PathGeometry(new[] { figure }));
                var middle = angle + sweep / 2;
                dc.DrawText(Text(slices[n].Title, this), new Point(centre.X + radius * 0.6 * Math.Cos(middle), centre.Y + radius * 0.6 * Math.Sin(middle)));
                angle += sweep;
            }
        }
    }
}
