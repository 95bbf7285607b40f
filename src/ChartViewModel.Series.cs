using System.Windows.Media;
using LiveCharts;
using LiveCharts.Wpf;

namespace BraroTia.ViewModel
{
    public partial class ChartViewModel
    {
        /// <summary>
        /// Adds an empty curve of MeasureModel points; nothing is drawn before the chart is loaded.
        /// </summary>
        private void _AddLineSeries(string title, Color color)
        {
            _Chart?.Series.Add(new LineSeries
            {
                Title = title,
                Values = new ChartValues<MeasureModel>(),
                Stroke = new SolidColorBrush(color)
            });
        }
    }
}
