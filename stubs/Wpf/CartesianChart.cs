// Stand-in for LiveCharts.Wpf (a chart renderer, not served by the registry): a plain chart that draws
// one polyline a series within its axes' ranges.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace LiveCharts.Wpf
{
    public class Separator : Freezable
    {
        public static readonly DependencyProperty StepProperty =
            DependencyProperty.Register(nameof(Step), typeof(double), typeof(Separator), new PropertyMetadata(double.NaN));

        public double Step
        {
            get { return (double)GetValue(StepProperty); }
            set { SetValue(StepProperty, value); }
        }

        protected override Freezable CreateInstanceCore() => new Separator();
    }

    public class Axis : Freezable
    {
        /// <summary>
        /// The defaults of 0 and 100 replace LiveCharts' NaN, which fits the axis to the data. Here
        /// an axis left unset stays at 0 to 100.
        /// </summary>
        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register(nameof(MinValue), typeof(double), typeof(Axis), new PropertyMetadata(0.0));

        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register(nameof(MaxValue), typeof(double), typeof(Axis), new PropertyMetadata(100.0));

        public static readonly DependencyProperty SeparatorProperty =
            DependencyProperty.Register(nameof(Separator), typeof(Separator), typeof(Axis));

        public Axis()
        {
            Separator = new Separator();
        }

        public double MinValue
        {
            get { return (double)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public double MaxValue
        {
            get { return (double)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public Separator Separator
        {
            get { return (Separator)GetValue(SeparatorProperty); }
            set { SetValue(SeparatorProperty, value); }
        }

        protected override Freezable CreateInstanceCore() => new Axis();
    }

    public class Series : Freezable
    {
        public static readonly DependencyProperty ValuesProperty =
            DependencyProperty.Register(nameof(Values), typeof(IChartValues), typeof(Series));

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(Series));

        /// <summary>
        /// This is a fixed white default, where LiveCharts picks each series' colour from its
        /// palette.
        /// </summary>
        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(Series), new PropertyMetadata(Brushes.White));

        public IChartValues Values
        {
            get { return (IChartValues)GetValue(ValuesProperty); }
            set { SetValue(ValuesProperty, value); }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        protected override Freezable CreateInstanceCore() => new Series();
    }

    public class LineSeries : Series
    {
        protected override Freezable CreateInstanceCore() => new LineSeries();
    }

    public class CartesianChart : FrameworkElement
    {
        public static readonly DependencyProperty AxisXProperty =
            DependencyProperty.Register(nameof(AxisX), typeof(FreezableCollection<Axis>), typeof(CartesianChart));

        public static readonly DependencyProperty AxisYProperty =
            DependencyProperty.Register(nameof(AxisY), typeof(FreezableCollection<Axis>), typeof(CartesianChart));

        public static readonly DependencyProperty SeriesProperty =
            DependencyProperty.Register(nameof(Series), typeof(FreezableCollection<Series>), typeof(CartesianChart));

        public CartesianChart()
        {
            // The view declares the axes.
            AxisX = new FreezableCollection<Axis>();
            AxisY = new FreezableCollection<Axis>();
            Series = new FreezableCollection<Series>();
            // Values change without telling the chart, so it redraws twice a second.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += (s, e) => InvalidateVisual();
            Loaded += (s, e) => timer.Start();
            Unloaded += (s, e) => timer.Stop();
        }

        public FreezableCollection<Axis> AxisX
        {
            get { return (FreezableCollection<Axis>)GetValue(AxisXProperty); }
            set { SetValue(AxisXProperty, value); }
        }

        public FreezableCollection<Axis> AxisY
        {
            get { return (FreezableCollection<Axis>)GetValue(AxisYProperty); }
            set { SetValue(AxisYProperty, value); }
        }

        public FreezableCollection<Series> Series
        {
            get { return (FreezableCollection<Series>)GetValue(SeriesProperty); }
            set { SetValue(SeriesProperty, value); }
        }

        /// <summary>
        /// The chart value under a point of the control, on the given axes.
        /// </summary>
        public Point ConvertToChartValues(Point screenPoint, int axisX, int axisY)
        {
            Axis x = AxisX[axisX], y = AxisY[axisY];
            // This maps over the whole control, with no draw margin for axis labels as LiveCharts
            // keeps.
            return new Point(
                x.MinValue + screenPoint.X / ActualWidth * (x.MaxValue - x.MinValue),
                y.MaxValue - screenPoint.Y / ActualHeight * (y.MaxValue - y.MinValue));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Brushes.Transparent, new Pen(Brushes.Gray, 1), new Rect(RenderSize));
            Axis x = AxisX.FirstOrDefault(), y = AxisY.FirstOrDefault();
            if (x == null || y == null || x.MaxValue <= x.MinValue || y.MaxValue <= y.MinValue)
            {
                return;
            }
            foreach (var series in Series.Where(s => s.Values != null && s.Values.Count > 1))
            {
                var mapper = Charting.GetMapper(series.Values[0].GetType());
                if (mapper == null)
                {
                    continue;
                }
                var points = series.Values.Cast<object>().Select(v => new Point(
                    (mapper.GetX(v) - x.MinValue) / (x.MaxValue - x.MinValue) * ActualWidth,
                    (y.MaxValue - mapper.GetY(v)) / (y.MaxValue - y.MinValue) * ActualHeight)).ToList();
                var figure = new PathFigure(points[0], points.Skip(1).Select(p => (PathSegment)new LineSegment(p, true)), false);
                drawingContext.DrawGeometry(null, new Pen(series.Stroke, 1.5), new PathGeometry(new[] { figure }));
            }
        }
    }
}
