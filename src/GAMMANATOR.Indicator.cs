/*
 * Two data-only classes with no logic: one pairs a timestamp with five double values, the other
 * pairs a decimal price with two doubles and two double arrays.
 */
using System;

namespace ATAS.Indicators.Technical
{
    internal class GpPoint
    {
        public DateTime Time { get; set; }
        public double CW { get; set; }
        public double PW { get; set; }
        public double ZG { get; set; }
        public double SecondCW { get; set; }
        public double SecondPW { get; set; }
    }

    internal class GpStrike
    {
        public decimal Price { get; set; }
        public double GexVol { get; set; }
        public double GexOi { get; set; }
        /// <summary>
        /// Both arrays start as empty arrays rather than null, so callers can read Length or loop
        /// over them without a null check until a real array is assigned.
        /// </summary>
        public double[] History { get; set; } = Array.Empty<double>();
        public double[] HistoryOi { get; set; } = Array.Empty<double>();
    }
}
