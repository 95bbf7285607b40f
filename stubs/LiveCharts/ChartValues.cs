// Stand-in for LiveCharts (a chart renderer, not served by the registry): the values and mappers that
// BraroTia fills; stubs/Wpf draws them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LiveCharts.Configurations;

namespace LiveCharts
{
    public interface IChartValues : IList
    {
    }

    public class ChartValues<T> : ObservableCollection<T>, IChartValues
    {
    }

    public static class Charting
    {
        private static readonly Dictionary<Type, ICartesianMapper> _Mappers = new Dictionary<Type, ICartesianMapper>();

        public static void For<T>(CartesianMapper<T> mapper)
        {
            lock (_Mappers)
            {
                _Mappers[typeof(T)] = mapper;
            }
        }

        /// <summary>
        /// The mapper registered for the type of a value, or null.
        /// </summary>
        public static ICartesianMapper GetMapper(Type type)
        {
            lock (_Mappers)
            {
                return _Mappers.TryGetValue(type, out var mapper) ? mapper : null;
            }
        }
    }
}

namespace LiveCharts.Configurations
{
    public interface ICartesianMapper
    {
        double GetX(object value);
        double GetY(object value);
    }

    public class CartesianMapper<T> : ICartesianMapper
    {
        private Func<T, double> _X;
        private Func<T, double> _Y;

        public CartesianMapper<T> X(Func<T, double> x)
        {
            _X = x;
            return this;
        }

        public CartesianMapper<T> Y(Func<T, double> y)
        {
            _Y = y;
            return this;
        }

        public double GetX(object value) => _X((T)value);

        public double GetY(object value) => _Y((T)value);
    }

    public static class Mappers
    {
        public static CartesianMapper<T> Xy<T>() => new CartesianMapper<T>();
    }
}
