/*
 * Drives the launcher's main window: a stage that rotates through six character classes, with a
 * clickable rail of class chips, a looping world video behind a blurred news panel, ember and
 * smoke loops, a server status dot, a progress bar, and sign-in, dialog and keyboard handling. A
 * single scene clock in seconds is advanced from CompositionTarget.Rendering by OnFrame and
 * Advance. Phase and Pct map that clock onto per-class keyframe tables, and Render writes the
 * results through change-only setters that cache the last written values. Chip clicks (HoldClass)
 * move that clock and hold it with wall-clock deadlines. Every repeating animation is registered
 * through Loop so SetLoops can stop and restart it. ApplyScene is the one place that reconciles
 * the motion setting, the rendering tier, the video and the news glass, and it only takes full
 * effect after the Loaded handler sets _started.
 */
using System.ComponentModel;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Mirage.Launcher.Controls;
using Mirage.Launcher.Services;
using Mirage.Launcher.ViewModels;
using Io = System.IO;

namespace Mirage.Launcher;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Per-class visuals indexed 0 to 5 in the order of Classes; BuildFigures fills the figure and
    /// name arrays and BuildRail fills the chip arrays, so both must run before any Render or
    /// SetChip call.
    /// </summary>
    private readonly Image[] _front = new Image[6];
    private readonly Image[] _back = new Image[6];
    private readonly TextBlock[] _names = new TextBlock[6];
    private readonly ChamferBorder[] _rings = new ChamferBorder[6];
    private readonly Grid[] _chips = new Grid[6];
    private readonly TextBlock[] _chipLabels = new TextBlock[6];
    private readonly Rectangle[] _chipTimers = new Rectangle[6];

    /// <summary>
    /// Mirrors the user's motion setting once Loaded runs; while false, Render shows only
    /// _staticClass and UpdateWorldPlayback drops the frame subscription.
    /// </summary>
    private bool _motionOn = true;
    /// <summary>
    /// Class shown while motion is off; SetMotion picks the most opaque figure when motion is
    /// switched off, and a chip click sets it directly.
    /// </summary>
    private int _staticClass = RotStart;
    /// <summary>
    /// Every repeating animation started through Loop, kept so SetLoops can detach and reattach
    /// them; Heavy marks loops that stay off on lite rendering.
    /// </summary>
    private readonly List<(IAnimatable Target, DependencyProperty Property, AnimationTimeline Anim, bool Heavy)> _loops = [];
    /// <summary>
    /// Rot makes this class rotation slot 0, and CurrentClass falls back to it.
    /// </summary>
    private const int RotStart = 4;
    /// <summary>
    /// Seconds between one class's turn and the next; six turns fill the 18-second Cycle.
    /// </summary>
    private const double Turn = 3;
    private const double Cycle = 18;
    /// <summary>
    /// Keyframe percentages: at KeyMove (3.5%, 0.63 s of the cycle) a class has fully faded in, and
    /// at ShowEnd (14%, 2.52 s) it starts fading out. Both match the keys in KOp and KX.
    /// </summary>
    private const double KeyMove = 3.5;
    private const double ShowEnd = 14;

    /// <summary>
    /// Wall-clock end of a click hold; DateTime.MinValue means no hold. While a hold is set,
    /// Advance leaves the scene clock untouched.
    /// </summary>
    private DateTime _holdUntil = DateTime.MinValue;
    /// <summary>
    /// RenderingTime of the last handled frame; MinValue marks the first frame after framing
    /// restarts, which advances by zero.
    /// </summary>
    private TimeSpan _lastRender = TimeSpan.MinValue;
    /// <summary>
    /// Scene-clock time at which a pending hold begins; NaN means none. Advance clamps the clock
    /// onto it, then starts the wall-clock hold.
    /// </summary>
    private double _holdAt = double.NaN;
    /// <summary>
    /// While _clickFade is set, the non-clicked classes fade out from their snapshots instead of
    /// following keyframes; _clickWall is when that fade began.
    /// </summary>
    private bool _clickFade;
    private DateTime _clickWall;

    public MainWindow(MainViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        PlaceBaked();
        // Keeps the blur effect declared on NewsBlur so NewsGlassLive can restore it after
        // NewsGlassStill has set the Effect to null.
        _newsBlurFx = NewsBlur.Effect;
        BuildFigures();
        BuildRail();
        BuildEmbers();
        BuildSmoke();
        // These loops begin running at once; ApplyScene later stops them if motion is off, and
        // stops the heavy ones on lite rendering.
        StartBreathing();
        StartPing();
        UpdateServerDot();
        UpdateBar();
        Plate.Loaded += (_, _) => StartPlateGlow();
        Loaded += async (_, _) =>
        {
            // In preview mode the Preview methods drive the scene, so no clock, video or window
            // fitting starts here.
            if (PreviewMode) return;
            FitToScreen();
            // The rendering tier sits in the high word of RenderCapability.Tier; tier 0 is
            // software rendering, and then the world video and heavy loops stay off.
            _lite = RenderCapability.Tier >> 16 == 0;
            _motionOn = _vm.MotionEnabled;
            StartTurns();
            // _started must be true before ApplyScene, because UpdateWorldPlayback only subscribes
            // to frames once it is set.
            _started = true;
            ApplyScene();
            LogRenderTier();
            if (_vm.IsSignInOpen) FocusSignIn();
            await _vm.InitializeAsync();
        };
        _vm.PropertyChanged += OnViewModelPropertyChanged;
        _vm.SignInFocusRequested += FocusSignIn;
        StateChanged += (_, _) => UpdateWorldPlayback();
        IsVisibleChanged += (_, _) => UpdateWorldPlayback();
        MouseMove += OnMouseMoveWorld;
        // Refits when the work area changes; posting at Background priority lets the change settle
        // before the window is measured.
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.WorkArea) && !PreviewMode)
                Dispatcher.BeginInvoke(FitToScreen, DispatcherPriority.Background);
        };
        // Leaving the window always resumes the rotation that hovering the stage paused.
        MouseLeave += (_, _) => SetHoverPaused(false);
    }

    /// <summary>
    /// OnLoad caching reads the whole image during EndInit, and Freeze makes the bitmap immutable,
    /// so it no longer depends on the resource stream and can be shared by several elements.
    /// </summary>
    private static ImageSource Art(string file)
    {
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.UriSource = new Uri("pack://application:,,,/Mirage.Launcher;component/Assets/Scene/" + file);
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.EndInit();
        bi.Freeze();
        return bi;
    }

    /// <summary>
    /// Positions an element on its Canvas at the box stored under key and forces images to fill
    /// that box exactly, so the art lines up with the fixed stage layout.
    /// </summary>
    private static void Place(FrameworkElement e, string key)
    {
        var (left, top, width, height) = SceneLayout.Box[key];
        Canvas.SetLeft(e, left);
        Canvas.SetTop(e, top);
        e.Width = width;
        e.Height = height;
        if (e is Image img) img.Stretch = Stretch.Fill;
    }

    private void PlaceBaked()
    {
        Place(MidSmokeBase, "midsmoke_base");
        Place(SmokeBase, "smoke_base");
        Place(Scrims, "scrims");
        Place(Logo, "logo");
        // The glass samples the same 360x288 region of the backdrop it sits over (origin 896,112),
        // so under the blur it shows the scene behind it.
        NewsBlur.Fill = new VisualBrush(WorldHost())
        {
            Viewbox = new Rect(896, 112, 360, 288),
            ViewboxUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.Fill
        };
        // Clips the glass to a chamfered outline of the same 360x288 size as the sampled region.
        NewsGlass.Clip = ChamferBorder.Shape(360, 288, 16, 0);
    }

    /// <summary>What the news glass samples while the world is live.</summary>
    private Visual WorldHost() => World.Visibility == Visibility.Visible ? World : Poster;

    /// <summary>Scales the window down to fit the work area and centres it; never scales up.</summary>
    private void FitToScreen()
    {
        var wa = SystemParameters.WorkArea;
        // The scale is the tighter of the two ratios to the 1280x720 design size, capped at 1. A
        // 1280x680 work area gives min(1, 1.0, 0.944) = 0.944, and any larger area gives 1.
        var f = Math.Min(1.0, Math.Min(wa.Width / 1280.0, wa.Height / 720.0));
        RootScale.ScaleX = RootScale.ScaleY = f;
        // Forces a layout pass so ActualWidth and ActualHeight reflect the new scale before the
        // window is centred.
        UpdateLayout();
        Left = wa.Left + (wa.Width - ActualWidth) / 2;
        Top = wa.Top + (wa.Height - ActualHeight) / 2;
        if (f < 1) AppLog.Write("[MX-14]");
    }

    /// <summary>World video from the local art cache.</summary>
    private bool _worldStarted;
    private bool _worldOpened;

    private void StartWorld()
    {
        try
        {
            // The embedded world.mp4 is copied to a file under local application data, and that
            // file's URI becomes the video source.
            var dir = Io.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirage", "launcher-art");
            Io.Directory.CreateDirectory(dir);
            var res = Application.GetResourceStream(new Uri("pack://application:,,,/Mirage.Launcher;component/Assets/Scene/world.mp4"));
            if (res is null) return;
            using var ms = new Io.MemoryStream();
            res.Stream.CopyTo(ms);
            var bytes = ms.ToArray();
            // The file name carries the first 12 hex characters of the SHA-256 of the bytes, so a
            // changed video gets a new name while an unchanged one reuses the cached file.
            var path = Io.Path.Combine(dir, "world-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..12].ToLowerInvariant() + ".mp4");
            // Rewrites the file when it is missing or its size differs from the embedded bytes.
            if (!Io.File.Exists(path) || new Io.FileInfo(path).Length != bytes.Length)
            {
                // Writing to .tmp and then moving it over the target means a partly written file
                // never carries the final name; afterwards every other world-*.mp4 is deleted,
                // ignoring failures.
                Io.File.WriteAllBytes(path + ".tmp", bytes);
                Io.File.Move(path + ".tmp", path, true);
                foreach (var old in Io.Directory.GetFiles(dir, "world-*.mp4"))
                    if (!string.Equals(old, path, StringComparison.OrdinalIgnoreCase))
                        try { Io.File.Delete(old); } catch { }
            }
            // The settings may have changed before the media opens: with motion off or on lite
            // rendering the video is paused and stays hidden; otherwise it is shown and the news
            // glass is repointed at it.
            World.MediaOpened += (_, _) =>
            {
                _worldOpened = true;
                if (!_motionOn || _lite) { World.Pause(); return; }
                World.Visibility = Visibility.Visible;
                NewsGlassLive();
            };
            // Loops the video by rewinding and replaying at its end.
            World.MediaEnded += (_, _) => { World.Position = TimeSpan.Zero; World.Play(); };
            // On failure the video is hidden, so WorldHost falls back to the poster.
            World.MediaFailed += (_, e) =>
            {
                AppLog.Write("[MX-13]");
                World.Visibility = Visibility.Hidden;
            };
            World.Source = new Uri(path);
            // Marks the start as done before playback is decided, so ApplyScene never copies the
            // file a second time.
            _worldStarted = true;
            UpdateWorldPlayback();
        }
        catch (Exception ex) { AppLog.Write("[MX-13]", ex); }
    }

    /// <summary>World plays only while the window is visible and unminimized, motion on, and no game.</summary>
    private void UpdateWorldPlayback()
    {
        if (PreviewMode) return;
        // Active means the window is shown and not minimized.
        var active = WindowState != WindowState.Minimized && IsVisible;
        var wantWorld = _motionOn && !_lite;
        // Play or pause happens only once StartWorld has set a source; a running game pauses the
        // video but does not stop the frame loop.
        if (World.Source is not null)
        {
            if (active && wantWorld && !_vm.IsGameRunning) World.Play();
            else World.Pause();
        }
        // Frames are wanted whenever the window is active and motion is on, including lite
        // rendering, where the figures still animate without the video.
        if (_started) SetFraming(active && _motionOn);
    }

    /// <summary>One place that decides what the scene is doing: motion comes from the
    /// user's setting; on lite rendering the world video and heavy loops stay off.</summary>
    private void ApplyScene()
    {
        // Loops follow the motion setting, and SetLoops also drops the heavy ones on lite
        // rendering.
        SetLoops(_motionOn);
        if (_motionOn && !_lite)
        {
            // The video is created lazily the first time motion is on with full rendering. If it
            // has already opened it is simply shown again; if it has not opened yet, MediaOpened
            // will show it.
            if (!_worldStarted) StartWorld();
            else if (_worldOpened)
            {
                World.Visibility = Visibility.Visible;
                NewsGlassLive();
            }
        }
        else
        {
            // Otherwise the video is paused and hidden, and the news glass switches to the baked
            // still.
            if (World.Source is not null) { World.Pause(); World.Visibility = Visibility.Hidden; }
            NewsGlassStill();
        }
        UpdateServerDot();
        UpdateWorldPlayback();
    }

    private void SetMotion(bool on)
    {
        // Does nothing when the setting is unchanged, so repeated notifications never reset the
        // clock.
        if (on == _motionOn) return;
        if (on)
        {
            // Places the clock where the static class has just fully faded in, so the still image
            // continues without a jump. For static class 4: (−0.6 mod 18) = 17.4, plus At(3.5) =
            // 0.63, gives a clock of 18.03, where class 4's phase is 0.63 s.
            _sceneClock = ((Delay(_staticClass) % Cycle) + Cycle) % Cycle + At(KeyMove);
        }
        else
        {
            var at = -1.0;
            // The most opaque figure becomes the still class (the first one wins a tie), and any
            // click fade or hold in progress is dropped.
            for (var i = 0; i < 6; i++) if (_figOp[i] > at) { at = _figOp[i]; _staticClass = i; }
            _clickFade = false;
            _clicked = -1;
            _holdAt = double.NaN;
            _holdUntil = DateTime.MinValue;
        }
        _motionOn = on;
        // Before Loaded only the flag changes; the Loaded handler applies it.
        if (!_started) return;
        Render();
        ApplyScene();
    }

    /// <summary>
    /// Registers the animation for SetLoops and starts it immediately, whatever the current motion
    /// setting.
    /// </summary>
    private void Loop(IAnimatable target, DependencyProperty dp, AnimationTimeline anim, bool heavy = false)
    {
        _loops.Add((target, dp, anim, heavy));
        target.BeginAnimation(dp, anim);
    }

    /// <summary>
    /// BeginAnimation with null removes an animation so the property returns to its base value;
    /// passing the stored timeline again starts it anew.
    /// </summary>
    private void SetLoops(bool on)
    {
        foreach (var item in _loops)
            item.Target.BeginAnimation(item.Property, on && !(item.Heavy && _lite) ? item.Anim : null);
    }

    /// <summary>
    /// Logs when rendering is software-only (tier 0).
    /// </summary>
    private static void LogRenderTier()
    {
        if (RenderCapability.Tier >> 16 == 0) AppLog.Write("[MX-18]");
    }

    /// <summary>Scene clock in seconds: figures, names, chips and the stage timer
    /// all read this one value.</summary>
    private double _sceneClock;
    /// <summary>
    /// Whether OnFrame is currently subscribed to CompositionTarget.Rendering.
    /// </summary>
    private bool _framing;

    /// <summary>
    /// Sentinel meaning that no chip has been clicked.
    /// </summary>
    private const int NoClick = -1;
    private int _clicked = NoClick;

    /// <summary>
    /// Starts the cycle at zero, where class 4 is already 0.6 s into its turn (Delay −0.6), so a
    /// figure is nearly faded in on the first frame.
    /// </summary>
    private void StartTurns()
    {
        _sceneClock = 0.0;
        Render();
    }

    /// <summary>Subscribes to rendering only while there is a frame to paint; minimized
    /// and hidden cost zero wakeups instead of waking and returning early.</summary>
    private void SetFraming(bool on)
    {
        if (on == _framing) return;
        _framing = on;
        // Resetting _lastRender makes the first frame after subscribing advance by zero, so time
        // spent minimized or hidden never moves the clock.
        _lastRender = TimeSpan.MinValue;
        if (on) CompositionTarget.Rendering += OnFrame;
        else CompositionTarget.Rendering -= OnFrame;
    }

    /// <summary>One frame per render event: the clock integrates real elapsed time (capped
    /// after a stall, so a window opening after minutes in the tray does not leap a cycle)
    /// and renders once. Duplicate timestamps wake WPF without advancing anything.</summary>
    private void OnFrame(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        if (now == _lastRender) return;
        var dt = _lastRender == TimeSpan.MinValue ? 0.0 : (now - _lastRender).TotalSeconds;
        _lastRender = now;
        Advance(Math.Clamp(dt, 0, 10));
        Render();
    }

    private void Advance(double dt)
    {
        var walltime = DateTime.UtcNow;
        // An active click hold freezes the clock until its wall-clock deadline. When the deadline
        // passes, the click and its fade are cleared, and normal advancing resumes in the same
        // call.
        if (_holdUntil != DateTime.MinValue)
        {
            if (walltime < _holdUntil) return;
            _holdUntil = DateTime.MinValue;
            _clicked = NoClick;
            _clickFade = false;
        }
        var pending = !double.IsNaN(_holdAt);
        // Hover pause freezes the clock, except while a pending hold is still being reached, so a
        // clicked class always finishes fading in.
        if (_hoverPaused && !pending) return;
        var t = _sceneClock + dt;
        // Reaching the pending time clamps the clock exactly onto it, so the clicked class stops
        // at KeyMove (fully opaque); the 12-second wall-clock hold then begins.
        if (pending && t >= _holdAt)
        {
            _sceneClock = _holdAt;
            _holdAt = double.NaN;
            _holdUntil = walltime + HoldAfterClick;
            return;
        }
        _sceneClock = t;
    }

    private void Render()
    {
        if (!_motionOn) { RenderStill(); return; }
        // The fade for non-clicked classes runs on wall time over At(KeyMove) = 0.63 s, eased from
        // 0 at the click to 1 after 0.63 s. It is independent of the scene clock, which has just
        // jumped.
        var fade = _clickFade
            ? Ease.Ease(Math.Clamp((DateTime.UtcNow - _clickWall).TotalSeconds / At(KeyMove), 0, 1))
            : 0.0;
        var width = 0.0;
        for (var i = 0; i < 6; i++)
        {
            var pct = Pct(i, _sceneClock);
            double op, x, nameOp, nameY, hot, chip, bar;
            // During a click fade every other class moves from its snapshot toward the exit pose
            // of KOp and KX (opacity 0, x 12) and loses its chip highlight.
            if (_clickFade && i != _clicked)
            {
                var o = _snapOp[i];
                op = o * (1 - fade);
                x = _snapX[i] + (12 - _snapX[i]) * fade;
                nameOp = _snapName[i] * (1 - fade);
                nameY = 0; hot = 0; chip = 0.8; bar = 0;
            }
            else
            {
                // Otherwise every value comes from the keyframe tables at this class's pct, and
                // the name fades together with the figure.
                op = KeyAt(KOp, pct);
                x = KeyAt(KX, pct);
                nameOp = op;
                nameY = KeyAt(KNameY, pct);
                hot = KeyAt(KHot, pct);
                chip = KeyAt(KChip, pct);
                bar = KeyAt(KBar, pct);
            }
            SetFigure(i, op, x);
            SetName(i, nameOp, nameY);
            // A full chip timer bar is 56 px, the chip's width.
            SetChip(i, hot, chip, bar * 56);
            width = Math.Max(width, bar);
        }
        // The stage timer follows the fullest class bar, up to 120 px, and is written only when it
        // changes by more than 0.05 px.
        var px = width * 120;
        if (Math.Abs(px - _stageW) > 0.05) StageTimer.Width = _stageW = px;
    }

    /// <summary>
    /// In the still pose only _staticClass is visible and highlighted; every other class has its
    /// figure and name off and chip opacity 0.8, and both timers are empty.
    /// </summary>
    private void RenderStill()
    {
        for (var i = 0; i < 6; i++)
        {
            var on = i == _staticClass;
            SetFigure(i, on ? 1 : 0, 0);
            SetName(i, on ? 1 : 0, 0);
            SetChip(i, on ? 1 : 0, on ? 1 : 0.8, 0);
        }
        if (_stageW != 0) StageTimer.Width = _stageW = 0;
    }

    /// <summary>
    /// Writes only when a value moved past a small threshold (0.002 opacity, 0.02 px) from the
    /// cached last write, so an unchanged frame touches no dependency properties. The −1 start
    /// value of _figOp forces the first opacity write.
    /// </summary>
    private void SetFigure(int i, double op, double x)
    {
        if (Math.Abs(op - _figOp[i]) > 0.002)
        {
            _figOp[i] = op;
            // A near-zero figure is set Hidden, so it is not drawn but keeps its layout slot.
            var v = op > 0.002 ? Visibility.Visible : Visibility.Hidden;
            foreach (var fig in new[] { _front[i], _back[i] })
            {
                fig.Opacity = op;
                if (fig.Visibility != v) fig.Visibility = v;
            }
        }
        if (Math.Abs(x - _figX[i]) > 0.02)
        {
            // The back figure moves only 0.88 of the front's offset, the same ratio as its
            // breathing, so the back layer moves less than the front.
            _figX[i] = x;
            ((TranslateTransform)_front[i].RenderTransform).X = x;
            ((TranslateTransform)_back[i].RenderTransform).X = x * 0.88;
        }
    }

    private void SetName(int i, double op, double y)
    {
        // BuildFigures stores the host Grid in the shine TextBlock's Tag; opacity and vertical
        // offset go on the host so both text layers move together.
        var host = (FrameworkElement)_names[i].Tag;
        if (Math.Abs(op - _nameOp[i]) > 0.002)
        {
            _nameOp[i] = op;
            host.Opacity = op;
            var v = op > 0.002 ? Visibility.Visible : Visibility.Hidden;
            if (host.Visibility != v) host.Visibility = v;
        }
        if (Math.Abs(y - _nameY[i]) > 0.02)
        {
            _nameY[i] = y;
            ((TranslateTransform)host.RenderTransform).Y = y;
        }
    }

    /// <summary>
    /// _chipHover is set by the chips' mouse enter and leave handlers. The _snap arrays hold each
    /// class's figure opacity, x offset and name opacity as captured at a click.
    /// </summary>
    private readonly bool[] _chipHover = new bool[6];
    private readonly double[] _snapOp = new double[6], _snapX = new double[6], _snapName = new double[6];
    /// <summary>
    /// Last written values for the change-only setters; −1 places the opacity and width caches
    /// (here, in _chipOp and _chipW, and in _stageW) out of range so the first real value is always
    /// written.
    /// </summary>
    private readonly double[] _figOp = Enumerable.Repeat(-1.0, 6).ToArray(), _figX = Enumerable.Repeat(double.NaN, 6).ToArray();
    private readonly double[] _nameOp = Enumerable.Repeat(-1.0, 6).ToArray(), _nameY = Enumerable.Repeat(double.NaN, 6).ToArray();
    /// <summary>
    /// Last written ring and label colours. Their default is transparent black, which Mix never
    /// returns because its colours are opaque, so the first SetChip always writes.
    /// </summary>
    private readonly Color[] _ringC = new Color[6], _labelC = new Color[6];
    private readonly double[] _chipOp = Enumerable.Repeat(-1.0, 6).ToArray(), _chipW = Enumerable.Repeat(-1.0, 6).ToArray();
    private double _stageW = -1;

    private void SetChip(int i, double hot, double opacity, double timer)
    {
        // A hovered chip shows the hover colour only while it is less than half hot; otherwise its
        // ring blends from iron to ember by hot.
        var ring = _chipHover[i] && hot < 0.5 ? HoverC : Mix(IronC, EmberC, hot);
        // Changes the colour of the SolidColorBrush created in BuildRail in place instead of
        // replacing the brush.
        if (ring != _ringC[i]) { _ringC[i] = ring; ((SolidColorBrush)_rings[i].Background).Color = ring; }
        var label = Mix(LabelIdle, LabelHot, hot);
        if (label != _labelC[i]) { _labelC[i] = label; ((SolidColorBrush)_chipLabels[i].Foreground).Color = label; }
        if (Math.Abs(opacity - _chipOp[i]) > 0.002) _chips[i].Opacity = _chipOp[i] = opacity;
        if (Math.Abs(timer - _chipW[i]) > 0.05) _chipTimers[i].Width = _chipW[i] = timer;
    }

    /// <summary>
    /// Blends each channel linearly, rounds it and returns an opaque colour. Mix(IronC, EmberC,
    /// 0.5) gives R 58 + 197×0.5 = 156.5, which becomes 156 because Math.Round rounds halves to
    /// even, then G 75 and B 30.
    /// </summary>
    private static Color Mix(Color a, Color b, double k)
    {
        byte L(byte p, byte q) => (byte)Math.Round(p + (q - p) * k);
        return Color.FromRgb(L(a.R, b.R), L(a.G, b.G), L(a.B, b.B));
    }

    /// <summary>Clicking a chip rewinds the scene clock onto the same keyframe curve and
    /// holds that class on screen for 12 seconds.</summary>
    private void HoldClass(int i)
    {
        // With motion off, a click only switches the still class.
        if (!_motionOn) { _staticClass = i; Render(); AppLog.Write("[MX-15]"); return; }
        var pct = Pct(i, _sceneClock);
        // This branch is taken when the clicked class is already on screen and not yet fading out,
        // either as the current turn or as the class of an earlier click.
        if (pct < ShowEnd && (i == CurrentClass(_sceneClock) || _clicked == i))
        {
            // Still fading in: a hold is set pending at the clock time where this class reaches
            // KeyMove. At a phase of 0.3 s, the hold starts 0.63 − 0.3 = 0.33 s of scene time
            // later, and Advance then keeps it for 12 s.
            if (pct < KeyMove)
            {
                _holdAt = _sceneClock + At(KeyMove) - Phase(i, _sceneClock);
                _clicked = i; Render();
                AppLog.Write("[MX-15]");
                return;
            }
            // Already fully in: the 12-second wall-time hold starts now, and any pending hold is
            // cleared.
            _holdAt = double.NaN;
            _holdUntil = DateTime.UtcNow + HoldAfterClick;
            _clicked = i; Render();
            AppLog.Write("[MX-15]");
            return;
        }
        // Snapshots every figure before _sceneClock jumps. From here on, the other classes fade out from
        // these values on wall time instead of following their keyframes, which would snap them to
        // new positions.
        for (var j = 0; j < 6; j++)
        {
            _snapOp[j] = Math.Max(0, _figOp[j]);
            _snapX[j] = double.IsNaN(_figX[j]) ? 0 : _figX[j];
            _snapName[j] = Math.Max(0, _nameOp[j]);
        }
        // Bisection over the fade-in part of KOp (0 to 3.5%, where opacity only rises) finds the
        // pct whose opacity equals the clicked figure's current one, so the figure keeps fading in
        // from where it is. Its 24 halvings narrow 3.5% to about 2e-7%. A figure at 0 gives lo =
        // 0; a fully opaque one ends near 3.5.
        var lo = 0.0;
        var hi = KeyMove;
        for (var k = 0; k < 24; k++)
        {
            var mid = (lo + hi) / 2;
            if (KeyAt(KOp, mid) < _snapOp[i]) lo = mid; else hi = mid;
        }
        // Start of the clicked class's turn in the current 18-second cycle. The double modulo
        // keeps negative delays in range; for class 4, Delay is -0.6, which gives 17.4. The result
        // can be ahead of or behind _sceneClock, so the scene clock may jump backwards.
        var cycleStart = (((Delay(i) % Cycle) + Cycle) % Cycle) + Math.Floor(_sceneClock / Cycle) * Cycle;
        // The pending hold is the end of this class's fade-in, and any earlier wall-clock hold is
        // cancelled.
        _sceneClock = cycleStart + At(lo);
        _holdAt = cycleStart + At(KeyMove);
        _holdUntil = DateTime.MinValue;
        // Starts the wall-time fade of the other classes from their snapshots.
        _clickFade = true; _clickWall = DateTime.UtcNow;
        _clicked = i; Render();
        AppLog.Write("[MX-15]");
    }

    /// <summary>
    /// Pauses the rotation while the pointer is over the open stage: below the 96 px top band,
    /// outside the two news panels (x 896–1256, y 112–400 and 416–696) and the chip rail (x 16–88,
    /// y 104–680), and only while no settings or dialog are open. Coordinates are in Stage space.
    /// </summary>
    private void OnMouseMoveWorld(object? sender, MouseEventArgs e)
    {
        var p = e.GetPosition(Stage);
        var news = p.X is >= 896 and <= 1256 && ((p.Y is >= 112 and <= 400) || (p.Y is >= 416 and <= 696));
        var rail = p.X is >= 16 and <= 88 && p.Y is >= 104 and <= 680;
        SetHoverPaused(p.Y > 96 && !news && !rail && !_vm.IsSettingsOpen && !_vm.IsDialogOpen);
    }

    private void SetHoverPaused(bool paused) => _hoverPaused = paused;

    /// <summary>
    /// _lite is set at Loaded for software-only rendering; _newsBlurFx is the blur effect declared
    /// on NewsBlur.
    /// </summary>
    private bool _lite;
    private Effect? _newsBlurFx;

    /// <summary>
    /// Restores the live blur and rebuilds the brush, because WorldHost returns the world video
    /// once it is visible and the poster otherwise; an earlier brush may still point at the poster.
    /// </summary>
    private void NewsGlassLive()
    {
        NewsBlur.Effect = _newsBlurFx;
        NewsBlur.Fill = new VisualBrush(WorldHost())
        {
            Viewbox = new Rect(896, 112, 360, 288),
            ViewboxUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.Fill
        };
    }

    /// <summary>Frozen snapshot of the blurred poster, shown in the news glass while motion is off.</summary>
    private Brush? _newsStill;
    private void NewsGlassStill()
    {
        try
        {
            // Built once and cached: the poster crop under the panel is drawn with a clone of the
            // blur effect into a frozen 360x288 bitmap at 96 DPI.
            if (_newsStill is null)
            {
                var sq = new Rectangle { Width = 360, Height = 288, Fill = new ImageBrush(Poster.Source) { Viewbox = new Rect(896, 112, 360, 288), ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill }, Effect = _newsBlurFx?.Clone() };
                // The rectangle is not in the visual tree, so it needs an explicit Measure and
                // Arrange to have a size when rendered.
                sq.Measure(new Size(360, 288));
                sq.Arrange(new Rect(0, 0, 360, 288));
                var rtb = new RenderTargetBitmap(360, 288, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(sq);
                rtb.Freeze();
                _newsStill = new ImageBrush(rtb);
            }
            // The bitmap already contains the blur, so the live effect is removed; keeping it
            // would blur the image twice.
            NewsBlur.Effect = null;
            NewsBlur.Fill = _newsStill;
        }
        catch (Exception ex) { AppLog.Write("[MX-13]", ex); }
    }

    // ---- figures + rings + chips -------------------------------------------
    private void BuildFigures()
    {
        for (var i = 0; i < 6; i++)
        {
            var id = Classes[i].Id;
            _back[i] = Figure("fig_" + id + "_back", BackBob);
            _front[i] = Figure("fig_" + id + "_front", FrontBob);
            var name = new TextBlock
            {
                Text = Classes[i].Name, FontFamily = (FontFamily)FindResource("Lalezar"), FontSize = 52,
                Foreground = new SolidColorBrush(Color.FromRgb(243, 230, 208)),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                Opacity = 0, RenderTransform = new TranslateTransform(),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 24, ShadowDepth = 0, Opacity = 0.85 }
            };
            var shine = new TextBlock
            {
                Text = name.Text, FontFamily = name.FontFamily, FontSize = 52,
                Foreground = name.Foreground,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                Effect = new DropShadowEffect { Color = Color.FromRgb(255, 106, 26), BlurRadius = 12, ShadowDepth = 0, Opacity = 0.35 }
            };
            var host = new Grid { Opacity = 0, RenderTransform = new TranslateTransform() };
            host.Children.Add(name);
            host.Children.Add(shine);
            // Inside the host, the name layer stays fully opaque and untransformed; only the host
            // fades and moves.
            name.Opacity = 1;
            name.RenderTransform = Transform.Identity;
            NameHost.Children.Add(host);
            // _names keeps the shine layer, whose Tag points to the host for SetName.
            _names[i] = shine;
            _names[i].Tag = host;
        }
    }

    /// <summary>
    /// Builds one figure image that starts invisible and ignores hit testing, positions it by its
    /// scene key, and gives it the TranslateTransform that SetFigure drives.
    /// </summary>
    private static Image Figure(string key, Canvas parent)
    {
        var img = new Image { Source = Art(key + ".png"), Opacity = 0, RenderTransform = new TranslateTransform(), IsHitTestVisible = false };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        Place(img, key);
        parent.Children.Add(img);
        return img;
    }

    // ---- breathing ---------------------------------------------------------
    private void StartBreathing()
    {
        Breathe(FrontBob, 397, 1204, 1.0, TimeSpan.Zero);
        Breathe(BackBob, 302.27, 1086, 0.88, TimeSpan.FromSeconds(-1.6));
    }

    /// <summary>
    /// Shifts the canvas 3×k px left and back and scales it up by 1.6% around (ox, oy), both over 6
    /// s with ease-in-out, forever. All three loops are heavy, so the canvases stay still on lite
    /// rendering.
    /// </summary>
    private void Breathe(Canvas bob, double ox, double oy, double k, TimeSpan begin)
    {
        var shift = new TranslateTransform();
        var scale = new ScaleTransform(1, 1, ox, oy);
        bob.RenderTransform = new TransformGroup { Children = { shift, scale } };
        var dur = new Duration(TimeSpan.FromSeconds(6));
        var pos = new DoubleAnimationUsingKeyFrames { Duration = dur, RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
        pos.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        pos.KeyFrames.Add(new EasingDoubleKeyFrame(-3 * k, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3)), EaseInOut));
        pos.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(6)), EaseInOut));
        var size = new DoubleAnimationUsingKeyFrames { Duration = dur, RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
        size.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        size.KeyFrames.Add(new EasingDoubleKeyFrame(1.016, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3)), EaseInOut));
        size.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(6)), EaseInOut));
        Loop(shift, TranslateTransform.XProperty, pos, heavy: true);
        Loop(scale, ScaleTransform.ScaleXProperty, size, heavy: true);
        Loop(scale, ScaleTransform.ScaleYProperty, size, heavy: true);
    }

    // ---- rail --------------------------------------------------------------
    private void BuildRail()
    {
        for (var i = 0; i < 6; i++)
        {
            // The handlers capture this copy, so each one keeps its own chip index.
            var idx = i;
            var chip = new Grid { Width = 56, Height = 83, Cursor = Cursors.Hand, Background = Brushes.Transparent, Opacity = 0.8, ToolTip = Classes[i].Name };
            Canvas.SetTop(chip, i * 94.9);
            var ring = new ChamferBorder
            {
                Width = 56, Height = 56, Cut = 9, Padding = new Thickness(2),
                Background = new SolidColorBrush(IronC), VerticalAlignment = VerticalAlignment.Top
            };
            var disc = new ChamferBorder
            {
                Cut = 8,
                Background = new LinearGradientBrush(Color.FromRgb(42, 31, 24), Color.FromRgb(15, 11, 8), 90)
            };
            var icon = new Image { Source = Art("chip_" + Classes[i].Id + ".png"), Stretch = Stretch.Fill };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
            disc.Child = icon;
            ring.Child = disc;
            var label = new TextBlock
            {
                Text = Classes[i].Name, FontSize = 13, FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(LabelIdle),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 66, 0, 0),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 6, ShadowDepth = 1, Direction = 270, Opacity = 0.9 }
            };
            var timer = new Rectangle
            {
                Height = 3, Width = 0, HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 60, 0, 0),
                Fill = (Brush)FindResource("Ember"),
                Effect = new DropShadowEffect { Color = Color.FromRgb(255, 106, 26), BlurRadius = 6, ShadowDepth = 0, Opacity = 1 }
            };
            chip.Children.Add(ring);
            chip.Children.Add(timer);
            chip.Children.Add(label);
            // The click is marked handled so it does not bubble further. Hover re-renders at once,
            // so the ring colour updates even when no frames are running.
            chip.MouseLeftButtonUp += (_, e) => { e.Handled = true; HoldClass(idx); };
            chip.MouseEnter += (_, _) => { _chipHover[idx] = true; Render(); };
            chip.MouseLeave += (_, _) => { _chipHover[idx] = false; Render(); };
            Rail.Children.Add(chip);
            _chips[i] = chip; _rings[i] = ring; _chipLabels[i] = label; _chipTimers[i] = timer;
        }
    }

    // ---- clock -------------------------------------------------------------
    private static double KeyAt((double Key, double Value)[] keys, double pct)
    {
        for (var i = 1; i < keys.Length; i++)
        {
            if (pct > keys[i].Key) continue;
            var (p0, v0) = keys[i - 1];
            var (p1, v1) = keys[i];
            if (v0 == v1 || p1 <= p0) return v1;
            return v0 + (v1 - v0) * Ease.Ease((pct - p0) / (p1 - p0));
        }
        return keys[^1].Value;
    }

    /// <summary>
    /// Converts a percent of the cycle to seconds: At(3.5) = 18 × 3.5 / 100 = 0.63.
    /// </summary>
    private static double At(double pct) => Cycle * pct / 100;

    /// <summary>
    /// Rotation slot: class 4 is slot 0, class 5 slot 1, class 0 slot 2, and so on to class 3 at
    /// slot 5.
    /// </summary>
    private static int Rot(int i) => (i - RotStart + 6) % 6;

    /// <summary>
    /// Start of the class's turn in seconds, 0.6 s early: class 4 → −0.6, class 5 → 2.4, class 0 →
    /// 5.4.
    /// </summary>
    private static double Delay(int i) => Turn * Rot(i) - 0.6;

    /// <summary>
    /// Seconds into the class's own cycle, wrapped into 0..18 even when t − Delay is negative:
    /// class 3 (Delay 14.4) at t = 0 gives −14.4 + 18 = 3.6.
    /// </summary>
    private static double Phase(int i, double t) => ((t - Delay(i)) % Cycle + Cycle) % Cycle;

    /// <summary>
    /// The same phase as a percent of the cycle, the unit of the keyframe tables.
    /// </summary>
    private static double Pct(int i, double t) => 100 * Phase(i, t) / Cycle;

    /// <summary>
    /// Returns the class whose first 3 s of phase contain t, checking classes in index order; at t
    /// = 0 that is class 4, with phase 0.6.
    /// </summary>
    private int CurrentClass(double t)
    {
        for (var i = 0; i < 6; i++) if (Phase(i, t) < Turn) return i;
        return RotStart;
    }

    // ---- embers ------------------------------------------------------------
    private void BuildEmbers()
    {
        AddEmbers(BackEmbers, 18, 2, 3, 56, false);
        AddEmbers(FrontEmbers, 7, 5, 14, 60, true);
    }

    /// <summary>
    /// Places n embers with deterministic values from v = (i·37 + seed·11) mod 97, then loops each
    /// one rising 720 px with a sideways drift and a fade in and out. For the back layer, i = 0: v
    /// = 22, left = 3 + 21.34 = 24.34 → 24% → x 307.2, duration 8 + 1 = 9 s, delay −1 s, drift 6 −
    /// 35 = −29 px.
    /// </summary>
    private void AddEmbers(Canvas host, int n, int seed, int lo, int hi, bool front)
    {
        for (var i = 0; i < n; i++)
        {
            var v = (i * 37 + seed * 11) % 97;
            var left = lo + v * 0.97 % (hi - lo);
            var dur = 8 + v % 7;
            var delay = -(v * 3 % 13);
            var drift = (v * 13 % 70) - 35;
            var core = front ? 2.5 : 1.5;
            // The radial gradient has a solid core, then two fading halo stops, and is transparent
            // at radius core + 8.
            var radius = core + 2 + 6;
            var glow = new RadialGradientBrush();
            glow.GradientStops.Add(new GradientStop(Color.FromRgb(255, 192, 112), 0));
            glow.GradientStops.Add(new GradientStop(Color.FromRgb(255, 192, 112), core / radius));
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(192, 255, 120, 30), (core + 1) / radius));
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(112, 255, 120, 30), (core + 2.5) / radius));
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 120, 30), 1));
            glow.Freeze();
            var e = new Ellipse
            {
                Width = radius * 2, Height = radius * 2, Fill = glow, Opacity = 0,
                IsHitTestVisible = false, RenderTransform = new TranslateTransform()
            };
            // Offsetting by core − radius puts the ellipse centre core px right of the chosen x,
            // and starts that centre just below the bottom of the 720 px stage.
            Canvas.SetLeft(e, 1280 * Math.Round(left) / 100 + core - radius);
            Canvas.SetTop(e, 728 - core - radius);
            host.Children.Add(e);
            var tr = (TranslateTransform)e.RenderTransform;
            var inf = RepeatBehavior.Forever;
            // A negative BeginTime starts each ember part-way through its cycle, so the embers are
            // out of step from the first frame; these loops are not heavy.
            var begin = TimeSpan.FromSeconds(delay);
            var duration = new Duration(TimeSpan.FromSeconds(dur));
            Loop(tr, TranslateTransform.XProperty, new DoubleAnimation(0, drift, duration) { RepeatBehavior = inf, BeginTime = begin });
            Loop(tr, TranslateTransform.YProperty, new DoubleAnimation(0, -720, duration) { RepeatBehavior = inf, BeginTime = begin });
            Loop(e, OpacityProperty, new DoubleAnimationUsingKeyFrames
            {
                Duration = duration, RepeatBehavior = inf, BeginTime = begin,
                KeyFrames =
                {
                    new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)),
                    new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.08)),
                    new LinearDoubleKeyFrame(0.7, KeyTime.FromPercent(0.75)),
                    new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1))
                }
            });
        }
    }

    // ---- drifting smoke ----------------------------------------------------
    private void BuildSmoke()
    {
        AddDrift(DenseSmoke, 0, 460, 1280, 260, "smoke_900.png", 900, 260, 0, -900, 70, 0.5, 0.35);
        AddDrift(DenseSmoke, 0, 500, 1280, 220, "smoke_1200.png", 1200, 220, 300, 1500, 46, 0.38, 0.2);
        AddDrift(MidSmoke, 0, 40, 520, 260, "smoke_900.png", 900, 260, 0, -900, 70, 0.5, 0.35);
        AddDrift(MidSmoke, 0, 80, 520, 220, "smoke_1200.png", 1200, 220, 300, 1500, 46, 0.38, 0.2);
    }

    /// <summary>
    /// Fills a rectangle with a tiled smoke image and pans the tiles horizontally forever. Each pan
    /// spans exactly one tile width (0 to −900 for the 900 px tile, 300 to 1500 for the 1200 px
    /// tile), so each repeat starts where the last ended. The opacity mask keeps the band solid
    /// from the bottom up to solidTo and fades it to transparent at the top. The pan is a heavy
    /// loop.
    /// </summary>
    private void AddDrift(Canvas host, double x, double y, double w, double h, string tile, double tw, double th,
        double from, double to, double seconds, double opacity, double solidTo)
    {
        var pan = new TranslateTransform(from, 0);
        var fill = new ImageBrush(Art(tile))
        {
            TileMode = TileMode.Tile, Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Bottom,
            Viewport = new Rect(0, 0, tw, th), ViewportUnits = BrushMappingMode.Absolute,
            Transform = pan
        };
        var fade = new LinearGradientBrush { StartPoint = new Point(0, 1), EndPoint = new Point(0, 0) };
        fade.GradientStops.Add(new GradientStop(Colors.Black, 0));
        fade.GradientStops.Add(new GradientStop(Colors.Black, solidTo));
        fade.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 1));
        var rect = new Rectangle
        {
            Width = w, Height = h, Fill = fill, Opacity = opacity, OpacityMask = fade,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(rect, x);
        Canvas.SetTop(rect, y);
        host.Children.Add(rect);
        Loop(pan, TranslateTransform.XProperty, new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds)) { RepeatBehavior = RepeatBehavior.Forever }, heavy: true);
    }

    /// <summary>Pulsing ring around the server status dot.</summary>
    private void StartPing()
    {
        Ping.Stroke = new SolidColorBrush(Color.FromArgb(153, 76, 208, 125));
        var dur = TimeSpan.FromSeconds(2);
        var ease = new CubicBezierEase { X1 = 0.0, Y1 = 0.0, X2 = 0.58, Y2 = 1.0 };
        // Over 2 s the ring grows from 0.6 to 1.6 scale while fading from 1 to 0; these loops are
        // not heavy, so they also run on lite rendering.
        var grow = new DoubleAnimation(0.6, 1.6, dur) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease };
        Loop(PingScale, ScaleTransform.ScaleXProperty, grow);
        Loop(PingScale, ScaleTransform.ScaleYProperty, grow);
        Loop(Ping, OpacityProperty, new DoubleAnimation(1, 0, dur) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
    }

    /// <summary>Pulses the glow inside the play button's template. The template parts exist
    /// only once the button has loaded, so this runs from its Loaded event and only once.</summary>
    private void StartPlateGlow()
    {
        // Returns early if a glow loop is already registered, so a second Loaded adds no
        // duplicate.
        if (_loops.Any(l => l.Target is Image { Name: "GlowB" })) return;
        if (Plate.Template?.FindName("GlowB", Plate) is not Image glow) return;
        var dur = TimeSpan.FromSeconds(4.5);
        var loop = new DoubleAnimationUsingKeyFrames { Duration = dur, RepeatBehavior = RepeatBehavior.Forever };
        loop.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        loop.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.25)), EaseInOut));
        loop.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.5)), EaseInOut));
        Loop(glow, OpacityProperty, loop);
        // SetLoops may have stopped the other loops before this one existed, so this one is
        // stopped too when motion is already off.
        if (_started && !_motionOn) glow.BeginAnimation(OpacityProperty, null);
    }

    /// <summary>Server status dot: green online, amber maintenance, grey checking, red otherwise.
    /// The ping ring shows only while online and with motion on.</summary>
    private void UpdateServerDot()
    {
        var (color, ping) = _vm.ServerState switch
        {
            ServerState.Online => (Color.FromRgb(76, 208, 125), true),
            ServerState.Maintenance => (Color.FromRgb(255, 181, 71), false),
            ServerState.Checking => (Color.FromRgb(138, 124, 110), false),
            _ => (Color.FromRgb(224, 86, 63), false)
        };
        Dot.Fill = new SolidColorBrush(color);
        Ping.Visibility = ping && _motionOn ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>
    /// BarMode "done" shows only BarDone, "run" shows the track with its fill, and any other mode
    /// shows the empty track. Progress is clamped to 0..100, so 45 gives a fill of 320 × 45 / 100 =
    /// 144 px.
    /// </summary>
    private void UpdateBar()
    {
        BarTrack.Visibility = _vm.BarMode == "done" ? Visibility.Collapsed : Visibility.Visible;
        BarDone.Visibility = _vm.BarMode == "done" ? Visibility.Visible : Visibility.Collapsed;
        BarFill.Visibility = _vm.BarMode == "run" ? Visibility.Visible : Visibility.Collapsed;
        BarFill.Width = 320 * Math.Clamp(_vm.Progress, 0, 100) / 100;
    }

    // ---- view model --------------------------------------------------------
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.ServerState):
                UpdateServerDot();
                break;
            case nameof(MainViewModel.Progress):
            case nameof(MainViewModel.BarMode):
                UpdateBar();
                break;
            case nameof(MainViewModel.IsGameRunning):
                UpdateWorldPlayback();
                break;
            case nameof(MainViewModel.MotionEnabled):
                SetMotion(_vm.MotionEnabled);
                break;
            case nameof(MainViewModel.IsSettingsOpen):
                if (!_vm.IsSettingsOpen) break;
                // Scrolls once the opened settings panel has laid out, at Background priority.
                Dispatcher.BeginInvoke(() =>
                {
                    if (_vm.SelectedResolution is not null)
                        ResolutionListBox.ScrollIntoView(_vm.SelectedResolution);
                }, DispatcherPriority.Background);
                break;
            case nameof(MainViewModel.IsDialogOpen):
                if (!_vm.IsDialogOpen) break;
                // Focuses the dialog's primary button once input can be handled.
                Dispatcher.BeginInvoke(() => DialogPrimary.Focus(), DispatcherPriority.Input);
                break;
            case nameof(MainViewModel.IsSignInOpen):
                // The password box is cleared whenever sign-in opens or closes, so no password
                // carries over.
                SignInPassword.Clear();
                if (_vm.IsSignInOpen) FocusSignIn();
                break;
        }
    }

    // ---- preview hooks -----------------------------------------------------
    internal static bool PreviewMode { get; set; }

    /// <summary>Freezes the scene on one class with every loop stopped.</summary>
    internal void PreviewStatic(int cls)
    {
        SetFraming(false);
        _clickFade = false;
        _clicked = NoClick;
        for (var i = 0; i < 6; i++)
        {
            // Writes the still pose directly, without changing _staticClass or the motion setting.
            SetFigure(i, i == cls ? 1 : 0, 0);
            SetName(i, i == cls ? 1 : 0, 0);
            SetChip(i, i == cls ? 1 : 0, i == cls ? 1 : 0.8, 0);
        }
        StageTimer.Width = _stageW = 0;
        SetLoops(false);
        // Embers and the ping ring are hidden as well, so the frozen frame shows none of them.
        BackEmbers.Visibility = FrontEmbers.Visibility = Visibility.Hidden;
        Ping.Visibility = Visibility.Hidden;
    }

    /// <summary>Drive the production clock directly; no waiting, no clicks.</summary>
    internal void PreviewClock(double t)
    {
        // Framing stops and all click state is cleared, so the clock stays at t and only the
        // keyframes decide the pose; with motion off, Render draws the still pose instead.
        SetFraming(false);
        _clickFade = false;
        _clicked = NoClick;
        _holdAt = double.NaN;
        _holdUntil = DateTime.MinValue;
        _sceneClock = t;
        Render();
    }

    /// <summary>
    /// Reports the cached opacities, with the −1 start value shown as 0.
    /// </summary>
    internal double[] PreviewFigureOpacity() => _figOp.Select(v => Math.Max(0, v)).ToArray();
    /// <summary>
    /// A ring counts as hot when its red is above 160 and its green below 144; ember passes, the
    /// hover colour (green 181) does not.
    /// </summary>
    internal (double Name, bool Ring)[] PreviewNameAndChips() =>
        Enumerable.Range(0, 6).Select(i => (Math.Max(0, _nameOp[i]), _ringC[i].R > 160 && _ringC[i].G < 144)).ToArray();
    /// <summary>The popup's real child, retained after it closes, so previews report the tree
    /// the user actually opens.</summary>
    internal FrameworkElement? PreviewAccountMenu() => AccountMenu.Child as FrameworkElement;
    /// <summary>
    /// Scales the content without refitting or recentring the window.
    /// </summary>
    internal void PreviewScale(double s) => RootScale.ScaleX = RootScale.ScaleY = s;

    private void OnDragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// _allowClose lets the second Close, called back by the view model, through; _hoverPaused
    /// freezes the clock in Advance; _started becomes true once Loaded has set up the scene.
    /// </summary>
    private bool _allowClose;
    private bool _hoverPaused;
    private bool _started;

    /// <summary>
    /// Asks the view model whether the window may close now, and cancels the close if it refuses.
    /// The callback handed to it sets _allowClose and closes again, so that pass skips this check.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_allowClose) return;
        if (!_vm.CanCloseNow(() =>
        {
            _allowClose = true;
            Close();
        }))
            e.Cancel = true;
    }

    private void OnSettingsScrim(object sender, MouseButtonEventArgs e) => _vm.IsSettingsOpen = false;

    private void OnSignInSubmit(object sender, RoutedEventArgs e) => SubmitSignIn();

    /// <summary>
    /// Reads the password and clears the box before the asynchronous submit; if the form is still
    /// open afterwards, focus returns to the password box.
    /// </summary>
    private async void SubmitSignIn()
    {
        var password = SignInPassword.Password;
        SignInPassword.Clear();
        await _vm.SubmitSignInAsync(password);
        if (_vm.IsSignInOpen) SignInPassword.Focus();
    }

    /// <summary>
    /// Posted at Input priority, it checks that the form is still open, then focuses the name box
    /// when no name is filled in and the password box otherwise.
    /// </summary>
    private void FocusSignIn()
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (!_vm.IsSignInOpen) return;
            if (string.IsNullOrEmpty(_vm.SignInName)) SignInNameBox.Focus();
            else SignInPassword.Focus();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Shows the placeholder hint only for an empty password; SecurePassword gives a copy, disposed
    /// here, and only its length is read.
    /// </summary>
    private void OnSignInPasswordChanged(object sender, RoutedEventArgs e)
    {
        using var password = SignInPassword.SecurePassword;
        SignInPasswordHint.Visibility = password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Escape closes the topmost open layer in this order: dialog, account menu, settings, then
    /// sign-in when it can be cancelled. The key is consumed only when a layer was closed.
    /// CloseDialog gets true unless the dialog has a secondary action, including when no dialog
    /// object exists.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (_vm.IsDialogOpen)
            {
                _vm.CloseDialog(_vm.Dialog?.HasSecondary != true);
                e.Handled = true;
            }
            else if (_vm.IsAccountMenuOpen)
            {
                _vm.IsAccountMenuOpen = false;
                e.Handled = true;
            }
            else if (_vm.IsSettingsOpen)
            {
                _vm.IsSettingsOpen = false;
                e.Handled = true;
            }
            else if (_vm.CanCancelSignIn)
            {
                _vm.CloseSignInCommand.Execute(null);
                e.Handled = true;
            }
            return;
        }

        // Enter is ignored while a dialog or settings is open. It submits sign-in when focus is
        // inside the form, and otherwise runs Play if that command can execute.
        if (e.Key != Key.Enter || _vm.IsDialogOpen || _vm.IsSettingsOpen) return;
        if (_vm.IsSignInOpen && SignInForm.IsKeyboardFocusWithin)
        {
            SubmitSignIn();
            e.Handled = true;
        }
        else if (_vm.PlayCommand.CanExecute(null))
        {
            _vm.PlayCommand.Execute(null);
            e.Handled = true;
        }
    }

    // ---- scene data --------------------------------------------------------
    private static readonly (string Id, string Name)[] Classes =
    [
        ("fighter", "مبارز"),
        ("cleric", "عطار"),
        ("archer", "صياد"),
        ("mage", "كوبرا"),
        ("joker", "نينجا"),
        ("crusader", "ضرغام")
    ];

    /// <summary>
    /// How long a clicked class stays on screen, in wall time. Ease drives the keyframe blends and
    /// the click fade; EaseInOut drives the breathing and the plate glow.
    /// </summary>
    private static readonly TimeSpan HoldAfterClick = TimeSpan.FromSeconds(12);
    private static readonly IEasingFunction Ease = new CubicBezierEase { X1 = 0.25, Y1 = 0.1, X2 = 0.25, Y2 = 1 };
    private static readonly IEasingFunction EaseInOut = new CubicBezierEase();

    /// <summary>
    /// Ring colours: iron when idle and ember when hot, blended by SetChip, with HoverC on hover;
    /// the labels blend between LabelIdle and LabelHot the same way.
    /// </summary>
    private static readonly Color EmberC = Color.FromRgb(255, 106, 26);
    private static readonly Color IronC = Color.FromRgb(58, 44, 34);
    private static readonly Color HoverC = Color.FromRgb(255, 181, 71);
    private static readonly Color LabelHot = Color.FromRgb(255, 181, 71);
    private static readonly Color LabelIdle = Color.FromRgb(230, 217, 200);

    /// <summary>
    /// Keys are in percent of the 18 s cycle, and a turn is 16.67% (3 s). The figure fades in over
    /// 0–3.5% (0.63 s), holds to 14% (2.52 s) and is gone by 17.5% (3.15 s), overlapping the next
    /// class, which starts fading in at 16.67%. KX slides it from −14 px to 0, then out to 12.
    /// </summary>
    private static readonly (double Key, double Value)[] KOp = [(0, 0), (3.5, 1), (14, 1), (17.5, 0), (100, 0)];
    private static readonly (double Key, double Value)[] KX = [(0, -14), (3.5, 0), (14, 0), (17.5, 12), (100, 0)];
    /// <summary>
    /// The name rises 8 px into place while fading in.
    /// </summary>
    private static readonly (double Key, double Value)[] KNameY = [(0, 8), (3.5, 0), (100, 0)];
    /// <summary>
    /// The chip stays hot and fully opaque until 14.5%, then cools to idle and 0.8 opacity by 17%.
    /// </summary>
    private static readonly (double Key, double Value)[] KHot = [(0, 1), (14.5, 1), (17, 0), (100, 0)];
    private static readonly (double Key, double Value)[] KChip = [(0, 1), (14.5, 1), (17, 0.8), (100, 0.8)];
    /// <summary>
    /// The timer bar fills over 16.6% of the cycle (about 2.99 s, nearly one turn) and drops to
    /// empty at 16.7%.
    /// </summary>
    private static readonly (double Key, double Value)[] KBar = [(0, 0), (16.6, 1), (16.7, 0), (100, 0)];
}
