/*
 * Two enums: one pairs a futures symbol with an options or ETF underlying, the other picks which
 * expirations to include, with Description text as display labels.
 */
#region Using Directives
using System.ComponentModel;
#endregion

namespace ATAS.Indicators.Technical
{
    public enum GpPreset
    {
        [Description("NQ  →  QQQ options")] QQQ = 0,
        [Description("NQ  →  NDX options")] NDX = 1,
        [Description("ES  →  SPX options")] SPX = 2,
        /// <summary>
        /// SPY keeps its explicit value 5 despite its position, so renumbering would change which
        /// member an existing integer maps to.
        /// </summary>
        [Description("ES  →  SPY options")] SPY = 5,
        [Description("BTC →  IBIT ETF")]    IBIT = 3,
        [Description("GC  →  GLD options")] GLD = 4,
    }
    
    /// <summary>
    /// Without explicit values these number 0, 1 and 2 by declaration order, so reordering changes
    /// them.
    /// </summary>
    public enum GpExpiry
    {
        [Description("1DTE  — próximo vencimiento")]  OneDTE,
        [Description("0DTE  — vencimiento hoy")]      ZeroDTE,
        [Description("90DTE — todos los vencimientos")] Full,
    }
}
