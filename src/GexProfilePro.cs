/*
 * Polls an HTTP API for per-strike gamma-exposure data and draws it over an ATAS price chart as
 * dots, horizontal levels, two strike profiles, prior markers, badges, signal lines and a
 * draggable summary panel. OnRecalculate starts a repeating timer whose ticks go through
 * StartFetch into FetchAndPlot. That path checks the license, downloads a JSON snapshot, stores it
 * in fields, stamps dots on the live bar and appends the point to a per-day file. A second timer
 * polls an order-flow endpoint that fills ring buffers and re-evaluates a whale signal. OnRender
 * reads all of these fields without locks and converts API prices to chart prices with GetMult, so
 * nothing price-based is drawn while the multiplier is zero.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OFT.Rendering;
using OFT.Rendering.Context;
using OFT.Rendering.Control;
using OFT.Rendering.Tools;
using ATAS.Indicators;
namespace ATAS.Indicators.Technical
{
    /// <summary>
    /// Indicator shown under these attributes in the platform's list; all state below lives per
    /// instance except the colours, the HTTP client and the data folder, which are static.
    /// </summary>
    [DisplayName("GARNETIA")]
    [Category("GEXBot")]
    [Description("CW / PW / ZG en tiempo real — dots + niveles — GEXBot API")]
    public class GexProfilePro : Indicator
    {
        // ── GEX palette ──
        private static readonly Color _cwColor = Color.FromArgb(200,  50,220,  80);
        /// <summary>
        /// Level colours are shared by the horizontal lines, the badges beside the convexity
        /// profile and the profile labels, so changing one changes all three uses.
        /// </summary>
        private static readonly Color _pwColor = Color.FromArgb(200, 220, 50, 60);
        private static readonly Color _zgColor = Color.FromArgb(200, 255,220,   0);
        /// <summary>
        /// Colours for the CVX+ and CVX− lines and badges, which mark the major positive and
        /// negative open-interest strikes.
        /// </summary>
        private static readonly Color _cvxPosColor = Color.FromArgb(180,   0, 200, 220);
        private static readonly Color _cvxNegColor = Color.FromArgb(180, 160,  50, 220);
        /// <summary>
        /// Zero-convexity colour; that line is drawn one pixel thicker than LevelWidth.
        /// </summary>
        private static readonly Color _zcColor     = Color.FromArgb(220, 255, 140,   0);

        // ── Prior history: colores y radios de los rombos ──
        private static readonly Color[] _histColors =
        {
            Color.FromArgb(255, 100, 180, 210),
            Color.FromArgb(255,  60, 190, 235),
            Color.FromArgb(255,  30, 210, 255),
            Color.FromArgb(255, 160, 230, 255),
            Color.FromArgb(255, 255, 255, 255)
        };
        /// <summary>
        /// Radius for each prior-history slot; index i always pairs with _histColors[i], and both
        /// arrays hold five entries, which caps the diamonds drawn per strike and the max-prior
        /// markers at five.
        /// </summary>
        private static readonly int[] _histRadii = { 2, 3, 4, 5, 6 };

        // Shared HTTP client with gzip + generous timeout
        private static readonly HttpClient _http = new(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })
        {
            // One static client serves every instance and both endpoints. FetchAndPlot also passes
            // a 12-second token, but this 10-second client timeout fires first, so a stalled
            // request ends after about 10 seconds.
            Timeout = TimeSpan.FromSeconds(10)
        };

        /// <summary>
        /// Fonts are created lazily with ??= by whichever draw method runs first, and later callers
        /// reuse them. If the license warning draws first, its 9 pt title and 8.5 pt bold fonts are
        /// the ones the panel keeps.
        /// </summary>
        private RenderFont? _fSmall, _fBold, _fTitle;

        // ── Licencia ──
        private static readonly string _dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GexProfilePro");
        /// <summary>
        /// Overwritten on every GEX fetch with the HTTP status and the raw response body, in the
        /// same folder as the points file.
        /// </summary>
        private static readonly string DebugPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GexProfilePro", "debug.json");
        /// <summary>
        /// Written by the background license check and read by OnRender and the fetch paths, hence
        /// volatile.
        /// </summary>
        private volatile bool _licOk = false;
        private string _licMsg = "";
        /// <summary>
        /// MinValue makes the first FetchAndPlot run a license check. It is updated only when the
        /// license endpoint answers, and the 24-hour offline grace in CheckLicenseAsync counts from
        /// it.
        /// </summary>
        private DateTime _licChecked = DateTime.MinValue;
        /// <summary>
        /// Base64 text decoded as UTF-8 by CheckLicenseAsync, which uses the result as the license
        /// endpoint, and by GetServerBase, which cuts it at its last "/v1/" to get the API root.
        /// </summary>
        private const string _licE = BuildConfig.Str;

        // ── Parámetros ──
        [Display(Name = "License Key", GroupName = "1. API", Order = 0)]
        public string LicenseKey { get; set; } = "";

        /// <summary>
        /// Preset.ToString() becomes the ticker segment of both API URLs and the suffix of the
        /// points file name, so each preset keeps its own saved history.
        /// </summary>
        [Display(Name = "Ticker / Preset", GroupName = "1. API", Order = 2)]
        public GpPreset Preset { get; set; }

        /// <summary>
        /// FetchAndPlot sends ZeroDTE as "zero", Full as "full" and any other value as "one".
        /// </summary>
        [Display(Name = "Vencimiento", GroupName = "1. API", Order = 3)]
        public GpExpiry Expiry { get; set; }
        /// <summary>
        /// Read only when OnRecalculate creates the timer, so a new value takes effect on the next
        /// recalculation.
        /// </summary>
        [Display(Name = "Intervalo refresco (seg)", GroupName = "1. API", Order = 4)]
        [Range(5, 300)]
        public int RefreshSec { get; set; } = 15;

        /// <summary>
        /// When true, GetMult returns the ratio of the chart close to the API spot and
        /// ManualMultiplier is ignored.
        /// </summary>
        [Display(Name = "Multiplicador automático", GroupName = "2. Multiplicador", Order = 10)]
        public bool AutoMultiplier { get; set; } = true;

        /// <summary>
        /// Used as-is when AutoMultiplier is off; a value of 0 suppresses every price-based
        /// drawing, because each draw path checks for mult == 0.
        /// </summary>
        [Display(Name = "Multiplicador manual", GroupName = "2. Multiplicador", Order = 11)]
        public decimal ManualMultiplier { get; set; } = 1m;

        /// <summary>
        /// Toggling any dot flag is detected in OnRender against the _prevShow* fields. Turning it
        /// off clears that series, and turning it on reloads today's saved points for restoration.
        /// </summary>
        [Display(Name = "Call Wall dots", GroupName = "3. Dots", Order = 20)]
        public bool ShowCwDots { get; set; } = true;

        [Display(Name = "Put Wall dots", GroupName = "3. Dots", Order = 21)]
        public bool ShowPwDots { get; set; } = true;

        [Display(Name = "Zero Gamma dots", GroupName = "3. Dots", Order = 22)]
        public bool ShowZgDots { get; set; } = true;

        [Display(Name = "2° CW / 2° PW dots", GroupName = "3. Dots", Order = 25)]
        public bool ShowSecondLevels { get; set; } = true;

        /// <summary>
        /// Radius in pixels of the outline circles drawn by DrawSecondDots, which never uses less
        /// than 2.
        /// </summary>
        [Display(Name = "Tamaño círculo 2°", GroupName = "3. Dots", Order = 26)]
        [Range(2, 20)]
        public int SecondCircleSize { get; set; } = 5;

        [Display(Name = "Color 2° CW", GroupName = "3. Dots", Order = 27)]
        public Color SecondCwColor { get; set; } = Color.FromArgb(220, 0, 230, 100);

        [Display(Name = "Color 2° PW", GroupName = "3. Dots", Order = 28)]
        public Color SecondPwColor { get; set; } = Color.FromArgb(220, 230, 50, 50);

        [Display(Name = "Call Wall nivel", GroupName = "4. Niveles", Order = 30)]
        public bool ShowCwLevel { get; set; } = true;

        [Display(Name = "Put Wall nivel", GroupName = "4. Niveles", Order = 31)]
        public bool ShowPwLevel { get; set; } = true;

        [Display(Name = "Zero Gamma nivel", GroupName = "4. Niveles", Order = 32)]
        public bool ShowZgLevel { get; set; } = true;

        /// <summary>
        /// Pen width for every level line; the zero-convexity line uses one more.
        /// </summary>
        [Display(Name = "Grosor niveles", GroupName = "4. Niveles", Order = 33)]
        [Range(1, 5)]
        public int LevelWidth { get; set; } = 1;

        [Display(Name = "Mostrar perfil GEX", GroupName = "5. Perfil GEX", Order = 40)]
        public bool ShowGexProfile { get; set; } = true;
        /// <summary>
        /// Left edge of the GEX profile bars as a percentage of chart width. DrawStrikePriors and
        /// DrawMaxPriors use the same origin, so their diamonds line up with the bar ends.
        /// </summary>
        [Display(Name = "Origen X (% del chart)", GroupName = "5. Perfil GEX", Order = 41)]
        [Range(0, 80)]
        public int GexVolOriginPct { get; set; } = 0;
        /// <summary>
        /// Width in pixels of the largest bar, never below 10; other bars scale linearly by |value|
        /// / max |value|.
        /// </summary>
        [Display(Name = "Ancho máximo (% del chart)", GroupName = "5. Perfil GEX", Order = 42)]
        [Range(1, 60)]
        public int GexVolWidthPct { get; set; } = 18;
        [Display(Name = "Etiquetas en barras", GroupName = "5. Perfil GEX", Order = 43)]
        public bool ShowGexLabels { get; set; } = true;
        /// <summary>
        /// Strike numbers are right-aligned just left of the profile origin and clamped to x = 0
        /// when the origin is at the left edge.
        /// </summary>
        [Display(Name = "Strike price (izquierda)", GroupName = "5. Perfil GEX", Order = 43)]
        public bool ShowClassicStrike { get; set; } = true;
        /// <summary>
        /// Max-prior diamonds come from the API's max_priors list; strike-prior diamonds come from
        /// each strike's own history array.
        /// </summary>
        [Display(Name = "Max Change GEX (rombos)", GroupName = "5. Perfil GEX", Order = 44)]
        public bool ShowMaxPriors { get; set; } = true;
        [Display(Name = "Prior history por barra", GroupName = "5. Perfil GEX", Order = 45)]
        public bool ShowStrikePriors { get; set; } = true;
        [Display(Name = "Color alcista (barras +)", GroupName = "5. Perfil GEX", Order = 46)]
        public Color GexBullColor { get; set; } = Color.FromArgb(180, 0, 200, 80);
        [Display(Name = "Color bajista (barras −)", GroupName = "5. Perfil GEX", Order = 47)]
        public Color GexBearColor { get; set; } = Color.FromArgb(180, 220, 40, 40);

        [Display(Name = "Mostrar convexidad", GroupName = "6. Convexidad", Order = 50)]
        public bool ShowConvexity { get; set; } = true;
        /// <summary>
        /// The convexity bars share a right anchor at chartW minus this percentage and grow
        /// leftward from it. The level badges are also placed just left of this anchor.
        /// </summary>
        [Display(Name = "Origen X (% desde derecha)", GroupName = "6. Convexidad", Order = 51)]
        [Range(0, 80)]
        public int GexOIOriginPct { get; set; } = 12;
        [Display(Name = "Ancho máximo (% del chart)", GroupName = "6. Convexidad", Order = 52)]
        [Range(1, 60)]
        public int GexOIWidthPct { get; set; } = 18;
        [Display(Name = "Etiquetas", GroupName = "6. Convexidad", Order = 53)]
        public bool ShowConvexLabels { get; set; } = true;
        [Display(Name = "Strike price (derecha)", GroupName = "6. Convexidad", Order = 53)]
        public bool ShowConvexStrike { get; set; } = true;
        /// <summary>
        /// Percentage of the pixel gap to the next strike used as bar height. It applies to both
        /// profiles and to the spacing of their prior diamonds.
        /// </summary>
        [Display(Name = "Altura de barra (%) — ambos perfiles", GroupName = "6. Convexidad", Order = 54)]
        [Range(1, 100)]
        public int BarHeightPct { get; set; } = 70;
        [Display(Name = "Nivel Convex+ (major OI+)", GroupName = "6. Convexidad", Order = 55)]
        public bool ShowConvexPosLevel { get; set; } = true;
        [Display(Name = "Nivel Convex− (major OI−)", GroupName = "6. Convexidad", Order = 56)]
        public bool ShowConvexNegLevel { get; set; } = true;
        /// <summary>
        /// Draws the midpoint where per-strike GexOi first turns from negative to non-negative,
        /// recomputed on each fetch.
        /// </summary>
        [Display(Name = "Línea Zero Convexity (se traslada)", GroupName = "6. Convexidad", Order = 57)]
        public bool ShowZeroConvexLevel { get; set; } = true;
        [Display(Name = "Color positivo (colchón)", GroupName = "6. Convexidad", Order = 58)]
        public Color ConvexBullColor { get; set; } = Color.FromArgb(160, 0, 200, 220);
        [Display(Name = "Color negativo (tobogán)", GroupName = "6. Convexidad", Order = 59)]
        public Color ConvexBearColor { get; set; } = Color.FromArgb(160, 160, 60, 220);
        /// <summary>
        /// Has no effect while the API's sum_gex_vol is 0, because DrawConvexPriors returns early
        /// in that case.
        /// </summary>
        [Display(Name = "Prior history Convexidad", GroupName = "6. Convexidad", Order = 60)]
        public bool ShowConvexPriors { get; set; } = true;

        [Display(Name = "Etiquetas CW / PW / ZG", GroupName = "7. Etiquetas", Order = 60)]
        public bool ShowLevelLabels { get; set; } = true;

        [Display(Name = "Mostrar panel", GroupName = "8. Panel", Order = 70)]
        public bool ShowDecisionPanel { get; set; } = true;

        [Display(Name = "Orderflow activado", GroupName = "9. Orderflow", Order = 80)]
        public bool ShowOrderflow { get; set; } = true;

        /// <summary>
        /// A |DEX| at or above this value records a spike and can arm a whale signal. Four times
        /// this value also sets the minimum scale of the equalizer rows.
        /// </summary>
        [Display(Name = "Umbral DEX mínimo (ballena)", GroupName = "9. Orderflow", Order = 81)]
        [Range(1, 100000)]
        public double WhaleThreshold { get; set; } = 50.0;

        /// <summary>
        /// Compared against the unmultiplied API spot and levels, so it is in the underlying's
        /// price units, not the chart's.
        /// </summary>
        [Display(Name = "Tolerancia zona (puntos)", GroupName = "9. Orderflow", Order = 82)]
        [Range(1, 100)]
        public double ZoneTolerance { get; set; } = 5.0;

        [Display(Name = "Mostrar flechas de señal", GroupName = "9. Orderflow", Order = 83)]
        public bool ShowSignalArrows { get; set; } = true;

        [Display(Name = "Mostrar ecualizador", GroupName = "9. Orderflow", Order = 84)]
        public bool ShowEqualizer { get; set; } = true;

        // ── Series ──
        private readonly ValueDataSeries _cwDots = new("Call Wall ●") { VisualType = VisualMode.Dots, Color = System.Windows.Media.Color.FromArgb(255,50,220,80), Width = 5, ShowZeroValue = false };
        /// <summary>
        /// Dots series are indexed by bar; FetchAndPlot writes only the live bar and
        /// TryRestorePoints writes older bars, and zeros stay hidden because ShowZeroValue is
        /// false.
        /// </summary>
        private readonly ValueDataSeries _pwDots = new("Put Wall ●") { VisualType = VisualMode.Dots, Color = System.Windows.Media.Color.FromArgb(255,220,50,60), Width = 5, ShowZeroValue = false };
        private readonly ValueDataSeries _zgDots = new("Zero Gamma ●") { VisualType = VisualMode.Dots, Color = System.Windows.Media.Color.FromArgb(255,255,220,0), Width = 4, ShowZeroValue = false };
        /// <summary>
        /// Hidden series that only store the second-wall price per bar; DrawSecondDots reads them
        /// back and draws outline circles.
        /// </summary>
        private readonly ValueDataSeries _secondCwDots = new("2° Call Wall") { VisualType = VisualMode.Hide, ShowZeroValue = false };
        private readonly ValueDataSeries _secondPwDots = new("2° Put Wall") { VisualType = VisualMode.Hide, ShowZeroValue = false };

        // ── Estado ──
        private volatile int _currentBar = -1;
        /// <summary>
        /// Latest close above 1, used as the numerator of the auto multiplier.
        /// </summary>
        private decimal _lastClose = 0;
        /// <summary>
        /// A value of 0 means the multiplier is not yet known; GetMult tries to compute it lazily.
        /// </summary>
        private decimal _autoMult  = 0;
        private System.Threading.Timer? _timer;
        /// <summary>
        /// Prevents overlapping GEX fetches; StartFetch sets it and the task's finally block clears
        /// it.
        /// </summary>
        private volatile bool _fetching = false;
        /// <summary>
        /// Generation counter: each OnRecalculate increments it and captures the new value, so a
        /// callback from a replaced timer that still fires sees a different id and returns.
        /// </summary>
        private volatile int _timerId = 0;

        // Último snapshot del API
        private double _spotApi = 0, _cwApi = 0, _pwApi = 0, _zgApi = 0;
        /// <summary>
        /// These hold strike prices, not exposures; they are drawn as the CVX+ and CVX− levels.
        /// </summary>
        private double _majorPosOi = 0, _majorNegOi = 0;
        /// <summary>
        /// 0 means no negative-to-positive GexOi crossing was found, and then no zero-convexity
        /// line or badge is drawn.
        /// </summary>
        private decimal _zeroConvex = 0;
        /// <summary>
        /// -1 before the first snapshot; only 0 shows the 0DTE badge in the panel title bar.
        /// </summary>
        private int _minDte = -1;
        private double _sumGexOi = 0;
        /// <summary>
        /// Pairs of strike and prior value from the API, drawn in order with the five history
        /// colours; entries beyond the fifth are ignored.
        /// </summary>
        private (decimal strike, double priorValue)[] _maxPriors = Array.Empty<(decimal, double)>();
        /// <summary>
        /// Points loaded from today's file that wait for a non-zero multiplier; TryRestorePoints
        /// consumes the list once and sets the field to null.
        /// </summary>
        private List<GpPoint>? _pendingRestore;
        /// <summary>
        /// Five-slot GexOi history per strike, oldest first. OnRecalculate does not clear it, so
        /// the history keeps building across recalculations.
        /// </summary>
        private readonly Dictionary<decimal, double[]> _oiHistory = new();
        /// <summary>
        /// Remembers each toggle's value at the last render so OnRender can react only to a change.
        /// </summary>
        private bool _prevShowSecondLevels = true;
        private bool _prevShowCwDots = true, _prevShowPwDots = true, _prevShowZgDots = true;

        /// <summary>
        /// Replaced as a whole array by FetchAndPlot. Every reader copies it into a local first, so
        /// one frame works on a single snapshot even if a fetch lands mid-render.
        /// </summary>
        private volatile GpStrike[] _strikesData = Array.Empty<GpStrike>();
        /// <summary>
        /// Price of the second-largest positive and the second-largest negative GexVol strike, or 0
        /// when fewer than two exist.
        /// </summary>
        private double _currentSecondCw = 0, _currentSecondPw = 0;

        // ── Snorm / Volatility State API ──
        private double _sumGexVol = 0;
        /// <summary>
        /// A _sumGexVol of exactly 0 makes the GEX profile fall back to GexOi and disables
        /// convexity priors. The panel scores it against ±50 and _deltaRR against ±0.05.
        /// </summary>
        private double _deltaRR = 0;

        // ── Order Flow State API ──
        private double _ofDexoflow = 0, _ofGexoflow = 0, _ofCvroflow = 0;
        /// <summary>
        /// Order-flow values are overwritten on each order-flow fetch; a key missing from the JSON
        /// leaves its field at 0.
        /// </summary>
        private double _ofZgr = 0, _ofZcvr = 0;
        private double _ofAggCallDex = 0, _ofAggPutDex = 0;
        private double _ofZmlgamma = 0, _ofZmsgamma = 0;
        /// <summary>
        /// When positive, these replace the API call and put walls in the zone tests of both the
        /// panel and EvaluateWhaleSignal.
        /// </summary>
        private double _ofZeroMcall = 0, _ofZeroMput = 0;

        // Señal de ballena activa
        private enum OFSignal { None, BuyFromZG, SellFromZG, BuyFromPW, SellFromCW }
        /// <summary>
        /// Current whale signal and its entry, targets and stop, all in unmultiplied API prices;
        /// drawing multiplies them by GetMult.
        /// </summary>
        private OFSignal _wSignal  = OFSignal.None;
        private double _wEntry = 0, _wTP1 = 0, _wTP2 = 0, _wStop = 0;
        /// <summary>
        /// UTC time the signal was armed. Signals older than 120 minutes are not drawn, and after
        /// 30 minutes a sub-threshold fetch clears them.
        /// </summary>
        private DateTime _wTime = DateTime.MinValue;

        // ── Sparkline DEX/GEX/CVR history (últimos 20 ticks) ──
        private const int OF_HIST = 20;
        /// <summary>
        /// Ring buffers of the last OF_HIST order-flow readings, written at _ofHistIdx by
        /// FetchOrderflow and read oldest-first through GetOrdered in the panel.
        /// </summary>
        private readonly double[] _dexHist = new double[OF_HIST];
        private readonly double[] _gexHist = new double[OF_HIST];
        private readonly double[] _cvrHist = new double[OF_HIST];
        /// <summary>
        /// Next slot to write. _ofHistFull turns true the first time the index wraps back to 0,
        /// after 20 fetches, and stays true.
        /// </summary>
        private int _ofHistIdx = 0;
        private bool _ofHistFull = false;

        // ── Evento de ballena: último spike real detectado en el flujo opción ──
        // No es proyección de nivel — es evidencia de mercado registrada en tiempo real.
        private double _spikeVal = 0;
        /// <summary>
        /// Last reading whose |DEX| reached WhaleThreshold. _spikeTime uses local time and stays
        /// MinValue until the first spike, which switches the panel from the idle text to the spike
        /// line.
        /// </summary>
        private bool   _spikeBull = true;
        private DateTime _spikeTime = DateTime.MinValue;

        /// <summary>
        /// Created only when ShowOrderflow is on and a license key is set at recalculation time;
        /// otherwise it stays null and no order-flow data arrives.
        /// </summary>
        private Timer? _ofTimer;
        /// <summary>
        /// Skips an order-flow tick while the previous request is still running.
        /// </summary>
        private volatile bool _ofFetching = false;

        // Panel drag
        private bool _panDrag = false;
        /// <summary>
        /// Offset from the cursor to the panel's top-left corner, captured on mouse-down so the
        /// panel does not jump while dragged.
        /// </summary>
        private int _panDragOfsX, _panDragOfsY;
        /// <summary>
        /// Requested panel position in pixels; DrawDecisionPanel clamps x to the chart and y to at
        /// least 0 when it draws.
        /// </summary>
        private int _panPx = 4;
        private int _panPy = 30;
        /// <summary>
        /// Last drawn panel bounds, used for mouse hit-testing; it is Empty until the panel has
        /// been drawn once.
        /// </summary>
        private Rectangle _panelRect = Rectangle.Empty;

        /// <summary>
        /// Turns on custom drawing for the Final layout only, hides the default series, which is
        /// never written, and registers the five dot series so the platform sizes them to the bar
        /// count.
        /// </summary>
        public GexProfilePro() : base(true)
        {
            EnableCustomDrawing = true;
            SubscribeToDrawingEvents(DrawingLayouts.Final);
            DataSeries[0].IsHidden = true;
            DataSeries.Add(_cwDots);
            DataSeries.Add(_pwDots);
            DataSeries.Add(_zgDots);
            DataSeries.Add(_secondCwDots);
            DataSeries.Add(_secondPwDots);
        }

        /// <summary>
        /// Clears every snapshot value and dot series, reloads today's saved points, and rebuilds
        /// both timers. Each recalculation therefore starts fresh apart from _oiHistory and the
        /// order-flow ring buffers.
        /// </summary>
        protected override void OnRecalculate()
        {
            // Syncing these first stops OnRender from treating the current toggle values as a
            // change on its first frame.
            _prevShowCwDots = ShowCwDots;
            _prevShowPwDots = ShowPwDots;
            _prevShowZgDots = ShowZgDots;
            _autoMult = 0; _lastClose = 0;
            _currentBar = -1;
            _spotApi = _cwApi = _pwApi = _zgApi = _majorPosOi = _majorNegOi = 0; _zeroConvex = 0;
            _minDte = -1;
            _sumGexOi = 0;
            _maxPriors = Array.Empty<(decimal, double)>();
            _strikesData = Array.Empty<GpStrike>();
            _sumGexVol = 0; _deltaRR = 0;
            _cwDots.Clear(); _pwDots.Clear(); _zgDots.Clear();
            _secondCwDots.Clear(); _secondPwDots.Clear();
            _currentSecondCw = 0; _currentSecondPw = 0;
            // The dots themselves are written later by TryRestorePoints, once a multiplier exists.
            _pendingRestore = LoadTodayPoints(); // restaurar del archivo
            _ofDexoflow = 0; _ofGexoflow = 0; _ofCvroflow = 0;
            _ofZgr = 0; _ofZcvr = 0; _ofAggCallDex = 0; _ofAggPutDex = 0;
            _ofZmlgamma = 0; _ofZmsgamma = 0; _ofZeroMcall = 0; _ofZeroMput = 0;
            _wSignal = OFSignal.None; _wEntry = 0; _wTP1 = 0; _wTP2 = 0; _wStop = 0;
            // The increment comes before disposing the old timer, so a tick of the old timer
            // already in flight sees a mismatched id and does nothing.
            int myId = Interlocked.Increment(ref _timerId);
            _timer?.Dispose();
            // First fetch after 5 seconds, then one every RefreshSec seconds; StartFetch drops a
            // tick while a fetch is still running.
            _timer = new Timer(_ =>
            {
                if (_timerId != myId) return; // timer viejo — ignorar
                StartFetch();
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(RefreshSec));

            // Timer para el order flow API (cada 10 s — endpoint independiente)
            _ofTimer?.Dispose();
            _ofTimer = null;
            // The order-flow timer is started 8 seconds in and ticks every 10 seconds,
            // independently of RefreshSec; turning ShowOrderflow on later needs a recalculation to
            // start it.
            if (ShowOrderflow && !string.IsNullOrWhiteSpace(LicenseKey))
            {
                _ofTimer = new Timer(_ =>
                {
                    if (_ofFetching) return;
                    _ofFetching = true;
                    // Any exception from the order-flow fetch is swallowed, and the flag is
                    // cleared in finally so the next tick can run.
                    _ = Task.Run(async () => { try { await FetchOrderflow().ConfigureAwait(false); } catch { } finally { _ofFetching = false; } });
                }, null, TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(10));
            }
        }

        /// <summary>
        /// Stops both timers before base disposal; a fetch task already running can still finish
        /// and call RedrawChart.
        /// </summary>
        public override void Dispose()
        {
            _timer?.Dispose();
            _ofTimer?.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Tracks the latest close above 1 and recomputes the auto multiplier on every bar; for
        /// example, close 5000 and API spot 500 give 10.0000, rounded to four decimals.
        /// </summary>
        protected override void OnCalculate(int bar, decimal value)
        {
            var c = GetCandle(bar);
            if (c != null && c.Close > 1) _lastClose = c.Close;
            if (AutoMultiplier && _spotApi > 0 && _lastClose > 1)
                _autoMult = Math.Round(_lastClose / (decimal)_spotApi, 4);
            // El último bar es current mientras corre en vivo
            if (bar == CurrentBar - 1)
            {
                // Only the newest bar becomes the plotting target. Restoring here covers the case
                // where a multiplier already existed before bars finished loading.
                _currentBar = bar;
                TryRestorePoints();
            }
        }

        // ── Fetch ──
        private void StartFetch()
        {
            // Without a license key no fetch, and so no license check, ever starts.
            if (_fetching || string.IsNullOrWhiteSpace(LicenseKey)) return;
            _fetching = true;
            // Exceptions from FetchAndPlot, including HTTP failures and timeouts, are swallowed
            // here, and _fetching is always released.
            _ = Task.Run(async () => { try { await FetchAndPlot(); } catch { } finally { _fetching = false; } });
        }

        /// <summary>
        /// One GEX cycle: check the license, fetch, save the debug file, parse, update the snapshot
        /// fields and the strike profile, then plot the live bar, save the point, restore pending
        /// points and redraw.
        /// </summary>
        private async Task FetchAndPlot()
        {
            // Verificar licencia si han pasado 30 min
            if (!_licOk || (DateTime.UtcNow - _licChecked).TotalMinutes >= 30)
                await CheckLicenseAsync().ConfigureAwait(false);
            // Redraws even on failure so OnRender replaces stale drawings with the license
            // warning.
            if (!_licOk) { try { RedrawChart(); } catch { } return; }

            string ticker = Preset.ToString();
            string exp = Expiry == GpExpiry.ZeroDTE ? "zero" : Expiry == GpExpiry.Full ? "full" : "one";
            string server = GetServerBase();
            // The key is trimmed and URL-escaped; the ticker and dte values come from enum names
            // and fixed strings.
            string url = $"{server}/atas/gex/{ticker}?key={Uri.EscapeDataString(LicenseKey.Trim())}&dte={exp}";

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));

            // Exceptions from SendAsync are not caught here; they propagate to StartFetch's catch
            // and end this cycle.
            HttpResponseMessage resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);

            using (resp)
            {
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                // Guardar debug con el body EXACTO recibido (para ver el error real del servidor)
                try
                {
                    Directory.CreateDirectory(_dataDir);
                    // The body is inserted into the JSON text unquoted, so the file is valid JSON
                    // only when the body itself is. Write errors are ignored.
                    File.WriteAllText(DebugPath,
                        $"{{\"time\":\"{DateTime.Now:HH:mm:ss}\"," +
                        $"\"status\":{(int)resp.StatusCode}," +
                        $"\"body\":{body}}}");
                }
                catch { }

                // Error responses stop here after the debug write, and the previous snapshot stays
                // on screen.
                if (!resp.IsSuccessStatusCode) return;

                JObject? root;
                try { root = JObject.Parse(body); } catch { return; }
                if (root == null) return;

                // A missing spot key yields 0 here, and the snapshot is rejected before any field
                // is touched.
                double spot = root.Value<double>("spot");
                if (spot <= 0) return;

                // Nz takes the first non-zero of these alternative key names, so an API that
                // reports the wall under either name works.
                double cw = Nz(root, "call_wall", "mpos_vol", "major_pos_vol", "major_positive");
                double pw = Nz(root, "put_wall", "mneg_vol", "major_neg_vol", "major_negative");
                double zg = root.Value<double>("zero_gamma");

                // Guardar snapshot en campos para tick updates
                _spotApi = spot; _cwApi = cw; _pwApi = pw; _zgApi = zg;
                // These reads run only after spot was accepted; a missing key sets the field to 0
                // and hides the matching level.
                _majorPosOi = root.Value<double>("major_pos_oi");
                _majorNegOi = root.Value<double>("major_neg_oi");
                _sumGexOi = root.Value<double>("sum_gex_oi");
                _minDte = root.Value<int>("min_dte");

                // Cargar priors
                if (root["max_priors"] is JArray arrPriors)
                {
                    // Each entry must be an array of at least [strike, value]; shorter entries are
                    // skipped. When max_priors is absent the previous list is kept.
                    var list = new List<(decimal strike, double priorValue)>(arrPriors.Count);
                    foreach (var item in arrPriors)
                        if (item is JArray priorData && priorData.Count >= 2)
                            list.Add((priorData[0].Value<decimal>(), priorData[1].Value<double>()));
                    _maxPriors = list.ToArray();
                }
                
                // A missing sum_gex_vol reads as 0, which switches the GEX profile to
                // open-interest values.
                _sumGexVol = root.Value<double>("sum_gex_vol");
                _deltaRR = root.Value<double>("delta_risk_reversal");

                // Cargar perfil de strikes GEX
                if (root["strikes"] is JArray strikesArr)
                {
                    // Each strike row is [price, gexVol, gexOi] with an optional fourth array of
                    // prior values. Rows with fewer than three items are skipped, and rows without
                    // history get an empty array.
                    var list = new List<GpStrike>(strikesArr.Count);
                    foreach (var item in strikesArr)
                    {
                        if (item is not JArray sArr || sArr.Count < 3) continue;
                        double[] hist = System.Array.Empty<double>();
                        if (sArr.Count >= 4 && sArr[3] is JArray hArr)
                        {
                            hist = new double[hArr.Count];
                            for (int hi = 0; hi < hArr.Count; hi++) hist[hi] = hArr[hi].Value<double>();
                        }
                        list.Add(new GpStrike {
                            Price  = sArr[0].Value<decimal>(),
                            GexVol = sArr[1].Value<double>(),
                            GexOi  = sArr[2].Value<double>(),
                            History = hist
                        });
                    }
                    
                    // Shifts each strike's five-slot history left and puts the newest GexOi at
                    // index 4. After the first fetch a strike holds [0,0,0,0,g1]; DrawConvexPriors
                    // skips the zeros, so only one diamond shows, in the last slot's colour.
                    foreach (var s in list)
                    {
                        if (!_oiHistory.TryGetValue(s.Price, out var h))
                            h = new double[5];
                        for (int j=0; j<4; j++) h[j] = h[j+1];
                        h[4] = s.GexOi;
                        _oiHistory[s.Price] = h;
                        // The clone gives the strike a snapshot that the next fetch's in-place
                        // shift of the dictionary array cannot change.
                        s.HistoryOi = (double[])h.Clone();
                    }
                    
                    // Published before the second-wall and zero-convexity values below, so a
                    // render in between can pair new strikes with the previous values.
                    _strikesData = list.ToArray();

                    // Strikes ranked by GexVol, largest positive first and most negative first;
                    // index 1 is the second wall. For positive values 300, 120 and 90, the strike
                    // carrying 120 becomes the second call wall.
                    var posOrdered = list.Where(s => s.GexVol > 0).OrderByDescending(s => s.GexVol).ToArray();
                    var negOrdered = list.Where(s => s.GexVol < 0).OrderBy(s => s.GexVol).ToArray();

                    _currentSecondCw = posOrdered.Length >= 2 ? (double)posOrdered[1].Price : 0;
                    _currentSecondPw = negOrdered.Length >= 2 ? (double)negOrdered[1].Price : 0;

                    // Scans strikes in ascending price for the first negative-to-non-negative
                    // GexOi step and takes the midpoint; for example, 100 at -5 and 105 at +3 give
                    // 102.5. With no such step the result is 0.
                    var strikesSorted = list.OrderBy(s => s.Price).ToArray();
                    decimal convex = 0;
                    for (int j = 1; j < strikesSorted.Length; j++)
                    {
                        if (strikesSorted[j-1].GexOi < 0 && strikesSorted[j].GexOi >= 0)
                        {
                            convex = (strikesSorted[j-1].Price + strikesSorted[j].Price) / 2;
                            break;
                        }
                    }
                    _zeroConvex = convex;
                }

                // Actualizar multiplicador automático con el nuevo spot
                if (AutoMultiplier && _lastClose > 1 && spot > 0)
                    _autoMult = Math.Round(_lastClose / (decimal)spot, 4);

                // Auto mode uses the ratio just refreshed above; a zero result skips plotting and
                // saving for this cycle.
                decimal mult = GetMult();
                if (mult == 0) return;

                // Captured once, so all series writes in this cycle target the same bar even if
                // OnCalculate moves on.
                int bar = _currentBar;
                if (bar < 0) return;

                // Actualizar dots en el bar del tick
                if (ShowCwDots && cw > 0)  _cwDots[bar]  = (decimal)cw * mult;
                // Each fetch overwrites the same bar, so within one candle the last fetch's levels
                // win.
                if (ShowPwDots && pw > 0)  _pwDots[bar]  = (decimal)pw * mult;
                if (ShowZgDots && zg > 0)  _zgDots[bar]  = (decimal)zg * mult;

                // The second walls come from the strike array; they stay at their previous values
                // when the snapshot had no strikes key.
                if (ShowSecondLevels && _currentSecondCw > 0)
                    _secondCwDots[bar] = (decimal)_currentSecondCw * mult;
                if (ShowSecondLevels && _currentSecondPw > 0)
                    _secondPwDots[bar] = (decimal)_currentSecondPw * mult;

                // Guardar punto con timestamp y valores originales (sin multiplicador)
                if (cw > 0 || pw > 0 || zg > 0)
                    SavePoint(new GpPoint
                    {
                        Time = DateTime.Now,
                        CW = cw, PW = pw, ZG = zg,
                        SecondCW = _currentSecondCw, SecondPW = _currentSecondPw
                    });

                // Restaurar puntos anteriores si acabamos de conectar
                TryRestorePoints();

                // Marshals a repaint so OnRender picks up the new fields.
                RedrawChart();
            }
        }

        // ── Persistencia de puntos ──
        private string HistPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GexProfilePro", $"points_{Preset}.json");

        /// <summary>
        /// Reads today's points, appends one and rewrites the whole file. Points from earlier days
        /// are dropped on the first save of a new day, and all I/O errors are ignored.
        /// </summary>
        private void SavePoint(GpPoint p)
        {
            try
            {
                Directory.CreateDirectory(_dataDir);
                var existing = LoadTodayPoints();
                existing.Add(p);
                File.WriteAllText(HistPath, Newtonsoft.Json.JsonConvert.SerializeObject(existing, Newtonsoft.Json.Formatting.None));
            }
            catch { }
        }

        /// <summary>
        /// Returns today's points by local date, sorted by time; a missing, unreadable or malformed
        /// file gives an empty list rather than an exception.
        /// </summary>
        private List<GpPoint> LoadTodayPoints()
        {
            try
            {
                if (!File.Exists(HistPath)) return new List<GpPoint>();
                var all = Newtonsoft.Json.JsonConvert.DeserializeObject<List<GpPoint>>(File.ReadAllText(HistPath));
                return all?.Where(p => p.Time.Date == DateTime.Today)
                           .OrderBy(p => p.Time).ToList()
                       ?? new List<GpPoint>();
            }
            catch { return new List<GpPoint>(); }
        }

        // Restaura puntos guardados en los bars correctos después de un refresh
        private void TryRestorePoints()
        {
            // Runs only after a reload produced points and a non-zero multiplier exists; otherwise
            // the list stays pending for a later call.
            if (_pendingRestore == null || _pendingRestore.Count == 0) return;
            decimal mult = GetMult();
            if (mult == 0) return;

            var toRestore = _pendingRestore;
            // Cleared before the loop, so points whose bar cannot be found are dropped rather than
            // retried.
            _pendingRestore = null; // solo una vez

            foreach (var p in toRestore)
            {
                // Several saved points can map to one candle; the later one wins because the list
                // is sorted by time.
                int bar = FindBarByTime(p.Time);
                if (bar < 0) continue;
                if (ShowCwDots && p.CW > 0)  _cwDots[bar]  = (decimal)p.CW * mult;
                if (ShowPwDots && p.PW > 0)  _pwDots[bar]  = (decimal)p.PW * mult;
                if (ShowZgDots && p.ZG > 0)  _zgDots[bar]  = (decimal)p.ZG * mult;
                if (ShowSecondLevels && p.SecondCW > 0) _secondCwDots[bar] = (decimal)p.SecondCW * mult;
                if (ShowSecondLevels && p.SecondPW > 0) _secondPwDots[bar] = (decimal)p.SecondPW * mult;
            }
        }

        /// <summary>
        /// Returns the newest bar whose open time is not after the point's time. With candles
        /// opening at 10:00, 10:05 and 10:10, a point at 10:07 maps to the 10:05 bar.
        /// </summary>
        private int FindBarByTime(DateTime time)
        {
            // Busca desde el final hacia atrás el primer bar con Time <= time
            for (int b = CurrentBar - 1; b >= 0; b--)
            {
                var c = GetCandle(b);
                if (c != null && c.Time <= time)
                    return b;
            }
            // The point is older than the first loaded candle.
            return -1;
        }

        /// <summary>
        /// Manual mode returns the setting directly. Auto mode fills _autoMult on demand from the
        /// last close and the API spot and returns 0 until both are known.
        /// </summary>
        private decimal GetMult()
        {
            if (!AutoMultiplier) return ManualMultiplier;
            if (_autoMult == 0 && _spotApi > 0 && _lastClose > 1)
                _autoMult = Math.Round(_lastClose / (decimal)_spotApi, 4);
            return _autoMult;
        }

        // ── Auth helpers ──
        private static string GetFingerprint()
        {
            // The same machine and user always give the same 16 lowercase hex characters (the
            // first half of an MD5 hash), which the license request sends as the machine id.
            string raw = Environment.MachineName + "|" + Environment.UserName;
            using var md5 = MD5.Create();
            return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(raw)))
                               .Replace("-","").Substring(0,16).ToLower();
        }

        /// <summary>
        /// Everything before the last "/v1/" of the decoded endpoint. The whole decoded text is
        /// used when the marker is absent or at position 0, and a fixed fallback is used when
        /// decoding throws.
        /// </summary>
        private string GetServerBase()
        {
            try
            {
                string full = Encoding.UTF8.GetString(Convert.FromBase64String(_licE));
                int idx = full.LastIndexOf("/v1/", StringComparison.Ordinal);
                return idx > 0 ? full.Substring(0, idx) : full;
            }
            catch { return "https://gex-server.example"; }
        }

        private async Task CheckLicenseAsync()
        {
            string key = LicenseKey?.Trim() ?? "";
            // An empty key fails locally without any network call, and the message is the one the
            // warning shows.
            if (string.IsNullOrEmpty(key)) { _licOk=false; _licMsg="Ingresá tu License Key en la configuración del indicador"; return; }
            try
            {
                string baseUrl   = Encoding.UTF8.GetString(Convert.FromBase64String(_licE));
                string licUrl    = $"{baseUrl}?key={Uri.EscapeDataString(key)}&machine={GetFingerprint()}&v=1";
                using var cts    = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                // GetStringAsync throws on a non-success status, so HTTP errors also fall into the
                // offline branch below.
                string body      = await _http.GetStringAsync(licUrl, cts.Token).ConfigureAwait(false);
                var r            = JObject.Parse(body);
                // A missing "ok" reads as false. A reachable server that denies the key turns the
                // license off at once and records the check time.
                _licOk      = r.Value<bool>("ok");
                _licMsg     = r.Value<string>("msg") ?? "";
                _licChecked = DateTime.UtcNow;
            }
            catch
            {
                // A network failure keeps a license that was valid at a check less than 24 hours
                // ago; otherwise it fails with an offline message.
                if (_licOk && (DateTime.UtcNow - _licChecked).TotalHours < 24) return;
                _licOk = false; _licMsg = "Sin conexión — verificando licencia...";
            }
        }

        /// <summary>
        /// Drawn at a fixed top-left spot instead of every other element when the license is not
        /// valid.
        /// </summary>
        private void DrawLicenseWarning(RenderContext context)
        {
            var titleF = _fTitle ??= new RenderFont("Segoe UI", 9f, FontStyle.Bold);
            var bodyF  = _fBold  ??= new RenderFont("Segoe UI", 8.5f, FontStyle.Bold);
            int x = 14, y = 40;
            context.DrawString("GARNETIA", titleF, Color.FromArgb(255, 255, 80, 60), x, y);
            string msg = string.IsNullOrWhiteSpace(LicenseKey)
                ? "License Key no configurada — ingresála en las propiedades del indicador"
                : _licMsg;
            context.DrawString(msg, bodyF, Color.FromArgb(220, 220, 200, 200), x, y + OF_HIST);
        }

        // Primer valor distinto de cero entre las claves
        private static double Nz(JObject j, params string[] keys)
        {
            // A key that is missing or holds 0 counts as absent; for example, call_wall 0 with
            // mpos_vol 5010 returns 5010, and all-zero or missing keys return 0.
            foreach (var k in keys)
            {
                var v = j.Value<double?>(k);
                if (v.HasValue && v.Value != 0) return v.Value;
            }
            return 0;
        }

        // ── Renderizado ──
        protected override void OnRender(RenderContext context, DrawingLayouts layout)
        {
            // Drawing happens only in the Final layout subscribed in the constructor.
            if (layout != DrawingLayouts.Final) return;
            if (ChartInfo == null) return;

            // ── Sin licencia → mostrar aviso y reintentar en background ──
            if (!_licOk)
            {
                // While unlicensed, each frame more than 5 seconds after the last answered check
                // starts another background check, followed by a redraw.
                DrawLicenseWarning(context);
                // Reintentar check cada ciclo si estamos en background
                if ((DateTime.UtcNow - _licChecked).TotalSeconds > 5)
                    _ = Task.Run(async () => { await CheckLicenseAsync(); try { RedrawChart(); } catch { } });
                return;
            }
            // Reset buffer si Show* fue toggleado
            if (_prevShowCwDots != ShowCwDots)
            {
                // Turning a series off clears only its own dots. Turning it on reloads today's
                // file, and TryRestorePoints refills the bars on the next fetch or live-bar
                // calculation.
                _prevShowCwDots = ShowCwDots;
                if (!ShowCwDots) _cwDots.Clear();
                else { _pendingRestore = LoadTodayPoints(); }
            }
            if (_prevShowPwDots != ShowPwDots)
            {
                _prevShowPwDots = ShowPwDots;
                if (!ShowPwDots) _pwDots.Clear();
                else { _pendingRestore = LoadTodayPoints(); }
            }
            if (_prevShowZgDots != ShowZgDots)
            {
                _prevShowZgDots = ShowZgDots;
                if (!ShowZgDots) _zgDots.Clear();
                else { _pendingRestore = LoadTodayPoints(); }
            }
            if (_prevShowSecondLevels != ShowSecondLevels)
            {
                // The two second-wall series share one toggle, so both are cleared or restored
                // together.
                _prevShowSecondLevels = ShowSecondLevels;
                if (!ShowSecondLevels) { _secondCwDots.Clear(); _secondPwDots.Clear(); }
                else _pendingRestore = LoadTodayPoints();
            }

            int chartW = context.Size.Width;
            // One multiplier per frame for levels and priors; the profile and convexity methods
            // call GetMult again themselves.
            decimal mult = GetMult();

            // Every price-based element sits inside this block; only the panel is drawn when the
            // multiplier is still unknown.
            if (mult != 0)
            {
                // Niveles horizontales
                if (ShowCwLevel && _cwApi > 0) DrawHLine(context, (decimal)_cwApi * mult, _cwColor, LevelWidth, chartW);
                if (ShowPwLevel && _pwApi > 0) DrawHLine(context, (decimal)_pwApi * mult, _pwColor, LevelWidth, chartW);
                if (ShowZgLevel && _zgApi > 0) DrawHLine(context, (decimal)_zgApi * mult, _zgColor, LevelWidth, chartW);
                if (ShowConvexPosLevel && _majorPosOi > 0) DrawHLine(context, (decimal)_majorPosOi * mult, _cvxPosColor, LevelWidth, chartW);
                if (ShowConvexNegLevel && _majorNegOi > 0) DrawHLine(context, (decimal)_majorNegOi * mult, _cvxNegColor, LevelWidth, chartW);
                // Line widths: every level uses LevelWidth, the zero-convexity line one pixel
                // more.
                if (ShowZeroConvexLevel && _zeroConvex > 0) DrawHLine(context, _zeroConvex * mult, _zcColor, LevelWidth + 1, chartW);

                // Perfil GEX por strike
                DrawGexProfile(context, chartW);

                // Prior diamonds por strike sobre las barras del perfil GEX
                DrawStrikePriors(context, mult);
                // Draw order sets stacking: the priors follow the profile bars so their diamonds
                // sit on top of the bar ends.
                DrawMaxPriors(context, mult);

                // Perfil de convexidad (OI) — lado derecho
                DrawConvexity(context, chartW);

                // Dibuja prior diamonds en las mismas barras del convexity profile
                DrawConvexPriors(context, chartW);

                // Círculos 2° CW / 2° PW
                DrawSecondDots(context, mult);

                // Etiquetas CW / PW / ZG
                DrawLevelLabels(context, chartW, mult);

                // ── Señales ──
                if (ShowOrderflow && ShowSignalArrows)
                {
                    // Target and stop lines are drawn before the arrow so the arrow stays visible
                    // where they cross.
                    DrawSignalTPLines(context, chartW, mult);
                    DrawSignalArrows(context, mult);
                }
            }

            // ── Panel siempre visible (fuera de mult != 0) ──
            DrawDecisionPanel(context, chartW);
        }

        /// <summary>
        /// Skips prices that map to y ≤ 0 and spans the full chart width; the pen is at least 1 px
        /// wide.
        /// </summary>
        private void DrawHLine(RenderContext context, decimal price, Color color, int width, int chartW)
        {
            int y = ChartInfo.GetYByPrice(price, false);
            if (y <= 0) return;
            var pen = new RenderPen(color, Math.Max(1, width));
            context.DrawLine(pen, 0, y, chartW, y);
        }

        // ── Perfil GEX por strike ──
        private void DrawGexProfile(RenderContext c, int chartW)
        {
            // Draws one horizontal bar per strike from the left origin, sized by |value| relative
            // to the largest one, green for positive and red for negative, with an optional level
            // tag or value and the strike number.
            if (!ShowGexProfile || ChartInfo == null) return;
            var strikes = _strikesData;
            if (strikes.Length == 0) return;
            decimal mult = GetMult();
            if (mult == 0) return;

            // When the API reports zero total volume exposure, bars show GexOi instead of GexVol;
            // both the scale and the per-bar values switch together.
            bool useOi = (_sumGexVol == 0);
            double maxAbs = 0;
            foreach (var s in strikes) if (Math.Abs(useOi ? s.GexOi : s.GexVol) > maxAbs) maxAbs = Math.Abs(useOi ? s.GexOi : s.GexVol);
            if (maxAbs == 0) return;

            int originX = (int)(chartW * GexVolOriginPct / 100.0);
            // With a 1000 px chart and 18 %, the largest bar is 180 px wide.
            int maxBarW = Math.Max(10, (int)(chartW * GexVolWidthPct / 100.0));
            _fSmall ??= new RenderFont("Segoe UI", 7.5f);

            for (int idx = 0; idx < strikes.Length; idx++)
            {
                var s = strikes[idx];
                int y = ChartInfo.GetYByPrice(s.Price * mult, false);
                if (y <= 0) continue;

                // Height is the pixel gap to the next strike in array order minus 1, then scaled
                // by BarHeightPct; a 12 px gap at 70 % gives 7. The last strike starts from 6 px.
                int barH = 6;
                if (idx + 1 < strikes.Length)
                {
                    int nextY = ChartInfo.GetYByPrice(strikes[idx + 1].Price * mult, false);
                    if (nextY > 0) barH = Math.Max(1, Math.Abs(y - nextY) - 1);
                }
                barH = Math.Max(1, (int)(barH * BarHeightPct / 100.0));

                double val = useOi ? s.GexOi : s.GexVol;
                if (val == 0) continue;

                // For example, a value of 50 against a maximum of 200 with a 180 px limit gives a
                // 45 px bar; the result is never below 1 px.
                int barW = Math.Max(1, (int)(Math.Abs(val) / maxAbs * maxBarW));
                var col = val > 0 ? GexBullColor : GexBearColor;

                c.FillRectangle(col, new Rectangle(originX, y - barH / 2, barW, barH));

                string label = "";
                // Tags a strike within 0.51 of an API level in unmultiplied prices, checking CW,
                // then PW, then ZG, so a strike that matches several gets the first.
                if (_cwApi > 0 && Math.Abs((double)s.Price - _cwApi) < 0.51) label = "CW";
                else if (_pwApi > 0 && Math.Abs((double)s.Price - _pwApi) < 0.51) label = "PW";
                else if (_zgApi > 0 && Math.Abs((double)s.Price - _zgApi) < 0.51) label = "ZG";

                // Text needs a bar at least 7 px tall; a level tag goes outside the bar end, and a
                // numeric value goes inside only when the bar is at least 24 px wide.
                if (!string.IsNullOrEmpty(label) && barH >= 7)
                {
                    c.DrawString(label, _fSmall, Color.White, originX + barW + 3, y - 5);
                }
                else if (ShowGexLabels && barW >= 24 && barH >= 7)
                {
                    string lbl = $"{val:F0}";
                    c.DrawString(lbl, _fSmall, Color.White, originX + 3, y - 5);
                }

                if (ShowClassicStrike && barH >= 7)
                {
                    // The strike is truncated to a whole number, so 5012.5 prints as 5012.
                    string strikePriceStr = ((int)s.Price).ToString();
                    var strikeSize = c.MeasureString(strikePriceStr, _fSmall);
                    int strikeX = Math.Max(0, originX - strikeSize.Width - 3);
                    c.DrawString(strikePriceStr, _fSmall, Color.FromArgb(190, 190, 190), strikeX, y - 5);
                }
            }
        }

        // ── Perfil de convexidad ──
        private void DrawConvexity(RenderContext c, int chartW)
        {
            // Mirror of the GEX profile using GexOi only, with bars growing leftward from a
            // right-side anchor, values printed to one decimal and strike numbers right of the
            // anchor.
            if (!ShowConvexity || ChartInfo == null) return;
            var strikes = _strikesData;
            if (strikes.Length == 0) return;
            decimal mult = GetMult();
            if (mult == 0) return;

            double maxAbs = 0;
            foreach (var s in strikes) if (Math.Abs(s.GexOi) > maxAbs) maxAbs = Math.Abs(s.GexOi);
            if (maxAbs == 0) return;

            // With a 1000 px chart and 12 %, the anchor is at x = 880.
            int anchorX = chartW - (int)(chartW * GexOIOriginPct / 100.0);
            int maxBarW = Math.Max(10, (int)(chartW * GexOIWidthPct / 100.0));
            if (anchorX <= 0) return;
            _fSmall ??= new RenderFont("Segoe UI", 7.5f);

            for (int idx = 0; idx < strikes.Length; idx++)
            {
                var s = strikes[idx];
                int y = ChartInfo.GetYByPrice(s.Price * mult, false);
                if (y <= 0) continue;

                int barH = 6;
                if (idx + 1 < strikes.Length)
                {
                    int nextY = ChartInfo.GetYByPrice(strikes[idx + 1].Price * mult, false);
                    if (nextY > 0) barH = Math.Max(1, Math.Abs(y - nextY) - 1);
                }
                barH = Math.Max(1, (int)(barH * BarHeightPct / 100.0));

                if (s.GexOi == 0) continue;

                // Clamped to the anchor so that a bar never starts left of x = 0.
                int barW = Math.Max(1, Math.Min((int)(Math.Abs(s.GexOi) / maxAbs * maxBarW), anchorX));
                var col = s.GexOi > 0 ? ConvexBullColor : ConvexBearColor;

                int drawX = anchorX - barW;
                c.FillRectangle(col, new Rectangle(drawX, y - barH / 2, barW, barH));

                if (ShowConvexLabels && barW >= 24 && barH >= 7)
                {
                    string lbl = $"{s.GexOi:F1}";
                    c.DrawString(lbl, _fSmall, Color.White, drawX + 3, y - 5);
                }

                if (ShowConvexStrike && barH >= 7)
                {
                    string strikeStr = ((int)s.Price).ToString();
                    c.DrawString(strikeStr, _fSmall, Color.FromArgb(190, 190, 190), anchorX + 3, y - 5);
                }
            }
        }

        // ── Etiquetas de niveles junto al perfil de convexidad ──
        private void DrawLevelLabels(RenderContext c, int chartW, decimal mult)
        {
            // Badges are shown only for levels whose line toggle is also on, matching the lines
            // drawn in OnRender.
            if (!ShowLevelLabels || ChartInfo == null) return;

            _fBold ??= new RenderFont("Segoe UI", 8f, FontStyle.Bold);

            if (ShowCwLevel && _cwApi > 0)
                DrawLevelBadge(c, chartW, (decimal)_cwApi * mult, "CW", _cwColor, _fBold);

            if (ShowPwLevel && _pwApi > 0)
                DrawLevelBadge(c, chartW, (decimal)_pwApi * mult, "PW", _pwColor, _fBold);

            if (ShowZgLevel && _zgApi > 0)
                DrawLevelBadge(c, chartW, (decimal)_zgApi * mult, "ZG", _zgColor, _fBold);

            if (ShowConvexPosLevel && _majorPosOi > 0)
                DrawLevelBadge(c, chartW, (decimal)_majorPosOi * mult, "CVX+", _cvxPosColor, _fBold);

            if (ShowConvexNegLevel && _majorNegOi > 0)
                DrawLevelBadge(c, chartW, (decimal)_majorNegOi * mult, "CVX−", _cvxNegColor, _fBold);

            if (ShowZeroConvexLevel && _zeroConvex > 0)
                DrawLevelBadge(c, chartW, _zeroConvex * mult, "ZC", _zcColor, _fBold);
        }

        private void DrawLevelBadge(RenderContext c, int chartW, decimal price, string name, Color color, RenderFont font)
        {
            if (ChartInfo == null) return;
            int y = ChartInfo.GetYByPrice(price, false);
            if (y <= 0) return;

            // Prices of 1000 or more print as grouped whole numbers, smaller ones with two
            // decimals.
            string priceStr = price >= 1000 ? ((int)price).ToString("N0") : price.ToString("F2");
            string label = $" {name} {priceStr} ";
            int badgeW = c.MeasureString(label, font).Width + 4;
            // Places the badge just left of the convexity anchor with a 6 px gap; on narrow charts
            // where that goes negative it moves to x = 2.
            int badgeX = chartW - (int)(chartW * GexOIOriginPct / 100.0) - badgeW - 6;
            if (badgeX < 0) badgeX = 2;

            // The background is the level colour at half intensity, with a brighter 3 px accent
            // strip on its left edge.
            var bgCol = Color.FromArgb(200, color.R / 2, color.G / 2, color.B / 2);
            c.FillRectangle(bgCol, new Rectangle(badgeX, y - 7, badgeW, 14));
            var accentCol = Color.FromArgb(130, color.R, color.G, color.B);
            c.FillRectangle(accentCol, new Rectangle(badgeX, y - 7, 3, 14));
            c.DrawString(label, font, Color.White, badgeX + 4, y - 5);
        }

        // ── Panel de decisión ──
        private void DrawDecisionPanel(RenderContext c, int chartW)
        {
            // Hidden until a snapshot with a positive spot arrives. It scores seven signed
            // components from the snapshot, classifies a dealer regime, and lays out four
            // fixed-width columns plus an equalizer column with a header bar and a footer.
            if (!ShowDecisionPanel || _spotApi <= 0) return;
            _fSmall ??= new RenderFont("Segoe UI", 7.5f);
            _fBold  ??= new RenderFont("Segoe UI", 8f, FontStyle.Bold);
            _fTitle ??= new RenderFont("Segoe UI", 8.5f, FontStyle.Bold);
            var strikes = _strikesData;
            double spot = _spotApi, zg = _zgApi, cw = _cwApi, pw = _pwApi;

            // ── 1. RÉGIMEN GAMMA: posición vs Zero Gamma ──
            int gammaReg = 0;
            // Scores ±2 only outside a band of 0.05 % of ZG; with ZG 5000 the band is ±2.5, so
            // spot 5003 scores +2 and spot 5001 scores 0.
            if (zg > 0)
            {
                double d = spot - zg;
                if (d >  zg * 0.0005) gammaReg =  2;
                else if (d < -zg * 0.0005) gammaReg = -2;
            }

            // ── 2. POSICIONAMIENTO: signo del GEX total ──
            double gexOiTotal = 0;
            if (strikes.Length > 0) foreach (var s in strikes) gexOiTotal += s.GexOi;
            // Signs of the summed GexOi over all strikes: +1, -1, or 0 when there are no strikes
            // or they cancel out.
            int gexPos = gexOiTotal > 0 ?  1 : gexOiTotal < 0 ? -1 : 0;

            // ── 3. VOLATILIDAD: GEX Vol ──
            double volScore = _sumGexVol;
            // Volatility regime from the API's summed volume exposure, with a dead zone between
            // -50 and +50.
            int volReg = volScore > 50 ? 1 : volScore < -50 ? -1 : 0;

            // ── 4. NIVEL: spot respecto de CW / ZG / PW ──
            int levelReg = 0;
            // Needs all three levels: spot above CW scores +2, from ZG up to CW +1, from PW up to
            // ZG -1, and below PW -2.
            if (zg > 0 && cw > 0 && pw > 0)
            {
                if (spot > cw) levelReg = 2;
                else if (spot >= zg) levelReg = 1;
                else if (spot >= pw) levelReg = -1;
                else levelReg = -2;
            }

            // ── 5. DRR del día ──
            int drrReg = _deltaRR > 0.05 ? 1 : _deltaRR < -0.05 ? -1 : 0;

            // ── 6. GEX OI sobre spot: negativo amplifica, positivo amortigua ──
            double gexOiAbove = 0;
            // Negative exposure above spot scores +1 and positive -1, the reverse sign of the
            // below-spot component that follows.
            if (strikes.Length > 0) foreach (var s in strikes) if ((double)s.Price > spot) gexOiAbove += s.GexOi;
            int aboveReg = gexOiAbove < 0 ? 1 : gexOiAbove > 0 ? -1 : 0;

            // ── 7. GEX OI bajo spot: positivo = colchón, negativo = tobogán ──
            double gexOiBelow = 0;
            if (strikes.Length > 0) foreach (var s in strikes) if ((double)s.Price < spot) gexOiBelow += s.GexOi;
            // Strikes exactly at spot count neither above nor below.
            int belowReg = gexOiBelow > 0 ? 1 : gexOiBelow < 0 ? -1 : 0;

            // ── Score total ──
            int scoreLarg = gammaReg + gexPos + volReg + levelReg + drrReg + aboveReg + belowReg;

            // Determinar: día alcista vs bajista según ZG y GEX Vol
            bool aboveConvex = _zeroConvex > 0 && spot > (double)_zeroConvex;
            // A day counts as bullish when spot is above the ZG band and volume exposure is not
            // negative; the bearish test mirrors this.
            bool todayBull = gammaReg > 0 && !(volReg < 0);
            bool todayBear = gammaReg < 0 && !(volReg > 0);

            // Componentes alineados para confirmar régimen alcista/bajista
            bool allBull = gexPos > 0 && drrReg > 0 && levelReg > 0 && aboveConvex;
            // Full alignment also requires spot to sit on the matching side of the zero-convexity
            // level. With no convexity level, aboveConvex is false, which favours the bearish
            // side.
            bool allBear = gexPos < 0 && drrReg < 0 && levelReg < 0 && !aboveConvex;

            // Six checks per side, shown as x/6. A volume regime of 0 counts toward both counts.
            int bullCount = (gammaReg > 0 ? 1 : 0) + (gexPos > 0 ? 1 : 0) + (volReg >= 0 ? 1 : 0) + (levelReg > 0 ? 1 : 0) + (drrReg > 0 ? 1 : 0) + (aboveConvex ? 1 : 0);
            int bearCount = (gammaReg < 0 ? 1 : 0) + (gexPos < 0 ? 1 : 0) + (volReg <= 0 ? 1 : 0) + (levelReg < 0 ? 1 : 0) + (drrReg < 0 ? 1 : 0) + (!aboveConvex ? 1 : 0);

            // Validador: approved solo si régimen coherente
            bool aaaBull = todayBull && allBull;
            // AAA approval needs both the day test and full alignment. Partial approval needs the
            // day test and at least four of six checks.
            bool aaaBear = todayBear && allBear;

            // Mensaje principal: qué dice el motor sobre el día
            string msg;
            Color msgCol;
            bool isApproved = aaaBull || aaaBear;
            // The approved and partial labels also set the Confluence column's colour, and
            // approval raises that column's background alpha from 25 to 75.
            if (aaaBull) { msg = "▲  LARGO APROBADO  ✓ AAA"; msgCol = Color.FromArgb(255, 60, 240, 100); }
            else if (aaaBear) { msg = "▼  CORTO APROBADO  ✓ AAA"; msgCol = Color.FromArgb(255, 240, 70, 70); }
            else if (todayBull && bullCount >= 4)
            { msg = "△  LARGO PARCIAL   (" + bullCount.ToString() + "/6)"; msgCol = Color.FromArgb(255, 160, 230, 130); }
            else if (todayBear && bearCount >= 4)
            { msg = "▽  CORTO PARCIAL   (" + bearCount.ToString() + "/6)"; msgCol = Color.FromArgb(255, 230, 130, 100); }
            else { msg = "◆  SIN CONFLUENCIA"; msgCol = Color.FromArgb(255, 140, 140, 140); }

            // Direccional
            string dirArrow;
            Color dirCol;
            // Direction bands over the summed score: 5 or more is strong long, 2 to 4 long, 0 to 1
            // neutral-up, -1 neutral-down, -4 to -2 short, and -5 or less strong short.
            if (scoreLarg >= 5)      { dirArrow = "▲▲ LARGO FUERTE"; dirCol = Color.FromArgb(255, 50, 220, 80); }
            else if (scoreLarg >= 2) { dirArrow = "▲  LARGO";        dirCol = Color.FromArgb(255, 120, 210, 110); }
            else if (scoreLarg >= 0) { dirArrow = "◆  NEUTRAL ▲";     dirCol = Color.FromArgb(255, 210, 210, 60); }
            else if (scoreLarg >= -1){ dirArrow = "◆  NEUTRAL ▼";    dirCol = Color.FromArgb(255, 200, 160, 40); }
            else if (scoreLarg >= -4){ dirArrow = "▼  CORTO";        dirCol = Color.FromArgb(255, 220, 110, 80); }
            else                     { dirArrow = "▼▼ CORTO FUERTE"; dirCol = Color.FromArgb(255, 220, 50, 60); }

            // Eight cells filled to |score|; a score of -3 gives three full and five light cells,
            // and scores of 9 are capped at eight full.
            string scoreBar = new string('█', Math.Min(Math.Abs(scoreLarg), 8)) + new string('░', Math.Max(0, 8 - Math.Abs(scoreLarg)));

            // ── Régimen de dealers: ZG + convexidad encima / debajo del spot ──
            bool aboveZg = spot > zg;
            bool gexOiPos = gexOiTotal > 0;
            bool cushionBelow = gexOiAbove < 0 && gexOiBelow > 0;
            bool slideBelow = gexOiAbove > 0 && gexOiBelow < 0;
            string regTitle, regLine1, regLine2, regTactic;
            Color regCol;
            // Checked in order, so the first match wins. With ZG at 0, aboveZg is true for any
            // positive spot, and the last branch takes every mix the others miss.
            if (aboveZg && gexOiPos && cushionBelow)
            {
                regTitle = "IMÁN CON COLCHÓN";
                regLine1 = "Spot sobre ZG, convexidad positiva y colchón";
                regLine2 = "abajo → dealers venden subidas, compran caídas.";
                regTactic = "Táctica: rango. Comprar soporte, vender en CW.";
                regCol = Color.FromArgb(255, 80, 220, 120);
            }
            else if (aboveZg && !gexOiPos)
            {
                regTitle = "ACTIVACIÓN GAMMA";
                regLine1 = "Gamma negativo: dealers compran en subidas,";
                regLine2 = "amplifican el movimiento. Posible squeeze.";
                regTactic = "Táctica: seguir tendencia, stops bajo ZG.";
                regCol = Color.FromArgb(255, 255, 200, 50);
            }
            else if (!aboveZg && gexOiPos)
            {
                regTitle = "COLCHÓN BAJISTA";
                regLine1 = "Spot bajo ZG, gamma positivo: dealers compran";
                regLine2 = "caídas, frenan presión bajista.";
                regTactic = "Táctica: rebote hacia ZG. Evitar cortos.";
                regCol = Color.FromArgb(255, 100, 180, 255);
            }
            else if (!aboveZg && slideBelow)
            {
                regTitle = "TOBOGÁN LIBRE";
                regLine1 = "Gamma negativo bajo ZG: dealers venden en";
                regLine2 = "caídas, sin soporte. Movimiento se acelera.";
                regTactic = "Táctica: cortos activos, stops sobre ZG.";
                regCol = Color.FromArgb(255, 255, 80, 80);
            }
            else
            {
                regTitle = "MERCADO ESTABLE";
                regLine1 = "GEX bajo o mixto, presión neutral. Niveles";
                regLine2 = "clásicos funcionan como soporte/resistencia.";
                regTactic = "Táctica: esperar señal. Rango sin catalizador.";
                regCol = Color.FromArgb(255, 180, 180, 180);
            }

            // ── PANEL: contenido con columnas detalladas ──
            const int contentH = 75;
            // 20 px title bar, 75 px content row and 70 px footer: 165 px in total.
            int panelH = OF_HIST + contentH + 70;
            // At most 590 px wide and 10 px narrower than the chart.
            int panelW = Math.Min(chartW - 10, 590);

            // Keeps the panel inside the chart horizontally without changing the stored drag
            // position; vertical clamping to the chart height happens only while dragging.
            int snX = Math.Max(0, Math.Min(_panPx, chartW - panelW - 2));
            int snY = Math.Max(0, _panPy);
            // The content row runs from below the title bar to the top of the footer, which the
            // walls and column backgrounds span.
            int cellTop = snY + OF_HIST;
            int cellBot = snY + panelH - 70;

            // Drops one character at a time until the text plus an ellipsis fits the width; when
            // even one character does not fit, only the ellipsis is returned.
            string Clip(string txt, RenderFont fs, int maxW)
            {
                if (string.IsNullOrEmpty(txt)) return txt;
                if (c.MeasureString(txt, fs).Width <= maxW) return txt;
                while (txt.Length > 1)
                {
                    txt = txt.Substring(0, txt.Length - 1);
                    if (c.MeasureString(txt + "…", fs).Width <= maxW)
                        return txt + "…";
                }
                return "…";
            }

            var wallCol = Color.FromArgb(255, 7, 9, 16);
            var wallPen = new RenderPen(Color.FromArgb(90, 110, 115, 155), 1);
            // A 3 px dark strip hides the column backgrounds behind it, then a 1 px line is drawn
            // down its centre.
            void DrawWall(int xx)
            {
                // 3px grueso para cortar el gradiente completamente
                c.FillRectangle(wallCol, new Rectangle(xx - 1, cellTop, 3, contentH));
                // Línea limpia en el centro
                c.DrawLine(wallPen, xx, cellTop, xx, cellBot);
            }

            // Two 22 px text rows inside the content area; the spike line in the equalizer uses a
            // third row below them.
            int rowTop = cellTop + 5;
            int rowBottom = rowTop + 22;

            // Fondo del panel
            c.FillRectangle(Color.FromArgb(220, 8, 10, 18), new Rectangle(snX, snY, panelW, panelH));
            // Column widths are fixed at 89, 107, 71 and 113 px; the walls drawn at the end sit at
            // offsets 90, 198, 270 and 384 to match them.
            c.FillRectangle(Color.FromArgb(48, dirCol.R, dirCol.G, dirCol.B), new Rectangle(snX + 1, cellTop, 89, contentH));
            int resAlpha = isApproved ? 75 : 25;
            c.FillRectangle(Color.FromArgb(resAlpha, msgCol.R, msgCol.G, msgCol.B), new Rectangle(snX + 90 + 1, cellTop, 107, contentH));
            c.FillRectangle(Color.FromArgb(18, 160, 165, 210), new Rectangle(snX + 90 + 108 + 1, cellTop, 71, contentH));
            c.FillRectangle(Color.FromArgb(14, 130, 160, 200), new Rectangle(snX + 90 + 108 + 72 + 1, cellTop, 113, contentH));
            int rest = snX + 90 + 108 + 72 + 114;
            // The fifth column background, behind the equalizer, is filled only when more than 40
            // px remain.
            if (rest + 40 < snX + panelW)
                c.FillRectangle(Color.FromArgb(12, 100, 110, 130),
                    new Rectangle(rest + 1, cellTop, panelW - 90 - 108 - 72 - 114 - 2, contentH));

            // ── Barra de título (arrastrable) ──
            Color sigBg = _panDrag ? Color.FromArgb(230, 40, 55, 80) : Color.FromArgb(200, 15, 22, 45);
            // The title bar brightens while a drag is in progress.
            c.FillRectangle(sigBg, new Rectangle(snX + 1, snY, panelW - 2, OF_HIST));
            c.DrawString("■ GARNETIA  ·· drag", _fTitle ?? (_fTitle = new RenderFont("Segoe UI", 8.5f, FontStyle.Bold)),
                        Color.FromArgb(200, 130, 160, 255), snX + 7, snY + 3);

            // Shown only when the nearest expiry in the snapshot is zero days away.
            if (_minDte == 0)
            {
                var dteLbl = " 0DTE ";
                int dteW = c.MeasureString(dteLbl, _fSmall).Width;
                c.FillRectangle(Color.FromArgb(200, 200, 130, 0), new Rectangle(snX + panelW - dteW - 4, snY + 3, dteW, 14));
                c.DrawString(dteLbl, _fSmall, Color.FromArgb(255, 15, 15, 15), snX + panelW - dteW - 4, snY + 4);
            }

            // Footer (Racionalidad)
            c.FillRectangle(Color.FromArgb(185, 10, 13, 22), new Rectangle(snX + 1, cellBot, panelW - 2, 70));
            // Footer rows are 14 px apart: a level summary, two regime description lines and the
            // tactic line.
            int autoY1 = cellBot + 5;

            // Maps known presets to the futures symbol shown in the footer; any other preset shows
            // its own name.
            string assetName = Preset switch { GpPreset.QQQ => "NQ", GpPreset.NDX => "NQ", GpPreset.SPX => "ES", GpPreset.SPY => "ES", GpPreset.IBIT => "BTC", GpPreset.GLD => "GC", _ => Preset.ToString() };
            string expName = Expiry == GpExpiry.ZeroDTE ? "0DTE" : Expiry == GpExpiry.Full ? "90DTE" : "1DTE";

            decimal multVal = GetMult();
            // Footer prices are converted to chart units when the multiplier is positive and shown
            // raw otherwise.
            double scCw = multVal > 0 ? cw * (double)multVal : cw;
            double scZg = multVal > 0 ? zg * (double)multVal : zg;
            double scPw = multVal > 0 ? pw * (double)multVal : pw;
            double spPrice = multVal > 0 ? (double)((decimal)spot * multVal) : spot;

            string headerStr = $"{assetName} · {expName}";
            string cwStr = $"CW {scCw:F0}";
            string zgStr = $"ZG {scZg:F0}";
            string pwStr = $"PW {scPw:F0}";
            string spotStr = $"Spot {spPrice:F0}";

            // Each footer item starts 10 px after the measured width of the previous one.
            int jx = snX + 7;
            c.DrawString(headerStr, _fBold, Color.FromArgb(180, 160, 170, 210), jx, autoY1);
            jx += c.MeasureString(headerStr, _fBold).Width + 10;

            c.DrawString(cwStr, _fSmall, Color.FromArgb(210, 255, 110, 110), jx, autoY1);
            jx += c.MeasureString(cwStr, _fSmall).Width + 10;

            c.DrawString(zgStr, _fSmall, Color.FromArgb(210, 100, 220, 255), jx, autoY1);
            jx += c.MeasureString(zgStr, _fSmall).Width + 10;

            c.DrawString(pwStr, _fSmall, Color.FromArgb(210, 110, 255, 130), jx, autoY1);
            jx += c.MeasureString(pwStr, _fSmall).Width + 10;

            c.DrawString(spotStr, _fSmall, Color.FromArgb(210, 210, 210, 210), jx, autoY1);

            c.DrawLine(new RenderPen(Color.FromArgb(35, 130, 135, 160), 1), snX + 1, autoY1 + 14 - 2, snX + panelW - 1, autoY1 + 14 - 2);

            c.DrawString(regLine1, _fSmall, Color.FromArgb(165, regCol.R, regCol.G, regCol.B), snX + 7, autoY1 + 14);
            c.DrawString(regLine2, _fSmall, Color.FromArgb(140, regCol.R, regCol.G, regCol.B), snX + 7, autoY1 + 28);

            string linea3 = "Táctica → ";
            c.DrawString(linea3, _fBold, Color.FromArgb(180, regCol.R, regCol.G, regCol.B), snX + 7, autoY1 + 42);
            int w3 = c.MeasureString(linea3, _fBold).Width;
            c.DrawString(regTactic, _fSmall, Color.FromArgb(210, regCol.R, regCol.G, regCol.B), snX + 7 + w3, autoY1 + 42);

            int col1X = snX + 7;
            int scoreW = 76;
            // Shows a sign, as in +3 or -3, over the maximum 9 reached when both ±2 components and
            // the five ±1 components agree.
            string scoreStr = $"{scoreLarg:+#;-#;0}/9";
            c.DrawString(Clip(dirArrow, _fBold, scoreW), _fBold, dirCol, col1X, rowTop + 2);
            c.DrawString(scoreStr, _fSmall, Color.FromArgb(190, dirCol.R, dirCol.G, dirCol.B), col1X, rowBottom + 2);
            int scoreStrW = c.MeasureString(scoreStr, _fSmall).Width;
            // The score bar takes whatever width is left in the 76 px column after the score text.
            c.DrawString(Clip("[" + scoreBar + "]", _fSmall, scoreW - scoreStrW - 4),
                         _fSmall, Color.FromArgb(145, dirCol.R, dirCol.G, dirCol.B), col1X + scoreStrW + 4, rowBottom + 2);

            // Col 2 - Confluencia
            int col2X = snX + 90 + 7;   // interior, dejando 1px para la pared
            int col2W = 94;
            // A top line in the message colour marks an approved result.
            if (isApproved)
            {
                RenderPen approvedPen = new RenderPen(Color.FromArgb(160, msgCol.R, msgCol.G, msgCol.B), 1);
                c.DrawLine(approvedPen, snX + 90 + 1, cellTop, snX + 90 + 108, cellTop);
            }
            string confMsg = msg.Trim();
            // Collapses double spaces for the narrow column; for example, "▲  LARGO APROBADO  ✓
            // AAA" becomes "▲ LARGO APROBADO ✓ AAA", then is clipped to 94 px.
            confMsg = confMsg.Replace("  APROBADO  ", " ✓ ").Replace("  PARCIAL   ", " ~ ").Replace("  CONFLUENCIA", "").Replace("  ", " ");
            c.DrawString(Clip(confMsg, isApproved ? _fBold : _fSmall, col2W), isApproved ? _fBold : _fSmall, msgCol, col2X, rowTop + 2);
            c.DrawString(Clip(regTitle, _fSmall, col2W), _fSmall, Color.FromArgb(170, regCol.R, regCol.G, regCol.B), col2X, rowBottom + 2);

            // Col 3 - Componentes del score
            int col3X = snX + 90 + 108 + 7;
            // Seven components drawn 9 px apart, 63 px across the 71 px column, each with a green,
            // red or grey square for a positive, negative or zero score.
            var scoreParts = new[] { gammaReg, gexPos, volReg, levelReg, drrReg, aboveReg, belowReg };
            var scoreIcons = new[] { "①","②","③","④","⑤","⑥","⑦" };
            for (int ridx = 0; ridx < 7; ridx++)
            {
                int v = scoreParts[ridx];
                var icCol = v > 0 ? Color.FromArgb(230, 40, 220, 80) : v < 0 ? Color.FromArgb(230, 220, 50, 50) : Color.FromArgb(150, 120, 120, 120);
                int cellX = col3X + ridx * 9;
                c.DrawString(scoreIcons[ridx], _fSmall, Color.FromArgb(90, 150, 150, 175), cellX, rowTop + 2);
                c.FillRectangle(icCol, new System.Drawing.Rectangle(cellX + 1, rowBottom + 4, 7, 8));
            }

            // Col 4 - Zona / Ballena
            int col4X = snX + 90 + 108 + 72 + 7;
            {
                // Prioridad: apoyado en CW/PW (Convex-Zero) > Zero Gamma > spot vs ZG
                double cwLvl = _ofZeroMcall > 0 ? _ofZeroMcall : _cwApi;
                double pwLvl = _ofZeroMput  > 0 ? _ofZeroMput  : _pwApi;
                double tol   = ZoneTolerance;
                string zonaDesc;
                // Zone priority is CW, then PW, then ZG within the tolerance; otherwise the text
                // names which side of ZG spot is on, and it shows a dash when ZG is unknown.
                if (cwLvl > 0 && Math.Abs(spot - cwLvl) <= tol) zonaDesc = "@ CW";
                else if (pwLvl > 0 && Math.Abs(spot - pwLvl) <= tol) zonaDesc = "@ PW";
                else if (zg > 0 && Math.Abs(spot - zg) <= tol) zonaDesc = "@ ZG";
                else if (spot > zg && zg > 0) zonaDesc = "ZG → CW";
                else if (zg > 0) zonaDesc = "PW → ZG";
                else zonaDesc = "—";
                // A signal stays fresh in the panel for 120 minutes; after that the column shows
                // the live DEX and ZGR values.
                bool ballenaFresh = _wSignal != OFSignal.None && (DateTime.UtcNow - _wTime).TotalMinutes < 120;
                bool isBuy = _wSignal == OFSignal.BuyFromZG || _wSignal == OFSignal.BuyFromPW;
                string ballenaTxt = !ballenaFresh ? "Sin ballena" : isBuy ? "▲ BALLENA" : "▼ BALLENA";
                var ballenaCol = !ballenaFresh ? Color.FromArgb(105, 105, 120)
                                 : isBuy ? Color.FromArgb(255, 40, 230, 90) : Color.FromArgb(255, 230, 50, 60);
                int col4W = 100; // ancho de la Col 4
                string zonaLine = "Zona: " + zonaDesc;
                // The zone text gets half of the 100 px column, and the whale label takes what
                // remains after an 8 px gap.
                c.DrawString(Clip(zonaLine, _fSmall, col4W / 2), _fSmall, Color.FromArgb(175, 185, 210), col4X, rowTop + 2);
                int zonaColW = c.MeasureString(Clip(zonaLine, _fSmall, col4W / 2), _fSmall).Width;
                c.DrawString(Clip(ballenaTxt, ballenaFresh ? _fBold : _fSmall, col4W - zonaColW - 8),
                             ballenaFresh ? _fBold : _fSmall, ballenaCol, col4X + zonaColW + 8, rowTop + 2);

                if (ballenaFresh)
                {
                    // Only non-zero targets and stop are listed, so a ZG signal shows no T2.
                    string tp1 = _wTP1 > 0 ? $"T1:{_wTP1:F0}" : "";
                    string tp2 = _wTP2 > 0 ? $"  T2:{_wTP2:F0}" : "";
                    string sl  = _wStop > 0 ? $"  SL:{_wStop:F0}" : "";
                    c.DrawString(tp1 + tp2 + sl, _fSmall, Color.FromArgb(190, 210, 220), col4X, rowBottom + 2);
                }
                else
                {
                    c.DrawString($"DEX: {_ofDexoflow:F1}   ZGR: {_ofZgr:F0}", _fSmall,
                                Color.FromArgb(130, 140, 160), col4X, rowBottom + 2);
                }
            }

            // ══ Ecualizador DEX / GEX Order-Flow ═══════════════════════════════
            // Columna derecha del panel — muestra impulso en tiempo real + spikes discretos.
            // Paleta: verde = alcista, rojo = bajista, gris = neutro/sin datos.
            if (ShowOrderflow && ShowEqualizer)
            {
                // The equalizer fills the space right of the fourth wall and is skipped when that
                // space is 60 px or less.
                int eqX = snX + 90 + 108 + 72 + 114 + 7;
                int eqW = snX + panelW - eqX - 7 - 2;   // ancho disponible
                if (eqW > 60)
                {
                    // Umbral de ballena: mínimo absoluto para normalizar barras
                    double whaleThr = Math.Max(Math.Abs(WhaleThreshold) * 4, 1);

                    // The row layout is a 28 px label, a dot strip of up to 140 px (half the
                    // width), a current-value bar, and 38 px for the number.
                    const int lblW   = 28;  // ancho de la etiqueta "DEX"/"GEX"

                    // dotZone: espacio horizontal para el sparkline de fondo (escala igual a barra)
                    int dotZone = Math.Min(140, eqW / 2);
                    // The bar never gets narrower than OF_HIST pixels, even if that overflows the
                    // panel on tight widths.
                    int barZone = eqW - lblW - 38 - dotZone - 6; // 38 = espacio valor final
                    if (barZone < OF_HIST) barZone = OF_HIST;
                    int barH = 13;        // altura de cada fila DEX / GEX
                    // Dot spacing is the strip width divided by the 20 slots, at least 3 px.
                    int dotD = Math.Max(3, dotZone / OF_HIST); // 1 ppt por bucket (20 buckets en dotZone)

                    // Extraer historial ordenado (del más antiguo al más reciente → izq a der)
                    int histCount = _ofHistFull ? OF_HIST : _ofHistIdx;
                    // Unrolls a ring buffer oldest-first; when full with the index at 5, slots 5
                    // through 19 come first, then 0 through 4.
                    double[] GetOrdered(double[] src)
                    {
                        var res = new double[histCount];
                        int start = _ofHistFull ? _ofHistIdx : 0;
                        for (int i = 0; i < histCount; i++) res[i] = src[(start + i) % OF_HIST];
                        return res;
                    }

                    // Cada métrica = columna de puntos (buckets del tiempo) + barra de intensidad actual
                    void DrawEqRow(string lbl, double curVal, double[] hist,
                                   double cap, double curMax, int yOff)
                    {
                        // Label
                        c.DrawString(lbl, _fSmall, Color.FromArgb(140, 140, 175), eqX, yOff + 3);

                        // Área de spikes (dots de fondo)
                        int histStart2 = eqX + lblW;
                        // Draws at most the last OF_HIST values, aligned to the newest.
                        int histCount2 = Math.Min(hist.Length, OF_HIST);
                        int hOff = hist.Length - histCount2;
                        for (int b = 0; b < histCount2; b++)
                        {
                            double v = hist[hOff + b];
                            // Intensity is |v| over the cap, clamped to 1; it raises both the
                            // alpha (60 to 210) and the half-size (2 to 6 px).
                            float intns = (float)Math.Min(1.0, Math.Abs(v) / Math.Max(cap, 1));
                            int alpha   = (int)(60 + 150 * intns);
                            int dotSize = Math.Max(2, (int)(2 + 4 * intns));
                            var dotCol  = v > 0 ? Color.FromArgb(alpha, 40, 220, 90) :
                                          v < 0 ? Color.FromArgb(alpha, 220, 50, 50) :
                                                  Color.FromArgb(50, 120, 120, 120);
                            // Resplandor extra si es ballena
                            if (Math.Abs(v) >= WhaleThreshold)
                                c.FillRectangle(Color.FromArgb(100, 255, 255, 255),
                                    new System.Drawing.Rectangle(histStart2 + b * dotD - 1, yOff + barH / 2 - dotSize - 1, dotSize * 2 + 2, dotSize * 2 + 2));
                            // Values at or above WhaleThreshold get a white halo behind their dot.
                            c.FillRectangle(dotCol, new System.Drawing.Rectangle(histStart2 + b * dotD, yOff + barH / 2 - dotSize + 2, dotSize * 2, dotSize * 2));
                        }

                        // Barra actual (a la derecha del área de dots)
                        int bX = histStart2 + dotZone + 3;
                        // The current bar is scaled to the row's largest recent value and capped
                        // at the full track width.
                        int curW = Math.Min(barZone, (int)(Math.Abs(curVal) / Math.Max(curMax, 1) * barZone));
                        var curCol = curVal >= 0 ? Color.FromArgb(170, 30, 200, 80) : Color.FromArgb(170, 200, 50, 50);
                        // Track
                        c.FillRectangle(Color.FromArgb(20, 110, 110, 130), new System.Drawing.Rectangle(bX, yOff + 3, barZone, barH));
                        // Fill
                        if (curW > 0)
                            c.FillRectangle(curCol, new System.Drawing.Rectangle(bX, yOff + 3, curW, barH));
                        // Tick del umbral
                        int thrX = bX + Math.Min(barZone - 1, (int)(Math.Abs(WhaleThreshold) / Math.Max(curMax, 1) * barZone));
                        // A yellow tick marks where WhaleThreshold falls on the bar's scale,
                        // clamped to stay inside the track.
                        if (thrX < bX + barZone)
                            c.DrawLine(new RenderPen(Color.FromArgb(90, 255, 220, 80), 1), thrX, yOff + 2, thrX, yOff + barH + 3);
                        // Valor numérico
                        string valStr = Math.Abs(curVal) >= 1000 ? $"{curVal/1000:F1}k" :
                                        Math.Abs(curVal)  >= 100  ? $"{curVal:F0}" : $"{curVal:F1}";
                        // Values of 1000 or more print as thousands with a k suffix, 100 or more
                        // as whole numbers, and smaller ones with one decimal.
                        var valCol = curVal >= 0 ? Color.FromArgb(200, 60, 230, 100) : Color.FromArgb(200, 230, 70, 70);
                        c.DrawString(valStr, _fSmall, valCol, bX + barZone + 3, yOff + 3);
                    }

                    // The CVR history is unrolled alongside the other two, though only DEX and GEX
                    // rows are drawn.
                    double[] dexHistOr = GetOrdered(_dexHist);
                    double[] gexHistOr = GetOrdered(_gexHist);
                    double[] cvrHistOr = GetOrdered(_cvrHist);
                    // Normalizar escalas por fila respetando DEX=1x, GEX=100x, CVR=10x
                    double dexCap2 = 1, gexCap2 = 1, cvrCap2 = 1;
                    foreach (double dexV in dexHistOr) if (Math.Abs(dexV) > dexCap2) dexCap2 = Math.Abs(dexV);
                    foreach (double gexV in gexHistOr) if (Math.Abs(gexV) > gexCap2) gexCap2 = Math.Abs(gexV);
                    foreach (double cvrV in cvrHistOr) if (Math.Abs(cvrV) > cvrCap2) cvrCap2 = Math.Abs(cvrV);
                    // Minimum scales: with a threshold of 50, whaleThr is 200, so DEX scales to at
                    // least 200 and GEX to at least 20000.
                    dexCap2 = Math.Max(dexCap2, whaleThr);
                    gexCap2 = Math.Max(gexCap2, whaleThr * 100);
                    cvrCap2 = Math.Max(cvrCap2, 10);

                    // DEX uses the first text row and GEX the second.
                    DrawEqRow("DEX",  _ofDexoflow, dexHistOr, whaleThr, dexCap2, rowTop);
                    DrawEqRow("GEX",  _ofGexoflow, gexHistOr, whaleThr * 100, gexCap2, rowBottom);

                    // ── Último evento de ballena — spike real en el flujo, no proyección ──
                    // Se registra cuando |DEX| cruza el umbral en un fetch y queda visible
                    // hasta el siguiente spike, indicando hace cuánto ocurrió.
                    {
                        // The spike line goes below the two rows and only when it fits above the
                        // footer.
                        int spikeRowY = rowBottom + 22 + 2;
                        if (_spikeTime != DateTime.MinValue && spikeRowY < cellBot - 2)
                        {
                            bool spikeBull   = _spikeBull;
                            var  spikeCol    = spikeBull
                                ? Color.FromArgb(255, 40, 235, 100)
                                : Color.FromArgb(255, 235, 55, 55);
                            // Intensidad en cantidad de flechas
                            double spikeMag  = Math.Abs(_spikeVal) / Math.Max(WhaleThreshold, 1);
                            // One to three arrows by the spike's size relative to the threshold:
                            // under 2×, at least 2×, and at least 3×.
                            string spikeGlyph = spikeMag >= 3 ? (spikeBull ? "▲▲▲" : "▼▼▼") :
                                                spikeMag >= 2 ? (spikeBull ? "▲▲"  : "▼▼")  :
                                                (spikeBull ? "▲" : "▼");
                            // Timestamp del spike (hora en que event disparó)
                            var elapsed      = DateTime.Now - _spikeTime;
                            // Age shown in seconds under a minute, minutes under an hour, then
                            // whole hours.
                            string ageStr    = elapsed.TotalMinutes < 1 ? $"{(int)elapsed.TotalSeconds}s" :
                                               elapsed.TotalMinutes < 60 ? $"{(int)elapsed.TotalMinutes}m" : $"{(int)elapsed.TotalHours}h";
                            // The spike's time-of-day and age use local time, matching how
                            // FetchOrderflow records it.
                            string spikeLbl  = $"{spikeGlyph}  DEX {_spikeVal:+0.#;-0.#}  {_spikeTime:HH:mm:ss}  (hace {ageStr})";
                            int spikeW       = c.MeasureString(spikeLbl, _fSmall).Width + 8;
                            // Sombra / fondo
                            c.FillRectangle(Color.FromArgb(
                                spikeBull ? 40 : 45,
                                spikeBull ? 30 : 180,
                                spikeBull ? 160 : 30,
                                spikeBull ? 30 : 30),
                                new System.Drawing.Rectangle(eqX - 2, spikeRowY, Math.Min(spikeW, eqW), 14));
                            c.DrawString(spikeLbl, _fSmall, spikeCol, eqX, spikeRowY + 1);
                        }
                        else if (_spikeTime == DateTime.MinValue)
                        {
                            // Sin spike aún: mostrar el umbral configurado
                            int idleSpikeY = rowBottom + 22 + 2;
                            if (idleSpikeY < cellBot - 2)
                                c.DrawString("Sin spike  (umbral DEX: " + WhaleThreshold.ToString("F0") + ")",
                                    _fSmall, Color.FromArgb(70, 130, 135, 155), eqX, idleSpikeY + 1);
                        }
                    }
                }
            }

            // Paredes verticales entre columnas
            RenderPen panelPen = new RenderPen(Color.FromArgb(90, 110, 115, 155), 1);
            // Walls are drawn after all column content so they cut cleanly through backgrounds and
            // text.
            DrawWall(snX + 90); DrawWall(snX + 90 + 108); DrawWall(snX + 90 + 108 + 72); DrawWall(snX + 90 + 108 + 72 + 114);

            // Borde general
            RenderPen borderPen = new RenderPen(Color.FromArgb(110, 90, 100, 140), 1);
            c.DrawLine(borderPen, snX, snY, snX + panelW, snY);
            c.DrawLine(borderPen, snX, snY + panelH, snX + panelW, snY + panelH);
            c.DrawLine(borderPen, snX, snY, snX, snY + panelH);
            c.DrawLine(borderPen, snX + panelW, snY, snX + panelW, snY + panelH);
            c.DrawLine(panelPen, snX + 1, cellTop, snX + panelW - 1, cellTop);
            c.DrawLine(panelPen, snX + 1, cellBot, snX + panelW - 1, cellBot);

            // Stored after drawing so the mouse handlers hit-test the clamped position actually on
            // screen.
            _panelRect = new Rectangle(snX, snY, panelW, panelH);
        }

        /// <summary>
        /// Draws a name, a signed and coloured score at +100 px, and a detail text at +126 px on
        /// one row.
        /// </summary>
        private static void PanelRow(RenderContext rc, int x, int y, int totalW, int rowH, RenderFont font,
                                     string name, int score, string detail)
        {
            var sc = score > 0 ? Color.FromArgb(255, 80, 220, 100)
                   : score < 0 ? Color.FromArgb(255, 220, 80, 80)
                   : Color.FromArgb(255, 160, 160, 160);
            string str = score > 0 ? $"+{score}" : score.ToString();

            rc.DrawString(name, font, Color.FromArgb(200, 200, 200), x, y + 2);
            rc.DrawString(str, font, sc, x + 100, y + 2);
            rc.DrawString(detail, font, Color.FromArgb(170, 170, 170), x + 126, y + 2);
        }

        // ── Dibuja diamonds de prior GEX al extremo de cada barra del perfil GEX (izquierda) ──
        private void DrawStrikePriors(RenderContext c, decimal mult)
        {
            // Places up to five prior values per strike as diamonds at the x where a bar of that
            // value would end, stacked vertically within the strike's bar height; the scale is
            // always the largest |GexVol|.
            if (!ShowStrikePriors || ChartInfo == null) return;
            var strikes = _strikesData;
            if (strikes.Length == 0) return;
            if (mult == 0) return;

            double maxAbs = 0;
            foreach (var s in strikes) if (Math.Abs(s.GexVol) > maxAbs) maxAbs = Math.Abs(s.GexVol);
            if (maxAbs == 0) return;

            int chartW   = ChartInfo.Region.Width;
            int originX  = (int)(chartW * GexVolOriginPct / 100.0);
            int maxBarW  = Math.Max(10, (int)(chartW * GexVolWidthPct / 100.0));

            for (int idx = 0; idx < strikes.Length; idx++)
            {
                var s = strikes[idx];
                // Strikes without a history array from the API are skipped.
                if (s.History.Length == 0) continue;
                int cy = ChartInfo.GetYByPrice(s.Price * mult, false);
                if (cy <= 0) continue;

                int barH = 6;
                if (idx + 1 < strikes.Length)
                {
                    int nextY = ChartInfo.GetYByPrice(strikes[idx + 1].Price * mult, false);
                    if (nextY > 0) barH = Math.Max(1, Math.Abs(cy - nextY) - 1);
                }
                barH = Math.Max(1, (int)(barH * BarHeightPct / 100.0));
                int span = Math.Min(s.History.Length, _histColors.Length);
                // Spaces the diamonds evenly around the strike's y; a 10 px bar with five values
                // gives step 10/6 = 1 and a first diamond 2 px above centre.
                int step = Math.Max(1, barH / Math.Max(span + 1, 2));
                int yBase = cy - (span - 1) * step / 2;

                for (int i = 0; i < span; i++)
                {
                    double val = s.History[i];
                    if (val == 0) continue;
                    // Never closer than 2 px to the origin.
                    int cx = originX + Math.Max(2, (int)(Math.Abs(val) / maxAbs * maxBarW));
                    int cy2 = yBase + i * step;
                    int r = _histRadii[i];
                    DrawDiamond(c, cx, cy2, r, _histColors[i]);
                }
            }
        }

        // ── Max change GEX: rombos de los strikes que más cambiaron sobre el perfil GEX ──
        private void DrawMaxPriors(RenderContext c, decimal mult)
        {
            // Draws the API's max-change strikes as diamonds at the x of their prior value, scaled
            // like the GEX profile, with at most five.
            if (!ShowMaxPriors || ChartInfo == null || mult == 0) return;
            double maxAbs = 0;
            foreach (var s in _strikesData) if (Math.Abs(s.GexVol) > maxAbs) maxAbs = Math.Abs(s.GexVol);
            if (maxAbs == 0) return;

            int chartW  = ChartInfo.Region.Width;
            int originX = (int)(chartW * GexVolOriginPct / 100.0);
            int maxBarW = Math.Max(10, (int)(chartW * GexVolWidthPct / 100.0));
            var priors  = _maxPriors;
            // List order picks the colour and size, so the first entry gets the smallest, dimmest
            // diamond and the fifth the largest, white one.
            for (int i = 0; i < Math.Min(priors.Length, _histColors.Length); i++)
            {
                int cy = ChartInfo.GetYByPrice(priors[i].strike * mult, false);
                if (cy <= 0) continue;
                int cx = originX + Math.Max(2, (int)(Math.Abs(priors[i].priorValue) / maxAbs * maxBarW));
                DrawDiamond(c, cx, cy, _histRadii[i], _histColors[i]);
            }
        }

        /// <summary>
        /// Outline of a square turned 45° with radius r, drawn as four line segments.
        /// </summary>
        private static void DrawDiamond(RenderContext c, int cx, int cy, int r, Color col)
        {
            var pen = new RenderPen(col, 1.5f);
            c.DrawLine(pen, cx, cy - r, cx + r, cy);
            c.DrawLine(pen, cx + r, cy, cx, cy + r);
            c.DrawLine(pen, cx, cy + r, cx - r, cy);
            c.DrawLine(pen, cx - r, cy, cx, cy - r);
        }
        private static void DrawCircleOutline(RenderContext c, int cx, int cy, int r, Color col)
        {
            var pen = new RenderPen(col, 1.5f);
            c.DrawEllipse(pen, new System.Drawing.Rectangle(cx - r, cy - r, r * 2, r * 2));
        }

        // Dibuja diamond prior en las barras del convexity profile (lado derecho)
        private void DrawConvexPriors(RenderContext c, int chartW)
        {
            // Places up to five rolling GexOi values per strike as diamonds at the left ends where
            // convexity bars of those values would reach.
            if (!ShowConvexPriors || ChartInfo == null) return;
            // Also returns when the GEX profile itself is showing open interest.
            if (_sumGexVol == 0) return; // desactivado en modo vol
            var strikes = _strikesData;
            if (strikes.Length == 0) return;
            decimal mult = GetMult();
            if (mult == 0) return;

            double maxAbs = 0;
            foreach (var s in strikes) if (Math.Abs(s.GexOi) > maxAbs) maxAbs = Math.Abs(s.GexOi);
            if (maxAbs == 0) return;

            int anchorX = chartW - (int)(chartW * GexOIOriginPct / 100.0);
            int maxBarW = Math.Max(10, (int)(chartW * GexOIWidthPct / 100.0));
            if (anchorX <= 0) return;

            for (int idx = 0; idx < strikes.Length; idx++)
            {
                var s = strikes[idx];
                // HistoryOi is always five slots once filled by FetchAndPlot, and zero slots are
                // skipped below.
                if (s.HistoryOi.Length == 0) continue;
                int cy = ChartInfo.GetYByPrice(s.Price * mult, false);
                if (cy <= 0) continue;

                int barH = 6;
                if (idx + 1 < strikes.Length)
                {
                    int nextY = ChartInfo.GetYByPrice(strikes[idx + 1].Price * mult, false);
                    if (nextY > 0) barH = Math.Max(1, Math.Abs(cy - nextY) - 1);
                }
                barH = Math.Max(1, (int)(barH * BarHeightPct / 100.0));
                int span = Math.Min(s.HistoryOi.Length, _histColors.Length);
                int step = Math.Max(1, barH / Math.Max(span + 1, 2));
                int yBase = cy - (span - 1) * step / 2;

                for (int i = 0; i < span; i++)
                {
                    double val = s.HistoryOi[i];
                    if (val == 0) continue;
                    // The same scale as DrawConvexity, but without the clamp to the anchor.
                    int barW = Math.Max(2, (int)(Math.Abs(val) / maxAbs * maxBarW));
                    int cx = anchorX - barW;
                    int cy2 = yBase + i * step;
                    int r = _histRadii[i];
                    DrawDiamond(c, cx, cy2, r, _histColors[i]);
                }
            }
        }

        // ── 2° CW / 2° PW — círculos outline en bars pasadas ──
        private void DrawSecondDots(RenderContext c, decimal mult)
        {
            // Walks at most the last 2000 bars of the second-wall series and draws an outline
            // circle at each stored price, skipping bars off-screen horizontally.
            if (!ShowSecondLevels || ChartInfo == null) return;
            int r = Math.Max(2, SecondCircleSize);
            int chartW = ChartInfo.Region.Width;
            // Both second-wall series are filled by the same code paths, so the CW series' count
            // is used for both.
            int n = _secondCwDots.Count;
            for (int b = Math.Max(0, n - 2000); b < n; b++)
            {
                decimal c1 = _secondCwDots[b];
                decimal c2 = _secondPwDots[b];
                if (c1 == 0 && c2 == 0) continue;
                // Circles whose centre lies within one radius outside the chart still draw so that
                // their edges show.
                int x = ChartInfo.GetXByBar(b, true);
                if (x < -r || x > chartW + r) continue;
                if (c1 != 0)
                {
                    int y = ChartInfo.GetYByPrice(c1, false);
                    if (y > 0) DrawCircleOutline(c, x, y, r, SecondCwColor);
                }
                if (c2 != 0)
                {
                    int y = ChartInfo.GetYByPrice(c2, false);
                    if (y > 0) DrawCircleOutline(c, x, y, r, SecondPwColor);
                }
            }
        }
        // ════════════════════════════════════════════════════════════════════════
        // API ORDER FLOW — fetch + parse
        // ════════════════════════════════════════════════════════════════════════
        private async Task FetchOrderflow()
        {
            // Depends on a license already validated by the GEX path; it never runs a license
            // check itself.
            if (!_licOk || string.IsNullOrWhiteSpace(LicenseKey)) return;

            string ticker = Preset.ToString();
            string server = GetServerBase();
            string url    = $"{server}/atas/orderflow/{ticker}?key={Uri.EscapeDataString(LicenseKey.Trim())}";

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));

            HttpResponseMessage resp;
            // Network errors end the cycle quietly so that order-flow failures never disturb the
            // GEX display.
            try { resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false); }
            catch { /* silencioso — no romper GEX por falla OF */ return; }

            using (resp)
            {
                if (!resp.IsSuccessStatusCode) return;
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                JObject? root;
                try { root = JObject.Parse(body); } catch { return; }
                if (root == null) return;

                // Leer TODOS los campos de la API order flow
                _ofDexoflow   = root.Value<double>("dexoflow");
                // Every field is replaced on each successful response; a key missing from the JSON
                // sets its field to 0.
                _ofGexoflow   = root.Value<double>("gexoflow");
                _ofCvroflow   = root.Value<double>("cvroflow");
                _ofZgr        = root.Value<double>("zgr");
                _ofZcvr       = root.Value<double>("zcvr");
                _ofAggCallDex = root.Value<double>("agg_call_dex");
                _ofAggPutDex  = root.Value<double>("agg_put_dex");
                _ofZmlgamma   = root.Value<double>("z_mlgamma");
                _ofZmsgamma   = root.Value<double>("z_msgamma");
                _ofZeroMcall  = root.Value<double>("zero_mcall");
                _ofZeroMput   = root.Value<double>("zero_mput");

                // Alimentar sparklines (sliding window)
                _dexHist[_ofHistIdx] = _ofDexoflow;
                _gexHist[_ofHistIdx] = _ofGexoflow;
                _cvrHist[_ofHistIdx] = _ofCvroflow;
                // Writes the newest reading and advances the index modulo 20; after the write to
                // slot 19 the index wraps to 0 and the buffers count as full.
                _ofHistIdx = (_ofHistIdx + 1) % OF_HIST;
                if (_ofHistIdx == 0) _ofHistFull = true;

                // ── Detectar spike DEX — evento real del mercado, no proyección ──
                // Se registra cuando |DEX| supera el umbral en un fetch; el último queda grabado.
                if (Math.Abs(_ofDexoflow) >= WhaleThreshold)
                {
                    // Recorded whenever the threshold is reached, whether or not a whale signal
                    // follows.
                    _spikeVal  = _ofDexoflow;
                    _spikeBull = _ofDexoflow > 0;
                    _spikeTime = DateTime.Now;
                }

                // Evaluar señal de ballena en el último precio conocido
                EvaluateWhaleSignal();

                // Redraw failures are ignored so they cannot end the order-flow task.
                try { RedrawChart(); } catch { }
            }
        }

        /// <summary>
        /// Arms a signal only when |DEX| reaches the threshold, GEX has the same sign, and spot is
        /// within tolerance of a dealer level; all prices here are unmultiplied API values.
        /// </summary>
        private void EvaluateWhaleSignal()
        {
            // La ballena (DEX sweep) solo cuenta si GEX va en el mismo sentido
            // y el spot está dentro de la tolerancia de un nivel del dealer.

            double spot = _spotApi;
            // Needs a GEX snapshot first, because the spot comes from the GEX endpoint.
            if (spot <= 0) return;

            // A sub-threshold reading does not clear the signal at once; it clears it only when
            // the signal is more than 30 minutes old.
            double dex = _ofDexoflow;
            double gex = _ofGexoflow;

            // Umbral: DEX debe exceder el mínimo configurado para considerar ballena real
            if (Math.Abs(dex) < WhaleThreshold)
            {
                // Sin ballena significativa: expirar señal previa si tienen más de 30 min
                if ((DateTime.UtcNow - _wTime).TotalMinutes > 30) _wSignal = OFSignal.None;
                return;
            }

            bool isBuy       = dex > 0;  // flow alcista
            // A zero GEX never confirms either direction.
            bool gexConfirms = (isBuy && gex > 0) || (!isBuy && gex < 0);
            if (!gexConfirms) return;  // GEX debe AMPLIFICAR el movimiento

            double tol = ZoneTolerance; // tolerancia zona configurable

            // Niveles: Zero-Level del API si existe, si no CW/PW/ZG del GEX
            double cwLvl = _ofZeroMcall > 0 ? _ofZeroMcall : _cwApi;
            double pwLvl = _ofZeroMput  > 0 ? _ofZeroMput  : _pwApi;
            // Order-flow zero levels replace the GEX ZG when positive; otherwise both fall back to
            // the GEX value.
            double zgMsg = _ofZmsgamma > 0 ? _ofZmsgamma : _zgApi;
            double zgMlg = _ofZmlgamma > 0 ? _ofZmlgamma : _zgApi;

            // Precio en zona
            bool atCwZone = cwLvl > 0 && Math.Abs(spot - cwLvl) <= tol;
            bool atPwZone = pwLvl > 0 && Math.Abs(spot - pwLvl) <= tol;
            // ZG counts if spot is near either order-flow zero level or the GEX zero gamma.
            bool atZgZone = (zgMsg > 0 && Math.Abs(spot - zgMsg) <= tol)
                         || (zgMlg > 0 && Math.Abs(spot - zgMlg) <= tol)
                         || (_zgApi > 0 && Math.Abs(spot - _zgApi) <= tol);

            // Sin precio en zona, ignorar señal
            bool priceReactOn = atZgZone || atCwZone || atPwZone;
            // A confirmed whale away from every level leaves any previous signal unchanged.
            if (!priceReactOn) return;

            try
            {
                // ZG takes priority, then a buy at PW, then a sell at CW. A buy at CW or a sell at
                // PW alone returns without a signal.
                if (atZgZone && isBuy)
                {
                    _wSignal = OFSignal.BuyFromZG;
                    _wEntry  = spot;
                    // The stop sits one tolerance past the opposite wall; with PW 4950 and
                    // tolerance 5 it is 4945.
                    _wTP1    = cwLvl; _wTP2 = 0; _wStop = pwLvl - tol;
                }
                else if (atZgZone && !isBuy)
                {
                    _wSignal = OFSignal.SellFromZG;
                    _wEntry  = spot;
                    _wTP1    = pwLvl; _wTP2 = 0; _wStop = cwLvl + tol;
                }
                else if (atPwZone && isBuy)
                {
                    _wSignal = OFSignal.BuyFromPW;
                    _wEntry  = spot;
                    // A bounce off PW targets ZG first and then CW, with the stop two tolerances
                    // below PW.
                    _wTP1    = zgMsg; _wTP2 = cwLvl; _wStop = pwLvl - tol * 2;
                }
                else if (atCwZone && !isBuy)
                {
                    _wSignal = OFSignal.SellFromCW;
                    _wEntry  = spot;
                    _wTP1    = zgMlg; _wTP2 = pwLvl; _wStop = cwLvl + tol * 2;
                }
                else
                {
                    return; // zona sin combinación válida: no hay señal
                }

                // Reached only when a branch set a signal, so the signal's age always counts from
                // the last reading that armed it.
                _wTime = DateTime.UtcNow;
            }
            catch { }
        }

        /// <summary>
        /// Draws a triangle at the entry price 160 px from the right edge, pointing up for buys and
        /// down for sells, labelled with the level it came from.
        /// </summary>
        private void DrawSignalArrows(RenderContext c, decimal mult)
        {
            if (_wSignal == OFSignal.None || _wEntry <= 0 || ChartInfo == null) return;
            if (mult == 0) return;
            // Expirar señal de más de 2 horas (sólo visual)
            if ((DateTime.UtcNow - _wTime).TotalMinutes > 120) return;

            bool buy   = _wSignal == OFSignal.BuyFromZG || _wSignal == OFSignal.BuyFromPW;
            var  arrCol = buy ? Color.FromArgb(240, 30, 230, 90) : Color.FromArgb(240, 230, 50, 60);

            // Flecha en el precio de entrada
            int ey = ChartInfo.GetYByPrice((decimal)_wEntry * mult, false);
            // No arrow is drawn when the entry maps off the chart.
            if (ey <= 0) return;
            int chartW = ChartInfo.Region.Width;
            int ax     = chartW - 160; // a la izquierda del convex bar

            var pen = new RenderPen(arrCol, 2f);
            if (buy)
            {
                // ▲ apunta arriba
                c.DrawLine(pen, ax, ey, ax + 10, ey + 14);
                c.DrawLine(pen, ax, ey, ax - 10, ey + 14);
                c.DrawLine(pen, ax - 10, ey + 14, ax + 10, ey + 14);
            }
            else
            {
                // ▼ apunta abajo
                c.DrawLine(pen, ax, ey, ax + 10, ey - 14);
                c.DrawLine(pen, ax, ey, ax - 10, ey - 14);
                c.DrawLine(pen, ax - 10, ey - 14, ax + 10, ey - 14);
            }
            _fBold ??= new RenderFont("Segoe UI", 8f, FontStyle.Bold);
            // ZG signals are labelled ZG; otherwise buys came from PW and sells from CW.
            string lbl = _wSignal == OFSignal.BuyFromZG || _wSignal == OFSignal.SellFromZG ? "ZG" :
                         buy ? "PW" : "CW";
            c.DrawString(buy ? "▲ " + lbl : "▼ " + lbl, _fBold, arrCol, ax + 10 + 4, ey - 6);
        }

        /// <summary>
        /// Dashed full-width lines for the first target, second target and stop of a signal younger
        /// than 120 minutes, each labelled 110 px from the right edge.
        /// </summary>
        private void DrawSignalTPLines(RenderContext c, int chartW, decimal mult)
        {
            if (_wSignal == OFSignal.None || ChartInfo == null || mult == 0) return;
            if ((DateTime.UtcNow - _wTime).TotalMinutes > 120) return;

            var _fSmall2 = _fSmall ??= new RenderFont("Segoe UI", 7.5f);
            int labelX = chartW - 110;

            void DrawTPLine(double price, string label, Color col)
            {
                if (price <= 0) return;
                int y = ChartInfo.GetYByPrice((decimal)price * mult, false);
                if (y <= 0) return;
                // Each dash is 8 px followed by a 5 px gap, a 13 px period; zero prices are
                // skipped, so ZG signals draw no second target.
                var pen = new RenderPen(col, 1f);
                // línea discontinua: dibuja segmentos de 8px con gap de 5px
                for (int x = 0; x < chartW; x += 13)
                    c.DrawLine(pen, x, y, Math.Min(x + 8, chartW), y);
                c.DrawString(label, _fSmall2, col, labelX, y - 10);
            }

            // The labels show unmultiplied API prices, while the lines sit at the converted chart
            // price.
            DrawTPLine(_wTP1, $"TP1 {_wTP1:F0}", Color.FromArgb(200, 50, 220, 80));
            DrawTPLine(_wTP2, $"TP2 {_wTP2:F0}", Color.FromArgb(175, 30, 190, 60));
            DrawTPLine(_wStop,$"SL  {_wStop:F0}", Color.FromArgb(200, 220, 60, 60));
        }


        // ── Mouse: drag del panel ──
        public override bool ProcessMouseDown(RenderControlMouseEventArgs e)
        {
            // Takes over a click only when it lands inside the last drawn panel; all other clicks
            // go to the base handler.
            if (!ShowDecisionPanel || _panelRect.IsEmpty) return base.ProcessMouseDown(e);
            if (!_panelRect.Contains(e.Location)) return base.ProcessMouseDown(e);
            _panDrag      = true;
            // Offsets are measured against the stored position, not the clamped drawn position.
            _panDragOfsX  = e.X - _panPx;
            _panDragOfsY  = e.Y - _panPy;
            return true;
        }

        /// <summary>
        /// Moves the panel with the cursor while dragging and keeps at least 60 px of room from the
        /// chart's right and bottom edges.
        /// </summary>
        public override bool ProcessMouseMove(RenderControlMouseEventArgs e)
        {
            if (!_panDrag) return base.ProcessMouseMove(e);
            _panPx = e.X - _panDragOfsX;
            _panPy = e.Y - _panDragOfsY;
            // Clampear para no salirse del chart
            if (ChartInfo != null)
            {
                _panPx = Math.Max(0, Math.Min(_panPx, ChartInfo.Region.Width - 60));
                _panPy = Math.Max(0, Math.Min(_panPy, ChartInfo.Region.Height - 60));
            }
            RedrawChart();
            return true;
        }

        /// <summary>
        /// Ends the drag and redraws so the title bar returns to its normal colour.
        /// </summary>
        public override bool ProcessMouseUp(RenderControlMouseEventArgs e)
        {
            if (!_panDrag) return base.ProcessMouseUp(e);
            _panDrag = false;
            RedrawChart();
            return true;
        }

        /// <summary>
        /// Hand cursor over the panel, a four-way cursor while dragging, and the base cursor
        /// elsewhere.
        /// </summary>
        public override StdCursor GetCursor(RenderControlMouseEventArgs e)
        {
            if (ShowDecisionPanel && !_panelRect.IsEmpty && _panelRect.Contains(e.Location))
                return _panDrag ? StdCursor.SizeAll : StdCursor.Hand;
            return base.GetCursor(e);
        }

    }
}
