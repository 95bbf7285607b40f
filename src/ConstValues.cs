using System;
using System.Collections.Generic;
using System.Linq;

namespace BraroTia.ViewModel
{
    /// <summary>
    /// Choices of the parameter pages: a station value (boxed int) and its label.
    /// </summary>
    public class ConstValues
    {
        public List<Tuple<object, string>> AlarmTemperatures1 { get; } = Range(10, 100, 10, "{0}℃");

        public List<Tuple<object, string>> CompensateTemperatures1 { get; } = Range(-50, 50, 5, "{0}℃");

        public List<Tuple<object, string>> Temperatures1 { get; } = Range(100, 300, 10, "{0}℃");

        public List<Tuple<object, string>> Delays1 { get; } = Range(0, 60, 5, "{0} min");

        public List<Tuple<object, string>> WorkModes { get; } = new List<Tuple<object, string>>
        {
            new Tuple<object, string>(0, "Constant"),
            new Tuple<object, string>(1, "Timed"),
        };

        public List<Tuple<object, string>> Powers { get; } = Range(10, 100, 10, "{0}%");

        public List<Tuple<object, string>> RiseRates { get; } = Range(1, 10, 1, "{0}℃/s");

        public List<Tuple<object, string>> WorkTimeTuple { get; } = Range(0, 120, 10, "{0} min");

        private static List<Tuple<object, string>> Range(int from, int to, int step, string format)
        {
            // Count is (to - from) / step + 1, so the end is included when step divides the span:
            // Range(-50, 50, 5, ...) gives 21 values, -50 to 50. A step that doesn't divide it
            // stops short of to, and a step of 0 throws.
            return Enumerable.Range(0, (to - from) / step + 1)
                .Select(i => new Tuple<object, string>(from + i * step, string.Format(format, from + i * step)))
                .ToList();
        }
    }
}
