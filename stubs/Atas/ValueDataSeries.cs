// Stand-in de la API de ATAS: serie de valores por bar.
using System.Collections.Generic;

namespace ATAS.Indicators
{
    public enum VisualMode { Dots, Hide }

    public class ValueDataSeries
    {
        private readonly List<decimal> _values = new();

        public ValueDataSeries(string name) { Name = name; }

        public string Name { get; }
        public VisualMode VisualType { get; set; }
        public System.Windows.Media.Color Color { get; set; }
        public int Width { get; set; } = 1;
        public bool ShowZeroValue { get; set; } = true;
        public bool IsHidden { get; set; }
        public int Count => _values.Count;

        public decimal this[int bar]
        {
            get => bar >= 0 && bar < _values.Count ? _values[bar] : 0;
            set
            {
                while (_values.Count <= bar) _values.Add(0);
                _values[bar] = value;
            }
        }

        public void Clear() => _values.Clear();
    }
}
