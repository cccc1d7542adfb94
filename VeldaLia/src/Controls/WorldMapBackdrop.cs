/*
 * Draws a full-window world map whose camera shows either the whole world or one country, chosen
 * by SyncPhase from the connection flags and country codes. While a flight lasts, it moves between
 * them on CompositionTarget.Rendering. The camera is a world point, a scale in pixels per world
 * unit and a screen anchor, which CamMatrix turns into the transform every layer shares; the Wraps
 * copies repeat the map every 2π horizontally. Settled frames draw a bitmap of land and borders
 * made on a background thread, with the country drawn as vectors on top. Simplified geometry sits
 * in locked static caches shared by all instances and threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VeldaLia.Helpers;

namespace VeldaLia.Controls
{
    // Full-window map of the country the tunnel has reached. A change of destination flies the camera from the current
    // country to the new one along a curved path, traces the destination's outline, and then settles on it.
    public sealed class WorldMapBackdrop : FrameworkElement
    {
        /// <summary>
        /// Durations in milliseconds: FlightMs is a flight with no route, TravelMs one that follows
        /// a curved route between countries, DrawTailMs the closing stretch of a flight in which
        /// the outline is traced, VeilFadeMs each fade of the veil, SettleMs the connected-tint
        /// blend, and GcRelaxMs how long after a flight the collector stays in low-latency mode.
        /// </summary>
        const double Rad = Math.PI / 180, FlightMs = 1400, TravelMs = 1600, DrawTailMs = 800, VeilFadeMs = 200, SettleMs = 250, GcRelaxMs = 300;
        // Upper bound on the camera scale when fitting a country.
        const double MaxFitScale = 250_000;
        /// <summary>
        /// How long a country is held after the connection drops before SyncPhase falls back to the
        /// origin or home country.
        /// </summary>
        const double HomeGraceMs = 350;
        // Level-of-detail tuning: the allowed error in device pixels while settled and while flying, and the tolerance of the first simplified tier.
        const double LodPixelError = 0.6, FlightPixelError = 5, LodBaseTolerance = 0.0001;
        /// <summary>
        /// Highest simplification tier; TierFor never returns more, so ToleranceFor tops out at
        /// LodBaseTolerance times 2^7.
        /// </summary>
        const int MaxLodTier = 8;
        // Rings smaller than this many pixels on screen are culled from the land mesh.
        const double RingMinPixels = 1.2, FlightRingMinPixels = 4;
        /// <summary>
        /// MinFocusFraction is the smallest share of each axis FocusRect leaves for the country;
        /// MaxFocusSpan caps how many world units the viewport width spans around a fitted country,
        /// unless the country itself needs more.
        /// </summary>
        const double MinFocusFraction = 0.34, MaxFocusSpan = 1.4, EdgeSlack = 0.5;
        /// <summary>
        /// Country code used when neither the connected country nor the origin is known to
        /// WorldGeo.
        /// </summary>
        const string DefaultHomeCode = "US";
        /// <summary>
        /// Colours used when the matching brush property is null or is not a SolidColorBrush, since
        /// only solid colours are read.
        /// </summary>
        static readonly Color DefaultLine = Color.FromRgb(0x1C, 0x1D, 0x24), DefaultLand = Color.FromRgb(0x2C, 0x2F, 0x3B), DefaultVeil = Color.FromRgb(0x1C, 0x1D, 0x24);
        static readonly Color DefaultConnected = Color.FromRgb(0x20, 0xC9, 0x97), DefaultConnecting = Color.FromRgb(0xF5, 0x9E, 0x0B), DefaultDanger = Color.FromRgb(0xEF, 0x44, 0x44);
        static readonly Color DefaultHighlight = Color.FromRgb(0x20, 0xC9, 0x97);

        // Each ring set is simplified once per LOD tier and then only culled per frame.
        static readonly object LodLock = new object();
        /// <summary>
        /// Whole-world land rings per tier, written once by BuildLod and then only read.
        /// </summary>
        static readonly Dictionary<int, LandLod> LodCache = new Dictionary<int, LandLod>();
        /// <summary>
        /// One lock object per tier, so builds of different tiers can run in parallel while two
        /// callers of the same tier build it only once.
        /// </summary>
        static readonly Dictionary<int, object> LodGates = new Dictionary<int, object>();
        /// <summary>
        /// Keyed on the upper-cased code, so lookups ignore case even though the tuple key compares
        /// strings exactly.
        /// </summary>
        static readonly Dictionary<(string Code, int Tier), Geometry> ThinCountryCache = new Dictionary<(string, int), Geometry>();
        /// <summary>
        /// Horizontal offsets of the three copies of the map; world x has period 2π, so a view near
        /// the seam still finds land on both sides.
        /// </summary>
        static readonly double[] Wraps = { -2.0 * Math.PI, 0.0, 2.0 * Math.PI };
        /// <summary>
        /// Full-detail country fills, keyed case-insensitively through the dictionary's comparer.
        /// </summary>
        static readonly Dictionary<string, Geometry> CountryGeoCache = new Dictionary<string, Geometry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Idle shows the whole world, FlyIn animates toward a country, Landed holds on it;
        /// _landedCode already names the destination during FlyIn.
        /// </summary>
        enum Phase { Idle, FlyIn, Landed }

        /// <summary>
        /// A change of either code or either connection flag reruns SyncPhase, which may start a
        /// flight; the brushes and FitFraction only redraw.
        /// </summary>
        public static readonly DependencyProperty CountryCodeProperty = DependencyProperty.Register(nameof(CountryCode), typeof(string), typeof(WorldMapBackdrop), new PropertyMetadata(string.Empty, OnStatePropertyChanged));
        public static readonly DependencyProperty OriginCountryCodeProperty = DependencyProperty.Register(nameof(OriginCountryCode), typeof(string), typeof(WorldMapBackdrop), new PropertyMetadata(string.Empty, OnStatePropertyChanged));
        public static readonly DependencyProperty DangerBrushProperty = DependencyProperty.Register(nameof(DangerBrush), typeof(Brush), typeof(WorldMapBackdrop), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty IsConnectedProperty = DependencyProperty.Register(nameof(IsConnected), typeof(bool), typeof(WorldMapBackdrop), new PropertyMetadata(false, OnStatePropertyChanged));
        public static readonly DependencyProperty IsConnectingProperty = DependencyProperty.Register(nameof(IsConnecting), typeof(bool), typeof(WorldMapBackdrop), new PropertyMetadata(false, OnStatePropertyChanged));
        public static readonly DependencyProperty LineBrushProperty = DependencyProperty.Register(nameof(LineBrush), typeof(Brush), typeof(WorldMapBackdrop), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty LandBrushProperty = DependencyProperty.Register(nameof(LandBrush), typeof(Brush), typeof(WorldMapBackdrop), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty VeilBrushProperty = DependencyProperty.Register(nameof(VeilBrush), typeof(Brush), typeof(WorldMapBackdrop), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ConnectedBrushProperty = DependencyProperty.Register(nameof(ConnectedBrush), typeof(Brush), typeof(WorldMapBackdrop), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ConnectingBrushProperty = DependencyProperty.Register(nameof(ConnectingBrush), typeof(Brush), typeof(WorldMapBackdrop), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty HighlightBrushProperty = DependencyProperty.Register(nameof(HighlightBrush), typeof(Brush), typeof(WorldMapBackdrop), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Share of the focus rectangle a small country is fitted into; FitCam shows larger
        /// countries at their full natural fit instead.
        /// </summary>
        public static readonly DependencyProperty FitFractionProperty = DependencyProperty.Register(nameof(FitFraction), typeof(double), typeof(WorldMapBackdrop), new FrameworkPropertyMetadata(0.62, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Element whose centre becomes the camera anchor, the screen point at which the camera's
        /// world position is drawn.
        /// </summary>
        public static readonly DependencyProperty CenterElementProperty = DependencyProperty.Register(nameof(CenterElement), typeof(UIElement), typeof(WorldMapBackdrop), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Changing the insets refits the camera at once rather than waiting for the next layout
        /// pass.
        /// </summary>
        public static readonly DependencyProperty FocusInsetsProperty = DependencyProperty.Register(nameof(FocusInsets), typeof(Thickness), typeof(WorldMapBackdrop), new FrameworkPropertyMetadata(default(Thickness), FrameworkPropertyMetadataOptions.AffectsRender, OnFocusInsetsChanged));

        public string CountryCode { get => (string)GetValue(CountryCodeProperty); set => SetValue(CountryCodeProperty, value); }
        public string OriginCountryCode { get => (string)GetValue(OriginCountryCodeProperty); set => SetValue(OriginCountryCodeProperty, value); }
        public Brush DangerBrush { get => (Brush)GetValue(DangerBrushProperty); set => SetValue(DangerBrushProperty, value); }
        public bool IsConnected { get => (bool)GetValue(IsConnectedProperty); set => SetValue(IsConnectedProperty, value); }
        public bool IsConnecting { get => (bool)GetValue(IsConnectingProperty); set => SetValue(IsConnectingProperty, value); }
        public Brush LineBrush { get => (Brush)GetValue(LineBrushProperty); set => SetValue(LineBrushProperty, value); }
        public Brush LandBrush { get => (Brush)GetValue(LandBrushProperty); set => SetValue(LandBrushProperty, value); }
        public Brush VeilBrush { get => (Brush)GetValue(VeilBrushProperty); set => SetValue(VeilBrushProperty, value); }
        public Brush ConnectedBrush { get => (Brush)GetValue(ConnectedBrushProperty); set => SetValue(ConnectedBrushProperty, value); }
        public Brush ConnectingBrush { get => (Brush)GetValue(ConnectingBrushProperty); set => SetValue(ConnectingBrushProperty, value); }
        public Brush HighlightBrush { get => (Brush)GetValue(HighlightBrushProperty); set => SetValue(HighlightBrushProperty, value); }
        public double FitFraction { get => (double)GetValue(FitFractionProperty); set => SetValue(FitFractionProperty, value); }
        public UIElement CenterElement { get => (UIElement)GetValue(CenterElementProperty); set => SetValue(CenterElementProperty, value); }
        // Margins cut out of the window before the camera fits the country, for the panels that sit over its rim.
        public Thickness FocusInsets { get => (Thickness)GetValue(FocusInsetsProperty); set => SetValue(FocusInsetsProperty, value); }

        /// <summary>
        /// Monotonic time source for the flight, veil and tint timings, read in milliseconds.
        /// </summary>
        readonly Stopwatch _clock = Stopwatch.StartNew();
        Phase _phase;
        double _phaseStartMs;
        /// <summary>
        /// The live camera: the world point (x, y) drawn at the anchor and the scale s in pixels
        /// per world unit; a flight rewrites it every frame.
        /// </summary>
        double _camX, _camY, _camS = 1;
        /// <summary>
        /// Camera at the start of the flight and its fitted end; Land copies the end into the live
        /// camera.
        /// </summary>
        double _fromX, _fromY, _fromS;
        double _toX, _toY, _toS;
        double _flightMs = FlightMs;
        /// <summary>
        /// Control points of the quadratic Bézier the camera centre follows when _hasRoute is set.
        /// </summary>
        Point _routeFrom, _routeCtrl, _routeTo;
        bool _hasRoute;
        /// <summary>
        /// _zoomK is the eased flight progress and dims the borders; _progress is the share of the
        /// outline traced, rising only over the last DrawTailMs.
        /// </summary>
        double _zoomK, _progress;
        string _landedCode;
        /// <summary>
        /// True when the shown country is a fallback (origin or home), which CaptureScene draws in
        /// the danger colour.
        /// </summary>
        bool _landedDanger;
        /// <summary>
        /// Whether OnRendering is subscribed; HoldFrameClock and ReleaseFrameClock keep it to one
        /// subscription.
        /// </summary>
        bool _hooked;
        bool _homeGraceExpired;
        /// <summary>
        /// Set while the layout keeps changing; OnRender then stretches the old bitmap instead of
        /// requesting a new one.
        /// </summary>
        bool _transient;
        BitmapSource _baseImage;
        /// <summary>
        /// _baseKey describes the scene _baseImage was drawn for; _basePending is the last scene
        /// requested, so results for older scenes are dropped.
        /// </summary>
        BaseKey _baseKey, _basePending;
        bool _connectedTint;
        /// <summary>
        /// _veilK is the veil strength from 0 to 1; _veilFrom is its value when a flight began, so
        /// the fade-out starts from there.
        /// </summary>
        double _veilK, _veilFrom;
        /// <summary>
        /// Anchor and size at the last layout pass that caused a redraw, compared within half a
        /// pixel.
        /// </summary>
        Point _lastAnchor;
        double _lastWidth;
        double _lastHeight;
        /// <summary>
        /// Size last seen by OnRender; a change of more than half a pixel starts a transient.
        /// </summary>
        double _renderedWidth;
        double _renderedHeight;
        /// <summary>
        /// Set once a background bitmap render throws; from then on settled frames draw full-detail
        /// vectors and skip the stretched old image.
        /// </summary>
        bool _staticFailed;

        /// <summary>
        /// _settle debounces layout changes, _homeGrace delays the fallback home, _gcRelax restores
        /// the collector's latency mode.
        /// </summary>
        readonly DispatcherTimer _settle = new DispatcherTimer();
        readonly DispatcherTimer _homeGrace = new DispatcherTimer();
        readonly DispatcherTimer _gcRelax = new DispatcherTimer();
        /// <summary>
        /// Start time of the connected-tint blend, or -1 when none is running.
        /// </summary>
        double _settleStartMs = -1;

        public WorldMapBackdrop()
        {
            // The map is a backdrop, so it takes no mouse input and hit tests pass to elements
            // beneath it.
            IsHitTestVisible = false;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnVisibilityChanged;
            // Each BeginTransient restarts this 140 ms timer, so EndTransient fires only after the
            // layout has held still that long.
            _settle.Interval = TimeSpan.FromMilliseconds(140);
            _settle.Tick += (_, _) => EndTransient();
            _homeGrace.Interval = TimeSpan.FromMilliseconds(HomeGraceMs);
            // When the grace runs out, SyncPhase runs again with the grace marked expired and so
            // takes the fallback path.
            _homeGrace.Tick += (_, _) => { _homeGrace.Stop(); _homeGraceExpired = true; SyncPhase(); };
            // The collector runs in low-latency mode while animating; it goes back to interactive a short while after the frame clock is released.
            _gcRelax.Interval = TimeSpan.FromMilliseconds(GcRelaxMs);
            _gcRelax.Tick += (_, _) => { _gcRelax.Stop(); GCSettings.LatencyMode = GCLatencyMode.Interactive; };
        }

        static void OnStatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => (d as WorldMapBackdrop)?.SyncPhase();

        static void OnFocusInsetsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not WorldMapBackdrop backdrop) return;
            backdrop.RecomputeStaticCam();
            backdrop.InvalidateVisual();
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single handler even if Loaded fires twice without an
            // Unloaded between.
            LayoutUpdated -= OnLayoutUpdated;
            LayoutUpdated += OnLayoutUpdated;
            SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
            SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
            Prewarm();
            // A window may open while the tunnel is already up, so the view is built here rather than waiting for a state change.
            EnsureInitialised();
            // OnUnloaded released the frame clock, so a flight still under way when the control
            // returns needs it again.
            if (_phase == Phase.FlyIn) HoldFrameClock();
        }

        // Also the repair path: a window that loads before it is sized is initialised again from OnRender.
        void EnsureInitialised()
        {
            // Stays false until the control has a real size; OnRender retries while it is false.
            _initialised = ActualWidth > 1 && ActualHeight > 1;
            RecomputeStaticCam();
            SyncPhase();
        }

        private bool _initialised;

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // ReleaseFrameClock starts _gcRelax, which is left running so the collector still
            // returns to interactive mode after unloading.
            ReleaseFrameClock();
            _settle.Stop();
            _homeGrace.Stop();
            LayoutUpdated -= OnLayoutUpdated;
            SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
        }

        // Hiding the control mid-flight drops straight to the settled frame.
        void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Showing again rechecks the state against the properties and refits the camera for
            // the current layout.
            if (IsVisible) { SyncPhase(); RecomputeStaticCam(); InvalidateVisual(); }
            else FinishVisualMotion();
        }

        void OnSystemParametersChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the switch of client-area animation to off matters; turning it on changes
            // nothing until the next state change.
            if (e.PropertyName != nameof(SystemParameters.ClientAreaAnimation) || SystemParameters.ClientAreaAnimation) return;
            FinishVisualMotion();
            SyncPhase();
        }

        void FinishVisualMotion()
        {
            // Land jumps the camera, trace and veil to the flight's end and leaves the phase
            // Landed.
            if (_phase == Phase.FlyIn) Land();
            _settleStartMs = -1;
            _settle.Stop();
            _homeGrace.Stop();
            _transient = false;
            ReleaseFrameClock();
            RecomputeStaticCam();
            InvalidateVisual();
        }

        // A flight or a settle is the only motion. Outside one there is no frame clock subscription, so an idle or settled map
        // schedules nothing.
        void HoldFrameClock()
        {
            // Never subscribes while hidden or with animations off; OnRendering would finish the
            // motion at once in those cases anyway.
            if (_hooked || !IsVisible || !SystemParameters.ClientAreaAnimation) return;
            // Stopping a pending relax keeps it from restoring interactive mode in the middle of
            // this flight.
            _gcRelax.Stop();
            CompositionTarget.Rendering += OnRendering;
            GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
            _hooked = true;
        }

        void ReleaseFrameClock()
        {
            if (!_hooked) return;
            CompositionTarget.Rendering -= OnRendering;
            _gcRelax.Stop();
            // Restarting delays the return to interactive mode by GcRelaxMs from the latest
            // release.
            _gcRelax.Start();
            _hooked = false;
        }

        // The frame is invalidated only when the anchor or the size actually changed, never on every layout pass.
        void OnLayoutUpdated(object sender, EventArgs e)
        {
            if (!IsVisible) return;
            var anchor = ResolveAnchor();
            // LayoutUpdated fires for any layout pass in the tree, so changes under half a pixel
            // in anchor or size are ignored.
            if (Math.Abs(anchor.X - _lastAnchor.X) < 0.5 && Math.Abs(anchor.Y - _lastAnchor.Y) < 0.5
                && Math.Abs(ActualWidth - _lastWidth) < 0.5 && Math.Abs(ActualHeight - _lastHeight) < 0.5)
                return;
            _lastAnchor = anchor;
            _lastWidth = ActualWidth;
            _lastHeight = ActualHeight;
            // With a cached image, a moving layout shows the stretched old image until the layout holds still.
            if ((_phase == Phase.Idle || _phase == Phase.Landed) && _baseImage != null)
                BeginTransient();
            else
            {
                // During a flight RecomputeStaticCam leaves the camera alone, so only a redraw
                // follows; with no bitmap yet, the camera is refitted at once.
                RecomputeStaticCam();
                InvalidateVisual();
            }
        }

        // Defers rebuilding the cached image until the layout has stopped changing for the settle interval.
        void BeginTransient()
        {
            _transient = true;
            _settle.Stop();
            _settle.Start();
        }

        void EndTransient()
        {
            _settle.Stop();
            // A timer tick after FinishVisualMotion already cleared the flag does nothing more.
            if (!_transient) return;
            _transient = false;
            RecomputeStaticCam();
            InvalidateVisual();
        }

        Point ResolveAnchor()
        {
            // TransformToVisual can throw InvalidOperationException; in that case, or with no
            // visible CenterElement, the focus rectangle's centre is the anchor.
            if (CenterElement is { IsVisible: true } center && IsVisible)
            {
                try
                {
                    var size = center.RenderSize;
                    return center.TransformToVisual(this).Transform(new Point(size.Width / 2.0, size.Height / 2.0));
                }
                catch (InvalidOperationException) { /* element not yet measured */ }
            }
            var focus = FocusRect();
            return new Point(focus.X + focus.Width / 2.0, focus.Y + focus.Height / 2.0);
        }

        // The rectangle the camera treats as the viewport: the window minus whatever panels the host says overlap its rim.
        Rect FocusRect()
        {
            double w = ActualWidth, h = ActualHeight;
            // An unsized control gets a rectangle of at least 1 × 1 at the origin, so later
            // divisions by its size stay finite.
            if (w <= 1 || h <= 1) return new Rect(0, 0, Math.Max(w, 1), Math.Max(h, 1));
            var i = FocusInsets;
            double l = Math.Max(0, i.Left), r = Math.Max(0, i.Right), t = Math.Max(0, i.Top), b = Math.Max(0, i.Bottom);
            // A panel must never starve the country of its viewport: keep at least the minimum fraction of each axis.
            double minW = w * MinFocusFraction, minH = h * MinFocusFraction;
            // Only the left and top insets give way: with w = 1000, left 500 and right 300, the
            // 200 left over is under 340, so left becomes 360 and the width 340. Right and bottom
            // insets are kept as given.
            if (w - l - r < minW) l = Math.Max(0, w - r - minW);
            if (h - t - b < minH) t = Math.Max(0, h - b - minH);
            return new Rect(l, t, Math.Max(1, w - l - r), Math.Max(1, h - t - b));
        }

        /// <summary>
        /// The larger of the two axis scales, so the world band covers the window on both axes and
        /// is cropped on one.
        /// </summary>
        double CoverScale() => Math.Max(ActualWidth / (WorldGeo.WorldRight - WorldGeo.WorldLeft),
                                        ActualHeight / (WorldGeo.WorldBottom - WorldGeo.WorldTop));

        // Vertically the camera may travel only as far as keeps the window inside the world band. Horizontally the world wraps,
        // so nothing is clamped there.
        void ClampCam(ref double x, ref double y, double s)
        {
            var anchor = ResolveAnchor();
            // semi is half the window height in world units. The bounds let the view pass the top
            // or bottom of the band by up to semi; with ActualHeight 800 and s 100, that is 4
            // world units.
            double semi = ActualHeight * 0.5 / s;
            double minY = WorldGeo.WorldTop - semi + anchor.Y / s;
            double maxY = WorldGeo.WorldBottom + semi - (ActualHeight - anchor.Y) / s;
            // When the band is too short for both bounds to hold, the camera is centred on the
            // band instead.
            y = maxY < minY ? (WorldGeo.WorldTop + WorldGeo.WorldBottom) / 2 : Math.Min(maxY, Math.Max(minY, y));
        }

        (double X, double Y, double S) WorldCam()
        {
            double s = CoverScale();
            // x = 0 centres the world horizontally; only y is clamped.
            double x = 0, y = (WorldGeo.WorldTop + WorldGeo.WorldBottom) / 2;
            // An unsized control gives s = 0, so clamping is skipped and the returned scale is
            // floored at 1e-6.
            if (s > 0) ClampCam(ref x, ref y, s);
            return (x, y, Math.Max(s, 1e-6));
        }

        (double X, double Y, double S) FitCam(WorldGeo.Country country)
        {
            var box = country.Box;
            // An empty box or an unsized control keeps the current camera, so a flight to it goes
            // nowhere.
            if (box.IsEmpty || ActualWidth <= 1 || ActualHeight <= 1)
                return (_camX, _camY, _camS);

            var viewport = FocusRect();
            double sx = viewport.Width * FitFraction / box.Width, sy = viewport.Height * FitFraction / box.Height;
            double s = Math.Min(Math.Min(sx, sy), MaxFitScale);
            // Small countries are not shown smaller than their natural fit or the viewport width over MaxFocusSpan, whichever is less.
            double natural = Math.Min(viewport.Width / box.Width, viewport.Height / box.Height);
            // Large countries end at their natural fit and small ones at the FitFraction fit. With
            // a 1000 × 600 viewport, FitFraction 0.62 and a 2 × 1 box, the fit is 310 but natural
            // is 500 and 1000 / 1.4 is 714, so s is 500 and the box spans the full width. A 0.1 ×
            // 0.1 box gives a fit of 3720, above 714, so s is 3720.
            s = Math.Max(s, Math.Min(viewport.Width / MaxFocusSpan, natural));

            // The country's box centre is placed relative to the anchor, offset by how far the anchor sits from the viewport centre.
            var anchor = ResolveAnchor();
            // Tracing CamMatrix, the box centre lands on screen at anchor + (viewport centre −
            // anchor), which is the viewport centre wherever the anchor is, until ClampCam moves
            // it.
            double x = box.X + box.Width / 2 - ((viewport.X + viewport.Width / 2) - anchor.X) / s;
            double y = box.Y + box.Height / 2 - ((viewport.Y + viewport.Height / 2) - anchor.Y) / s;
            ClampCam(ref x, ref y, s);
            return (x, y, s);
        }

        // Snaps the static camera straight at the current phase, used wherever there is no flight to run.
        void RecomputeStaticCam()
        {
            if (ActualWidth <= 1 || ActualHeight <= 1) return;
            // FlyIn is left alone because OnRendering drives the camera, and a Landed code
            // WorldGeo cannot find keeps the old camera.
            switch (_phase)
            {
                case Phase.Idle:
                {
                    (_camX, _camY, _camS) = WorldCam();
                    break;
                }
                case Phase.Landed when WorldGeo.Instance.Find(_landedCode) is { } c:
                {
                    (_camX, _camY, _camS) = FitCam(c);
                    break;
                }
            }
        }

        /// <summary>
        /// Chooses the country to show and moves to it: the connected country while connected or
        /// connecting, else the origin, else the default home code, the latter two marked as
        /// fallbacks. The same target only updates tint and danger; a switch to a fallback waits
        /// out the home grace; any other change starts a flight from wherever the camera is now,
        /// even mid-flight.
        /// </summary>
        void SyncPhase()
        {
            // Captured before any change, because a map that was Idle lands at once below instead
            // of flying.
            bool idle = _phase == Phase.Idle;
            bool fallback = false;
            string target = (IsConnected || IsConnecting) && WorldGeo.Instance.Find(CountryCode) != null ? CountryCode : null;
            if (target == null)
            {
                target = WorldGeo.Instance.Find(OriginCountryCode) != null ? OriginCountryCode
                       : WorldGeo.Instance.Find(DefaultHomeCode) != null ? DefaultHomeCode : null;
                fallback = target != null;
            }

            // No code WorldGeo can find: back to the world view with every animation value and
            // timer cleared.
            if (target == null)
            {
                _phase = Phase.Idle;
                _landedCode = null;
                _landedDanger = false;
                _connectedTint = false;
                _hasRoute = false;
                _zoomK = 0;
                _progress = 0;
                _veilK = 0;
                _settleStartMs = -1;
                _homeGrace.Stop();
                _homeGraceExpired = false;
                ReleaseFrameClock();
                RecomputeStaticCam();
                InvalidateVisual();
                return;
            }

            if (_phase is Phase.Landed or Phase.FlyIn && string.Equals(_landedCode, target, StringComparison.OrdinalIgnoreCase))
            {
                _homeGrace.Stop();
                _homeGraceExpired = false;
                _landedDanger = fallback;
                // The tint needs a confirmed connection to a real destination; a fallback or a
                // connecting state never gets it.
                bool tint = IsConnected && !IsConnecting && !fallback;
                // During FlyIn the tint is left for Land to set.
                if (_phase == Phase.Landed && tint != _connectedTint)
                {
                    _connectedTint = tint;
                    // Becoming connected animates the tint over the settle period.
                    _settleStartMs = tint && IsVisible && SystemParameters.ClientAreaAnimation ? _clock.Elapsed.TotalMilliseconds : -1;
                    if (_settleStartMs >= 0) HoldFrameClock(); else ReleaseFrameClock();
                }
                InvalidateVisual();
                return;
            }

            // The grace applies only when leaving a real destination for a fallback during FlyIn
            // or Landed; an already shown fallback, a first landing or an expired grace goes
            // straight on. Hidden or without animation there is nothing to wait for, so the grace
            // counts as expired at once.
            if (fallback && !_landedDanger && _landedCode != null && !_homeGraceExpired
                && _phase is Phase.Landed or Phase.FlyIn)
            {
                // A short disconnect/reconnect blip holds the current country for a grace period before falling back home.
                if (IsVisible && SystemParameters.ClientAreaAnimation && !_homeGrace.IsEnabled)
                    _homeGrace.Start();
                else if (!IsVisible || !SystemParameters.ClientAreaAnimation)
                    _homeGraceExpired = true;
                // Until the grace timer fires, the old country stays on screen, and its tick
                // reruns this method.
                if (!_homeGraceExpired)
                {
                    InvalidateVisual();
                    return;
                }
            }

            _homeGrace.Stop();
            _homeGraceExpired = false;

            if (target != null)
            {
                // The previous destination, looked up before _landedCode is overwritten, decides
                // whether the flight follows a route.
                var previous = WorldGeo.Instance.Find(_landedCode);
                _landedCode = target;
                _landedDanger = fallback;
                var dest = WorldGeo.Instance.Find(target);

                // From Idle the flight starts at the world view; otherwise at the live camera, so
                // an interrupted flight continues from where it is.
                if (_phase == Phase.Idle) (_camX, _camY, _camS) = WorldCam();
                _fromX = _camX; _fromY = _camY; _fromS = _camS;
                (_toX, _toY, _toS) = FitCam(dest);

                // Build the destination's geometry up front so the flight does not stall on it.
                int tier = TierFor(_toS, true);
                // The tier is chosen for the landed scale with the moving error, matching what
                // DrawFlight and the moving land mesh ask for near the end of the flight.
                CountryGeometry(target, dest);
                ThinCountryGeometry(target, dest, tier);
                Lod(WorldGeo.Instance, tier);

                // No route from the world view, from an unknown previous country or from one with
                // an empty box; those fly straight over FlightMs.
                _hasRoute = previous != null && !idle && !previous.Box.IsEmpty;
                if (_hasRoute)
                {
                    _routeFrom = new Point(_fromX, _fromY);
                    _routeTo = new Point(_toX, _toY);
                    double dist = Distance(_routeFrom, _routeTo);
                    // The control point is the midpoint lifted by 0.22 of the distance toward
                    // smaller y: from (0, 0) to (1, 0) it is (0.5, −0.22), and the curve's
                    // midpoint sits at y = −0.11.
                    _routeCtrl = new Point((_routeFrom.X + _routeTo.X) / 2, (_routeFrom.Y + _routeTo.Y) / 2 - dist * RouteBow);
                }
                _flightMs = _hasRoute ? TravelMs : FlightMs;
                _phase = Phase.FlyIn;
                _phaseStartMs = _clock.Elapsed.TotalMilliseconds;
                // The veil fades out from its current strength rather than from full.
                _veilFrom = _veilK;
                _settleStartMs = -1;
                HoldFrameClock();
                CacheMode = null;

                // A map that was Idle, or one that is unsized, hidden or without animations, lands
                // at once, so the first country appears without a flight.
                if (idle || ActualWidth <= 1 || !IsVisible || !SystemParameters.ClientAreaAnimation)
                    Land();
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Bow of the route as a fraction of the straight distance between its endpoints.
        /// </summary>
        private const double RouteBow = 0.22;

        /// <summary>
        /// Ends a flight at its fitted camera, with zoom, trace and veil complete.
        /// </summary>
        void Land()
        {
            _camX = _toX; _camY = _toY; _camS = _toS;
            _zoomK = 1; _progress = 1; _veilK = 1;
            _hasRoute = false;
            _phase = Phase.Landed;
            _connectedTint = IsConnected && !IsConnecting && !_landedDanger;
            _settleStartMs = -1;
            ReleaseFrameClock();
            // Refits for the current layout, which may have changed during the flight since _to
            // was computed.
            RecomputeStaticCam();
        }

        /// <summary>
        /// Per-frame step, subscribed only between HoldFrameClock and ReleaseFrameClock.
        /// </summary>
        void OnRendering(object sender, EventArgs args)
        {
            // Hidden or with animations turned off, any motion jumps straight to its end state.
            if (!IsVisible || !SystemParameters.ClientAreaAnimation) { FinishVisualMotion(); return; }

            // A landed map only animates the connected tint settling in.
            if (_phase == Phase.Landed)
            {
                if (_settleStartMs < 0) return;
                // The clock is released once the blend is done, but this frame is still
                // invalidated so the final colour is drawn.
                if (_clock.Elapsed.TotalMilliseconds - _settleStartMs >= SettleMs) { _settleStartMs = -1; ReleaseFrameClock(); }
                InvalidateVisual();
                return;
            }
            if (_phase == Phase.Idle) return;

            double now = _clock.Elapsed.TotalMilliseconds;
            // u is the time since the flight began and e its eased share: 800 ms into a 1600 ms
            // flight gives Ease(0.5) = 0.5, and 400 ms gives Ease(0.25) = 0.0625.
            double u = now - _phaseStartMs;
            double e = Ease(Clamp01(u / _flightMs));

            if (_hasRoute)
            {
                var p = Bezier(_routeFrom, _routeCtrl, _routeTo, e);
                _camX = p.X;
                _camY = p.Y;
                // The scale moves geometrically, so halfway from 100 to 10000 it is 1000, and each
                // step zooms by the same ratio.
                _camS = Math.Exp(Math.Log(_fromS) + (Math.Log(_toS) - Math.Log(_fromS)) * e);
            }
            else
            {
                _camX = _fromX + (_toX - _fromX) * e;
                _camY = _fromY + (_toY - _fromY) * e;
                _camS = Math.Exp(Math.Log(_fromS) + (Math.Log(_toS) - Math.Log(_fromS)) * e);
            }
            // Clamping every frame keeps the interpolated camera inside the vertical bounds
            // wherever the straight or curved path would leave them.
            ClampCam(ref _camX, ref _camY, _camS);

            _zoomK = e;
            // The trace starts DrawTailMs before the end: in a 1600 ms flight it runs from 800 ms
            // to 1600 ms, reaching 0.5 at 1200 ms.
            _progress = Clamp01((u - (_flightMs - DrawTailMs)) / DrawTailMs);
            // The veil fades out at the start of the flight and back in over its last VeilFadeMs.
            _veilK = Math.Max(_veilFrom * (1 - Clamp01(u / VeilFadeMs)), Clamp01((u - (_flightMs - VeilFadeMs)) / VeilFadeMs));

            // Land runs after this frame's values are computed, so this frame draws the settled
            // state.
            if (u >= _flightMs) Land();
            InvalidateVisual();
        }

        /// <summary>
        /// Immutable snapshot of everything a frame needs, so drawing reads no instance state and
        /// the bitmap thread can use it.
        /// </summary>
        readonly record struct Scene(
            double W, double H, Point Anchor, double CamX, double CamY, double CamS,
            double ZoomK, double Progress, double VeilK, Phase Phase, string Code,
            Color Line, Color Land, Color Veil, Color Hi, Color Trace);

        /// <summary>
        /// The part of a Scene that changes the land-and-borders layer; code, trace progress and
        /// highlight colours are left out, so a tint change reuses the bitmap. Equality is by
        /// value, with exact comparison of every double.
        /// </summary>
        readonly record struct BaseKey(
            double W, double H, Point Anchor, double CamX, double CamY, double CamS,
            double ZoomK, double VeilK, Phase Phase, Color Line, Color Land, Color Veil);

        static BaseKey KeyOf(Scene s) => new(s.W, s.H, s.Anchor, s.CamX, s.CamY, s.CamS, s.ZoomK, s.VeilK, s.Phase, s.Line, s.Land, s.Veil);

        // The world-space transform all scene content shares; the canvas clip stays outside the matrix.
        static Matrix CamMatrix(Scene s) =>
            new Matrix(s.CamS, 0, 0, s.CamS, s.Anchor.X - s.CamX * s.CamS, s.Anchor.Y - s.CamY * s.CamS);

        // The world-space rectangle the window shows, for culling rings that cannot land inside it.
        static Rect ViewRect(double camX, double camY, double camS, Point anchor, double w, double h)
            => new Rect(camX - anchor.X / camS, camY - anchor.Y / camS, w / camS, h / camS);

        /// <summary>
        /// Hi colours the landed country and Trace the flight outline. Both use the danger colour
        /// for a fallback and the connecting colour until the connection is up; once connected, Hi
        /// blends toward the connected colour while Trace switches to HighlightBrush.
        /// </summary>
        Scene CaptureScene(double w, double h)
        {
            var connected = (ConnectedBrush as SolidColorBrush)?.Color ?? DefaultConnected;
            var connecting = (ConnectingBrush as SolidColorBrush)?.Color ?? DefaultConnecting;
            var danger = (DangerBrush as SolidColorBrush)?.Color ?? DefaultDanger;
            // t is 1 when no blend runs, so Lerp is skipped and the connected colour is used
            // directly.
            double t = SettleK();
            // The highlight uses the connecting colour until the tunnel is up, then blends to the connected colour.
            var hi = _landedDanger ? danger
                  : IsConnected && !IsConnecting ? (t >= 1 ? connected : Lerp(connecting, connected, t))
                  : connecting;
            return new Scene(w, h, ResolveAnchor(), _camX, _camY, _camS, _zoomK, _progress, _veilK,
                _phase, _landedCode ?? CountryCode,
                (LineBrush as SolidColorBrush)?.Color ?? DefaultLine,
                (LandBrush as SolidColorBrush)?.Color ?? DefaultLand,
                (VeilBrush as SolidColorBrush)?.Color ?? DefaultVeil,
                hi, _landedDanger ? danger : (IsConnected && !IsConnecting ? (HighlightBrush as SolidColorBrush)?.Color ?? DefaultHighlight : connecting));
        }

        /// <summary>
        /// Settled frames draw the cached bitmap when its key matches, the stretched old bitmap
        /// while the layout moves, or vectors while a new bitmap is requested; flights always draw
        /// vectors.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (drawingContext == null) return;
            base.OnRender(drawingContext);
            double w = ActualWidth, h = ActualHeight;
            if (w <= 1 || h <= 1) return;

            var world = WorldGeo.Instance;
            // An empty geography has nothing to draw.
            if (world.Countries.Count == 0) return;

            // The geography may finish loading after the window opened, so initialisation is retried here.
            if (!_initialised) EnsureInitialised();

            // A window first opened mid-activity has no usable camera until it can measure its own viewport.
            if (_camS <= 0 || double.IsNaN(_camS)) RecomputeStaticCam();
            if (_camS <= 0) return;

            // A size change defers the cached image rebuild until the size holds still.
            if (Math.Abs(w - _renderedWidth) > 0.5 || Math.Abs(h - _renderedHeight) > 0.5)
            {
                _renderedWidth = w;
                _renderedHeight = h;
                // A flight draws vectors anyway, so only settled phases wait for the size to hold.
                if (_phase != Phase.FlyIn) BeginTransient();
            }

            var s = CaptureScene(w, h);
            if (_phase is Phase.Idle or Phase.Landed)
            {
                var key = KeyOf(s);
                // The country is drawn over the bitmap every frame, since the bitmap holds only
                // land, borders and veil.
                if (_baseImage != null && _baseKey == key)
                {
                    drawingContext.DrawImage(_baseImage, new Rect(0, 0, w, h));
                    if (_phase == Phase.Landed) DrawCountry(drawingContext, s);
                    return;
                }
                if (_transient && _baseImage != null && !_staticFailed)
                {
                    // While the layout is still moving, the old image is drawn stretched to the new camera and the country
                    // is drawn exactly where the new image will put it.
                    DrawStale(drawingContext, s);
                    if (_phase == Phase.Landed) DrawCountry(drawingContext, s);
                    return;
                }
                // While transient with no bitmap to stretch, vectors are drawn but no bitmap is
                // requested until the layout settles.
                if (!_transient) RequestBaseImage(s);
                // Coarse vectors stand in until the bitmap arrives; after a failed render the
                // full-detail pass is drawn instead.
                DrawScene(drawingContext, s, !_staticFailed);
                return;
            }
            DrawScene(drawingContext, s);
        }

        /// <summary>
        /// Moves each pixel of the old bitmap to where its world point falls under the new camera:
        /// a point p drawn at c.Anchor + (p − c.Cam)·c.S moves to s.Anchor + (p − s.Cam)·s.S, which
        /// the scale and offset below reproduce.
        /// </summary>
        void DrawStale(DrawingContext dc, Scene s)
        {
            var c = _baseKey;
            if (c.W <= 0 || c.H <= 0 || c.CamS <= 0) return;
            double scale = s.CamS / c.CamS;
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, s.W, s.H)));
            dc.PushTransform(new MatrixTransform(
                scale, 0, 0, scale,
                s.Anchor.X - c.Anchor.X * scale + (c.CamX - s.CamX) * s.CamS,
                s.Anchor.Y - c.Anchor.Y * scale + (c.CamY - s.CamY) * s.CamS));
            // The image is drawn at its own logical size, so the transform alone does the
            // stretching.
            dc.DrawImage(_baseImage, new Rect(0, 0, c.W, c.H));
            dc.Pop();
            dc.Pop();
        }

        static void DrawScene(DrawingContext dc, Scene s, bool coarse = false)
        {
            DrawBase(dc, s, coarse);
            if (s.Phase == Phase.Landed) DrawCountry(dc, s, coarse);
            else DrawFlight(dc, s);
        }

        static void DrawBase(DrawingContext dc, Scene s, bool coarse = false)
        {
            var world = WorldGeo.Instance;

            dc.PushClip(new RectangleGeometry(new Rect(0, 0, s.W, s.H)));
            dc.PushTransform(new MatrixTransform(CamMatrix(s)));

            // Flights and coarse passes use the moving tier, the larger culling size and no
            // borders.
            bool fast = s.Phase == Phase.FlyIn || coarse;
            var land = LandMesh(world, s, fast);
            dc.DrawGeometry(MakeBrush(s.Land, 1), null, land);

            // Borders are drawn as a widened outline of the land mesh, and only in the detailed pass.
            if (!fast)
            {
                // Border opacity drops from 0.95 in the world view to 0.65 once zoom completes; a
                // width of 1 / CamS is one device-independent pixel in world units.
                var pen = MakeBorderPen(s.Line, 0.95 - 0.3 * s.ZoomK, 1d / s.CamS);
                // Filling the widened outline instead of stroking the mesh lets BorderMesh cache
                // the result for an unchanged mesh and pen.
                dc.DrawGeometry(pen.Brush, null, BorderMesh(land, pen));
            }

            dc.Pop();
            // The veil is drawn after the camera transform is popped, so it covers the window in
            // screen space while the clip still holds, at up to 34% opacity.
            if (s.VeilK > 0) dc.DrawRectangle(MakeBrush(s.Veil, 0.34 * s.VeilK), null, new Rect(0, 0, s.W, s.H));
            dc.Pop();
        }

        static void DrawCountry(DrawingContext dc, Scene s, bool coarse = false)
        {
            var country = WorldGeo.Instance.Find(s.Code);
            if (country == null) return;

            bool fast = s.Phase == Phase.FlyIn || coarse;
            // Coarse and flying passes use the simplified outline at the camera's tier; settled
            // detail passes use the full-detail fill.
            var fill = fast ? ThinCountryGeometry(s.Code, country, TierFor(s.CamS, fast)) : CountryGeometry(s.Code, country);
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, s.W, s.H)));
            dc.PushTransform(new MatrixTransform(CamMatrix(s)));
            // An opaque land fill first hides the base layer's borders inside the country, then
            // come a faint wash, a wide soft halo and a sharp core; dividing by CamS keeps the
            // pens at 4 and 1.6 pixels.
            dc.DrawGeometry(MakeBrush(s.Land, 1), null, fill);
            dc.DrawGeometry(MakeBrush(s.Hi, 0.18), null, fill);
            dc.DrawGeometry(null, MakePen(s.Hi, 0.30, 4.0 / s.CamS), fill);
            dc.DrawGeometry(null, MakePen(s.Hi, 1.00, 1.6 / s.CamS), fill);
            dc.Pop();
            dc.Pop();
        }

        // Two-pass stroke: a soft wide halo underneath and a bold core on top, traced in screen space as progress advances.
        static void DrawFlight(DrawingContext dc, Scene s)
        {
            // Nothing is drawn before the trace begins.
            if (WorldGeo.Instance.Find(s.Code) is not { } dest || s.Progress <= 0) return;
            int tier = TierFor(s.CamS, moving: true);

            dc.PushClip(new RectangleGeometry(new Rect(0, 0, s.W, s.H)));
            dc.PushTransform(new MatrixTransform(CamMatrix(s)));
            // The fill fades in with the trace, reaching 18% at its end.
            dc.DrawGeometry(MakeBrush(s.Trace, 0.18 * s.Progress), null, ThinCountryGeometry(s.Code, dest, tier));
            dc.Pop();

            // The outline is projected to screen coordinates, so the pen widths below are in
            // pixels without dividing by CamS, and only the central wrap is traced.
            var runs = ScreenRuns(TraceRings(s.Code, dest, tier), s);
            var dashes = BuildStroke(runs, s.Progress);
            // The core never drops below 60% opacity; as the trace completes, the halo narrows
            // from 6 to 4 pixels and the core from 2.2 to 1.6.
            double line = Math.Max(0.6, s.Progress);
            dc.DrawGeometry(null, MakePen(s.Trace, 0.20 * line, 6 - 2 * s.Progress), dashes);
            dc.DrawGeometry(null, MakePen(s.Trace, line, 2.2 - 0.6 * s.Progress), dashes);
            // Pops the clip; the transform was popped before the screen-space strokes.
            dc.Pop();
        }

        /// <summary>
        /// Quadratic Bézier from a to b pulled toward c; t = 0 gives a and t = 1 gives b.
        /// </summary>
        static Point Bezier(Point a, Point c, Point b, double t)
        {
            double u = 1 - t;
            return new Point(
                u * u * a.X + 2 * u * t * c.X + t * t * b.X,
                u * u * a.Y + 2 * u * t * c.Y + t * t * b.Y);
        }

        // Renders the land and borders into a bitmap on a background thread, so a settled frame draws one image instead of
        // every ring. A failure keeps the vector path so the window never goes blank.
        void RequestBaseImage(Scene scene)
        {
            var key = KeyOf(scene);
            // The same scene already requested is not rendered twice.
            if (_basePending == key) return;
            _basePending = key;

            var dpi = VisualTreeHelper.GetDpi(this);
            // A new STA thread per request, since WPF visuals and RenderTargetBitmap need a
            // single-threaded apartment.
            var thread = new Thread(() =>
            {
                try
                {
                    var visual = new DrawingVisual();
                    using (var ctx = visual.RenderOpen()) DrawBase(ctx, scene);

                    // The bitmap is in device pixels, the window size times the DPI scale rounded
                    // up, so it keeps full resolution when drawn at logical size.
                    var bitmap = new RenderTargetBitmap(
                        (int)Math.Ceiling(scene.W * dpi.DpiScaleX), (int)Math.Ceiling(scene.H * dpi.DpiScaleY),
                        dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
                    bitmap.Render(visual);
                    // Freezing lets the UI thread use a bitmap created on this thread.
                    bitmap.Freeze();

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // A result is discarded if a newer scene was requested meanwhile.
                        if (_basePending != key) return;
                        _baseKey = key;
                        _baseImage = bitmap;
                        InvalidateVisual();
                    }));
                }
                catch
                {
                    // The failure flag is set on the UI thread, where OnRender reads it.
                    Dispatcher.BeginInvoke(new Action(() => { _staticFailed = true; InvalidateVisual(); }));
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Priority = ThreadPriority.BelowNormal;
            thread.Start();
        }

        /// <summary>
        /// Picks the coarsest tier whose tolerance stays within the pixel error at this scale.
        /// Settled at CamS 1000, d = 0.6 / 1000 / 0.0001 = 6, giving tier 3 with tolerance 0.0004,
        /// or 0.4 pixels; flying at the same scale, d = 50 and the tier is 6.
        /// </summary>
        static int TierFor(double camS, bool moving = false)
        {
            // A moving camera tolerates a larger error, so it uses coarser tiers.
            double d = (moving ? FlightPixelError : LodPixelError) / Math.Max(camS, 1e-6) / LodBaseTolerance;
            // Settled at CamS 6000 or more, d ≤ 1 and the unsimplified rings are used.
            if (d <= 1) return 0;
            return (int)Math.Min(MaxLodTier, 1 + Math.Floor(Math.Log2(d)));
        }

        /// <summary>
        /// Tier 1 uses the base tolerance and each tier above doubles it; callers never simplify
        /// tier 0.
        /// </summary>
        static double ToleranceFor(int tier) => LodBaseTolerance * Math.Pow(2, tier - 1);

        /// <summary>
        /// Simplified land rings as flat x, y float arrays, with each ring's bounds at the same
        /// index in Boxes.
        /// </summary>
        internal sealed class LandLod
        {
            internal LandLod(float[][] rings, Rect[] boxes) { Rings = rings; Boxes = boxes; }
            internal float[][] Rings { get; }
            internal Rect[] Boxes { get; }
        }

        /// <summary>
        /// Double-checked lookup: a cached tier is returned under the global lock without touching
        /// the per-tier gate.
        /// </summary>
        internal static LandLod Lod(WorldGeo world, int tier)
        {
            lock (LodLock) if (LodCache.TryGetValue(tier, out var ready)) return ready;
            // One build per tier: a concurrent caller waits on the tier's gate and then takes the finished level.
            lock (GateFor(tier))
            {
                // Checked again inside the gate, because another caller may have finished the
                // build while this one waited.
                lock (LodLock) if (LodCache.TryGetValue(tier, out var later)) return later;
                return BuildLod(world, tier);
            }
        }

        static Object GateFor(int tier)
        {
            // Gates are created lazily under LodLock and never removed, so each tier keeps one
            // gate.
            lock (LodLock) return LodGates.TryGetValue(tier, out var g) ? g : LodGates[tier] = new Object();
        }

        static LandLod BuildLod(WorldGeo world, int tier)
        {
            double tolerance = ToleranceFor(tier);
            var rings = new List<float[]>();
            var bounds = new List<Rect>();
            // Rings of every country go into one flat list; which country a ring came from is not
            // kept.
            foreach (var country in world.Countries.Values)
                foreach (var ring in country.DetailRings)
                {
                    var kept = tier == 0 ? ring : Simplify(ring, tolerance);
                    // Rings reduced below three points (six floats) are dropped.
                    if (kept.Length < 6) continue;
                    var box = Bounds(kept);
                    // Rings whose centre lies outside the central world width are shifted back into it.
                    double shift = Math.Round((box.X + box.Width / 2) / (2 * Math.PI));
                    if (shift != 0)
                    {
                        kept = Shifted(kept, -shift * 2 * Math.PI);
                        box = new Rect(box.X - shift * 2 * Math.PI, box.Y, box.Width, box.Height);
                    }
                    rings.Add(kept);
                    bounds.Add(box);
                }
            var lod = new LandLod(rings.ToArray(), bounds.ToArray());
            // Published under LodLock; the per-tier gate held by Lod keeps this build to one
            // thread.
            lock (LodLock) LodCache[tier] = lod;
            return lod;
        }

        // Douglas-Peucker simplification of a flat x,y ring.
        static float[] Simplify(float[] ring, double tolerance)
        {
            int n = ring.Length / 2;
            // Rings of fewer than 8 points come back unchanged, as the same array.
            if (n < 8) return ring;

            // Both end points are always kept; the stack replaces recursion and holds the index
            // spans still to examine.
            var keep = new bool[n];
            keep[0] = true;
            keep[n - 1] = true;
            var stack = new Stack<(int A, int B)>();
            stack.Push((0, n - 1));
            // Distances are compared squared, so no square root is taken.
            double squared = tolerance * tolerance;

            while (stack.Count > 0)
            {
                var (a, b) = stack.Pop();
                if (b <= a + 1) continue;

                double ax = ring[a * 2], ay = ring[a * 2 + 1];
                double dx = ring[b * 2] - ax, dy = ring[b * 2 + 1] - ay;
                double lenSq = dx * dx + dy * dy;

                double best = -1;
                int bestIndex = -1;
                for (int i = a + 1; i < b; i++)
                {
                    double px = ring[i * 2] - ax, py = ring[i * 2 + 1] - ay;
                    double dist;
                    // When the span's ends coincide there is no line to project onto, so the
                    // distance to that end point is used.
                    if (lenSq <= 0)
                    {
                        dist = px * px + py * py;
                    }
                    else
                    {
                        // t projects the point onto the segment and is clamped to 0..1, so points
                        // beyond an end are measured to that end.
                        double t = (px * dx + py * dy) / lenSq;
                        t = t < 0 ? 0 : t > 1 ? 1 : t;
                        double ex = px - t * dx, ey = py - t * dy;
                        dist = ex * ex + ey * ey;
                    }
                    if (dist > best) { best = dist; bestIndex = i; }
                }

                // A span whose farthest point is within tolerance keeps only its ends; otherwise
                // that point is kept and both halves are examined.
                if (best <= squared || bestIndex < 0) continue;
                keep[bestIndex] = true;
                stack.Push((a, bestIndex));
                stack.Push((bestIndex, b));
            }

            // Kept points are copied in their original order.
            int count = 0;
            for (int i = 0; i < n; i++) if (keep[i]) count++;
            var result = new float[count * 2];
            int w = 0;
            for (int i = 0; i < n; i++)
            {
                if (!keep[i]) continue;
                result[w * 2] = ring[i * 2];
                result[w * 2 + 1] = ring[i * 2 + 1];
                w++;
            }
            return result;
        }

        static float[] Shifted(float[] ring, double dx)
        {
            var shifted = new float[ring.Length];
            for (int i = 0; i < ring.Length; i += 2)
            {
                shifted[i] = (float)(ring[i] + dx);
                shifted[i + 1] = ring[i + 1];
            }
            return shifted;
        }

        static Rect Bounds(float[] ring)
        {
            // The only caller passes rings of at least three points, so the sentinel extremes are
            // always replaced.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < ring.Length; i += 2)
            {
                if (ring[i] < minX) minX = ring[i];
                if (ring[i] > maxX) maxX = ring[i];
                if (ring[i + 1] < minY) minY = ring[i + 1];
                if (ring[i + 1] > maxY) maxY = ring[i + 1];
            }
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        // One geometry for the whole visible land rather than one per country. It is shared and rebuilt only when the tier
        // changes, the view leaves the padded area it covers, or the culling size drifts too far from the one that built it.
        static readonly object MeshLock = new object();
        /// <summary>
        /// Tier, covered world area and culling size the cached mesh was built for.
        /// </summary>
        static int s_meshTier = -1;
        static Geometry s_mesh;
        static Rect s_meshCovers;
        static double s_meshMinSize;
        // The widened outline of the mesh above, keyed on the geometry and pen together.
        static readonly object BorderLock = new object();
        static Geometry s_border;
        static Geometry s_borderSource;
        static Pen s_borderPen;
        static Geometry LandMesh(WorldGeo world, Scene s, bool moving)
        {
            // minSize is the culling size in world units: 1.2 pixels settled or 4 flying, divided
            // by the scale.
            int tier = TierFor(s.CamS, moving);
            var view = ViewRect(s.CamX, s.CamY, s.CamS, s.Anchor, s.W, s.H);
            double minSize = (moving ? FlightRingMinPixels : RingMinPixels) / s.CamS;
            double slack = moving ? 0.40 : 0.20;

            // The cached mesh is reused while the tier matches, the view lies inside its padded
            // area and minSize is within 0.6 to 1.6 times its build value: built settled at CamS
            // 100 (minSize 0.012), it serves scales from 62.5 to about 167.
            lock (MeshLock)
                if (s_mesh != null && s_meshTier == tier && s_meshCovers.Contains(view) && minSize > s_meshMinSize * 0.6 && minSize < s_meshMinSize * 1.6)
                    return s_mesh;

            var lod = Lod(world, tier);
            // More than the visible area on every side, so a camera that moves a little does not step off the mesh's edge.
            var pad = Rect.Inflate(view, view.Width * slack, view.Height * slack);
            var stream = new StreamGeometry();
            using (var ctx = stream.Open())
                for (int c = 0; c < lod.Rings.Length; c++)
                {
                    var box = lod.Boxes[c];
                    // A ring is culled only when both sides of its box are below minSize.
                    if (box.Width < minSize && box.Height < minSize) continue;
                    var ring = lod.Rings[c];
                    // Each wrap copy is tested and emitted separately, so only copies near the
                    // view enter the mesh.
                    foreach (double wrap in Wraps)
                    {
                        var outline = new Rect(box.X + wrap, box.Y, box.Width, box.Height);
                        if (outline.IntersectsWith(pad)) EmitFigure(ctx, ring, ring.Length / 2, wrap);
                    }
                }
            stream.Freeze();
            // The mesh is built outside the lock, so two threads may build at once; the later
            // store wins.
            lock (MeshLock)
            {
                s_mesh = stream;
                s_meshTier = tier;
                s_meshCovers = pad;
                s_meshMinSize = minSize;
            }
            return stream;
        }

        // Rebuilt only when the land mesh or the pen changes.
        internal static Geometry BorderMesh(Geometry land, Pen pen)
        {
            // Reuse compares the geometry and the pen by reference, which holds because LandMesh
            // returns its cached mesh and MakeBorderPen its cached pens.
            lock (BorderLock) if (s_border != null && s_borderSource == land && s_borderPen == pen) return s_border;
            // Flattening tolerance is a quarter of the pen width, in absolute units.
            var stroke = land.GetWidenedPathGeometry(pen, pen.Thickness * 0.25, ToleranceType.Absolute);
            stroke.Freeze();
            lock (BorderLock) { s_border = stroke; s_borderSource = land; s_borderPen = pen; }
            return stroke;
        }

        // Builds every LOD tier once in the background, so the first window does not wait for them.
        static int s_prewarmed;
        public static void Prewarm()
        {
            // Interlocked.Exchange lets only the first caller in the process start the task.
            if (Interlocked.Exchange(ref s_prewarmed, 1) != 0) return;
            _ = Task.Run(() =>
            {
                // Tiers are built from the coarsest down to tier 0; an exception leaves the
                // remaining tiers to be built when first drawn.
                try { var world = WorldGeo.Instance; for (int t = MaxLodTier; t >= 0; t--) Lod(world, t); }
                catch { /* the levels are built on demand when drawing */ }
            });
        }

        /// <summary>
        /// Fill of a country from its tier-simplified rings, each emitted at all three wraps,
        /// cached by upper-cased code and tier.
        /// </summary>
        static Geometry ThinCountryGeometry(string code, WorldGeo.Country country, int tier)
        {
            var key = (CountryCode: code.ToUpperInvariant(), tier);
            lock (ThinCountryCache)
                if (ThinCountryCache.TryGetValue(key, out var ready)) return ready;
            // Built outside the lock; a concurrent build of the same key overwrites it with a
            // result built from the same rings.
            var path = new StreamGeometry();
            using (var ctx = path.Open())
                foreach (var ring in TraceRings(code, country, tier)) EmitRing(ctx, ring);
            path.Freeze();
            lock (ThinCountryCache) ThinCountryCache[key] = path;
            return path;
        }

        // Each country's full-detail fill, built once and cached by country code.
        static Geometry CountryGeometry(string code, WorldGeo.Country country)
        {
            lock (CountryGeoCache)
                if (CountryGeoCache.TryGetValue(code, out var ready)) return ready;

            var path = new StreamGeometry();
            using (var ctx = path.Open())
                foreach (var ring in country.DetailRings) EmitRing(ctx, ring);
            path.Freeze();

            lock (CountryGeoCache) CountryGeoCache[code] = path;
            return path;
        }

        // Emits the ring once per world wrap.
        static void EmitRing(StreamGeometryContext ctx, float[] ring)
        {
            int n = ring.Length / 2;
            // Rings of fewer than three points enclose no area and are skipped.
            if (n < 3) return;
            foreach (double wrap in Wraps) EmitFigure(ctx, ring, n, wrap);
        }

        // One closed, filled figure from the first n points of the ring, shifted horizontally by the offset.
        static void EmitFigure(StreamGeometryContext ctx, float[] ring, int n, double offset)
        {
            // isClosed joins the last point back to the first, so the figure closes whether or not
            // the ring repeats its first point.
            ctx.BeginFigure(new Point(ring[0] + offset, ring[1]), isFilled: true, isClosed: true);
            for (int i = 1; i < n; i++)
                ctx.LineTo(new Point(ring[i * 2] + offset, ring[i * 2 + 1]), isStroked: true, isSmoothJoin: false);
        }

        /// <summary>
        /// Simplified rings per country and tier, shared by the thin fill and the flight trace;
        /// callers must not change the arrays.
        /// </summary>
        static readonly Dictionary<(string Code, int Tier), List<float[]>> TraceRingsCache = new Dictionary<(string, int), List<float[]>>();

        // A country's rings simplified for the tier, cached by country code and tier.
        static List<float[]> TraceRings(string code, WorldGeo.Country country, int tier)
        {
            var key = (CountryCode: code.ToUpperInvariant(), tier);
            lock (TraceRingsCache)
                if (TraceRingsCache.TryGetValue(key, out var ready)) return ready;

            // Unlike BuildLod, short rings are kept and nothing is recentred, so the rings stay in
            // the same place as the full-detail fill.
            double tolerance = ToleranceFor(tier);
            var rings = new List<float[]>();
            foreach (var ring in country.DetailRings)
                rings.Add(tier == 0 ? ring : Simplify(ring, tolerance));

            lock (TraceRingsCache) TraceRingsCache[key] = rings;
            return rings;
        }

        /// <summary>
        /// Projects each ring through the camera to pixel points, the same mapping as CamMatrix.
        /// </summary>
        static List<List<Point>> ScreenRuns(IEnumerable<float[]> rings, Scene s)
        {
            var runs = new List<List<Point>>();
            foreach (var ring in rings)
            {
                int n = ring.Length / 2;
                if (n < 2) continue;
                var run = new List<Point>(n + 1);
                // Running i to n with i % n repeats the first point at the end, so each run closes
                // its ring: a 4-point ring yields 5 points.
                for (int i = 0; i <= n; i++)
                {
                    int k = (i % n) * 2;
                    run.Add(new Point(
                        s.Anchor.X + (ring[k] - s.CamX) * s.CamS,
                        s.Anchor.Y + (ring[k + 1] - s.CamY) * s.CamS));
                }
                runs.Add(run);
            }
            return runs;
        }

        // One open figure per run, walked until the given fraction of the total outline length has been drawn.
        static Geometry BuildStroke(List<List<Point>> runs, double progress)
        {
            var stream = new StreamGeometry();

            // A finished trace draws every run whole and skips measuring.
            if (progress >= 1)
            {
                using (var ctx = stream.Open())
                    foreach (var run in runs.Where(r => r.Count >= 2))
                    {
                        ctx.BeginFigure(run[0], isFilled: false, isClosed: false);
                        for (int i = 1; i < run.Count; i++) ctx.LineTo(run[i], isStroked: true, isSmoothJoin: false);
                    }
                stream.Freeze();
                return stream;
            }

            double total = 0;
            foreach (var run in runs)
                for (int i = 1; i < run.Count; i++) total += Distance(run[i - 1], run[i]);

            // The budget is spent run by run in order: with 400 pixels in total and progress 0.25
            // there are 100 to draw, so a first run of 80 is drawn whole and the second for 20
            // pixels.
            double budget = total * Clamp01(progress);
            using (var ctx = stream.Open())
                foreach (var run in runs)
                {
                    // Once the budget is spent no more figures start, so a zero total length draws
                    // nothing.
                    if (budget <= 0) break;
                    if (run.Count < 2) continue;

                    ctx.BeginFigure(run[0], isFilled: false, isClosed: false);
                    for (int i = 1; i < run.Count && budget > 0; i++)
                    {
                        double seg = Distance(run[i - 1], run[i]);
                        if (seg <= budget)
                        {
                            ctx.LineTo(run[i], isStroked: true, isSmoothJoin: false);
                            budget -= seg;
                        }
                        else
                        {
                            // The last segment is cut at the fraction that uses up the budget
                            // exactly.
                            double f = budget / seg;
                            ctx.LineTo(new Point(
                                run[i - 1].X + (run[i].X - run[i - 1].X) * f,
                                run[i - 1].Y + (run[i].Y - run[i - 1].Y) * f),
                                isStroked: true, isSmoothJoin: false);
                            budget = 0;
                        }
                    }
                }
            stream.Freeze();
            return stream;
        }

        static readonly Dictionary<(Color, int, int), Pen> BorderPenCache = new Dictionary<(Color, int, int), Pen>();

        // Width and opacity are quantised so nearby camera scales share one frozen pen, which also keeps the border mesh cached.
        static Pen MakeBorderPen(Color line, double alpha, double width)
        {
            // The width's logarithm and the alpha are both quantised in steps of 1/16: width 0.01
            // and alpha 0.65 map to keys −74 and 10, giving a pen of width about 0.0098 and
            // opacity 0.625.
            var key = (line, (int)Math.Round(Math.Log(Math.Max(width, 1e-9)) * 16), (int)Math.Round(alpha * 16));
            // Looked up and stored under separate locks, so a race can build the same pen twice
            // and keep the later one.
            lock (BorderPenCache) if (BorderPenCache.TryGetValue(key, out var hit)) return hit;
            // The pen is built from the quantised values, not the requested ones, so every key
            // maps to exactly one pen.
            var pen = new Pen(MakeBrush(line, key.Item3 / 16.0), Math.Exp(key.Item2 / 16.0)) { LineJoin = PenLineJoin.Miter };
            pen.Freeze();
            lock (BorderPenCache) BorderPenCache[key] = pen;
            return pen;
        }
        static Brush MakeBrush(Color color, double alpha)
        {
            // A new frozen brush on each call; opacity is clamped to 0..1, so any factor above 1
            // is drawn opaque.
            var brush = new SolidColorBrush(color) { Opacity = Clamp01(alpha) };
            brush.Freeze();
            return brush;
        }

        static Pen MakePen(Color color, double alpha, double width)
        {
            // Round caps give the tip of a partly traced outline a rounded end.
            var pen = new Pen(MakeBrush(color, alpha), width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            pen.Freeze();
            return pen;
        }

        static double Distance(Point a, Point b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // Eased progress of the connected-tint settle, 1 when none is running.
        double SettleK() => _settleStartMs < 0 ? 1 : Ease(Clamp01((_clock.Elapsed.TotalMilliseconds - _settleStartMs) / SettleMs));

        /// <summary>
        /// Channels are truncated by the byte cast, so with t = 0.5 between 0 and 255 the channel
        /// is 127.
        /// </summary>
        static Color Lerp(Color a, Color b, double t) => Color.FromArgb(
            (byte)(a.A + (b.A - a.A) * t), (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

        /// <summary>
        /// Cubic ease-in-out, slow at both ends: Ease(0.25) = 0.0625, Ease(0.5) = 0.5, Ease(0.75) =
        /// 0.9375.
        /// </summary>
        static double Ease(double x) => x < 0.5 ? 4 * x * x * x : 1 - Math.Pow(-2 * x + 2, 3) / 2;
        static double Clamp01(double x) => x < 0 ? 0 : x > 1 ? 1 : x;
    }
}
