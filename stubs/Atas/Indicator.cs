// Stand-in de la API de indicadores de ATAS y de la parte del host (el chart): velas, geometría,
// recálculo, render y eventos de mouse. No es ATAS: solo lo que GexProfilePro llama.
using System;
using System.Collections.Generic;
using System.Drawing;
using OFT.Rendering;
using OFT.Rendering.Context;
using OFT.Rendering.Control;

namespace ATAS.Indicators
{
    public enum DrawingLayouts { Final }

    public class IndicatorCandle
    {
        public DateTime Time { get; set; }
        public decimal Close { get; set; }
    }

    // Precios y bars mapeados linealmente sobre la región del chart
    public class ChartArea
    {
        private readonly decimal _low, _high;
        private readonly Func<int> _bars;

        public ChartArea(Rectangle region, decimal low, decimal high, Func<int> bars)
        {
            Region = region; _low = low; _high = high; _bars = bars;
        }

        public Rectangle Region { get; }

        public int GetYByPrice(decimal price, bool isStartOfBar) =>
            Region.Top + (int)((_high - price) / (_high - _low) * Region.Height);

        /// <summary>
        /// isStartOfBar is ignored and every bar maps to its left edge; in ATAS false gives the
        /// bar's center instead.
        /// </summary>
        public int GetXByBar(int bar, bool isStartOfBar) =>
            Region.Left + bar * Region.Width / Math.Max(1, _bars());
    }

    public abstract class Indicator : IDisposable
    {
        private readonly List<IndicatorCandle> _candles = new();
        private DrawingLayouts? _layout;

        protected Indicator(bool useCandles)
        {
            DataSeries = new List<ValueDataSeries> { new("Main") };
        }

        public List<ValueDataSeries> DataSeries { get; }
        public bool EnableCustomDrawing { get; set; }
        public int CurrentBar => _candles.Count;
        public ChartArea ChartInfo { get; private set; }

        // El host vuelve a dibujar cuando el indicador lo pide
        public event Action Redraw;

        protected void SubscribeToDrawingEvents(DrawingLayouts layouts) => _layout = layouts;
        public IndicatorCandle GetCandle(int bar) => bar >= 0 && bar < _candles.Count ? _candles[bar] : null;
        protected void RedrawChart() => Redraw?.Invoke();

        protected virtual void OnRecalculate() { }
        protected abstract void OnCalculate(int bar, decimal value);
        protected virtual void OnRender(RenderContext context, DrawingLayouts layout) { }
        public virtual void Dispose() { }
        public virtual bool ProcessMouseDown(RenderControlMouseEventArgs e) => false;
        public virtual bool ProcessMouseMove(RenderControlMouseEventArgs e) => false;
        public virtual bool ProcessMouseUp(RenderControlMouseEventArgs e) => false;
        public virtual StdCursor GetCursor(RenderControlMouseEventArgs e) => StdCursor.Arrow;

        // ── Lado del host ──
        public void AddCandle(DateTime time, decimal close) => _candles.Add(new IndicatorCandle { Time = time, Close = close });

        public void SetChart(int width, int height, decimal low, decimal high) =>
            ChartInfo = new ChartArea(new Rectangle(0, 0, width, height), low, high, () => CurrentBar);

        public void Recalculate()
        {
            OnRecalculate();
            for (int bar = 0; bar < _candles.Count; bar++) Calculate(bar);
        }

        public void Calculate(int bar) => OnCalculate(bar, _candles[bar].Close);

        // Como el chart de ATAS: dots de las series visibles y luego el dibujo propio en la capa Final
        public RenderContext Render()
        {
            var context = new RenderContext(ChartInfo?.Region.Size ?? Size.Empty);
            if (ChartInfo != null)
                foreach (var s in DataSeries)
                {
                    if (s.IsHidden || s.VisualType != VisualMode.Dots) continue;
                    // Zero values are never drawn here, whatever ShowZeroValue holds; in ATAS that
                    // flag decides whether zeros are shown.
                    for (int bar = 0; bar < s.Count; bar++)
                        if (s[bar] != 0)
                            context.DrawDot(s.Name, bar, s[bar], ChartInfo.GetXByBar(bar, true), ChartInfo.GetYByPrice(s[bar], false), s.Color);
                }
            if (EnableCustomDrawing && _layout is { } layout) OnRender(context, layout);
            return context;
        }
    }
}
