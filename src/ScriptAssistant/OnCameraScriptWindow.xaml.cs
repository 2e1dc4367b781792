/*
 * Shows a presentation's per-slide scripts as a scrolling, semi-transparent strip that can sit
 * over a fullscreen slideshow without taking focus and can be hidden from screen capture. The
 * constructor builds one heading and one word-split text block per slide. OnLoad sizes and places
 * the window, sets capture exclusion, the no-activate style and global hotkeys, then caches block
 * geometry. A single DispatcherTimer drives either manual pixel-per-second scrolling or, in voice
 * mode, a paced greying of spoken words with smooth follow scrolling. Slide lookup, jumping and
 * voice scrolling all read the cached block tops; closing frees hotkeys and saves speed and
 * bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using ScriptAssistant.Account;
using ScriptAssistant.Documents;
using ScriptAssistant.Properties;
using Utilities;
using FrameworkElement = System.Windows.FrameworkElement;
using MessageBox = System.Windows.MessageBox;

namespace ScriptAssistant
{
    public partial class OnCameraScriptWindow : Window, ICaptureHidden
    {
        // SetWindowDisplayAffinity flag.
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

        // The control strip must not steal foreground from fullscreen
        // PowerPoint (which drops out of slideshow mode when it loses focus).
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// OR'd into the extended window style in OnLoad so that clicking the strip does not
        /// activate it.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// Sent with HTCAPTION from OnHandleDrag so the system runs its own window-move loop, as if
        /// the title bar had been pressed.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private const int HTCAPTION = 2;
        /// <summary>
        /// MOD_NOREPEAT stops auto-repeat from firing a hotkey again while the key is held, so one
        /// press toggles Play or voice only once.
        /// </summary>
        private const uint MOD_NOREPEAT = 0x4000;

        // Strip hotkeys. RegisterHotKey needs no foreground window.
        private const uint MOD_CONTROL = 0x0002;
        private const uint VK_F6 = 0x75;
        private const uint VK_F7 = 0x76;
        private const uint VK_F8 = 0x77;
        private const uint VK_F9 = 0x78;
        private const uint VK_F10 = 0x79;
        private const uint VK_UP = 0x26;
        private const uint VK_DOWN = 0x28;
        /// <summary>
        /// Hotkey ids passed to RegisterHotKey; HwndHook maps the WM_HOTKEY wParam back to an
        /// action by these values, so they must stay distinct.
        /// </summary>
        private const int HK_PLAY = 1;
        private const int HK_SLOWER = 2;
        private const int HK_FASTER = 3;
        private const int HK_VOICE = 4;   // F7
        private const int HK_EDIT = 5;    // F6
        private const int HK_READ_UP = 6;   // Ctrl+Up
        private const int HK_READ_DOWN = 7; // Ctrl+Down

        private readonly PresentationScript _script;
        private readonly System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Timer interval, also used by OnTick to turn pixels per second into pixels per tick, e.g.
        /// 60 px/s * 30 / 1000 = 1.8 px per tick.
        /// </summary>
        private const int TickMs = 30;

        private bool _playing;
        private double _speed;          // pixels per second (manual mode)
        /// <summary>
        /// Sub-pixel scroll remainder carried between ticks so slow speeds still move: at 5 px/s
        /// each tick adds 0.15, so one whole pixel is scrolled about every seventh tick.
        /// </summary>
        private double _fraction;
        private IntPtr _hwnd;
        private HwndSource _hwndSource;
        private bool _captureExcluded;
        private VoiceTracker _voice;      // created when VoiceSync first starts
        private bool _voiceMode;          // true = voice-led display
        /// <summary>
        /// _wordRuns and _wordTexts are parallel lists: index i in both is the same word across all
        /// slides, and that global index is what VoiceTracker reports and what WordBlock.Start and
        /// Count refer to.
        /// </summary>
        private readonly List<Run> _wordRuns = new List<Run>();
        private readonly List<string> _wordTexts = new List<string>();
        /// <summary>
        /// These three use -1 for nothing spoken; _greyPos creeps toward _greyTarget each tick, and
        /// _spokenUpTo is the highest whole index already painted.
        /// </summary>
        private int _spokenUpTo = -1;     // highest colored word index
        private int _greyTarget = -1;     // spoken: will go grey when reached
        private double _greyPos = -1;     // spoken position (fractional)
        private double _voiceReadingAdjust; // manual reading-line tuning
        private Brush _spokenBrush;
        private Brush _normalBrush;
        /// <summary>
        /// -1 means no follow target, so OnTick leaves the scroll position alone.
        /// </summary>
        private double _voiceTargetOffset = -1; // smooth-follow target

        // Geometry of the per-slide word blocks, refreshed when the content layout
        // is finalised (Loaded/edit/resize) so the merged scroll tick doesn't
        // have to re-measure (GetCharacterRect walks a TextPointer per word).
        private sealed class WordBlock { public TextBlock Tb; public int Start, Count; public double Top, Height; }
        /// <summary>
        /// One entry per slide in slide order, so a position in this list is the slide index used
        /// by JumpToSlide and CurrentSlideIndex.
        /// </summary>
        private readonly List<WordBlock> _wordBlocks = new List<WordBlock>();

        private bool _startedShow;       // we launched this session's PowerPoint slideshow

        // On-camera pacing meter (the same PacingMeter the Present preview uses)
        // for the slide at the viewport's reading line.
        private PacingMeter _pacing;

        // Minimize-to-pill. The main layout lives in MainContent; minimizing hides it,
        // shrinks the strip to its own size, and shows the Play/Resume handle over the slideshow.
        private double _restoreWidth, _restoreHeight, _restoreLeft, _restoreTop;
        /// <summary>
        /// Guards SetMinimized against repeated calls, so the saved restore bounds are not
        /// overwritten with the pill's size.
        /// </summary>
        private bool _minimized;

        /// <summary>
        /// Return values of these imports are ignored at every call, so a failed hotkey
        /// registration, such as a key already taken by another program, just leaves that shortcut
        /// inactive.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// True only when OnLoad's capture exclusion succeeded; it stays false before load and when
        /// reveal-for-recording is set.
        /// </summary>
        public bool IsCaptureHidden { get { return _captureExcluded; } }

        /// <summary>
        /// Content is built before the window loads, so the word runs already exist for StartVoice
        /// and the geometry pass; the timer is created stopped and only Play or voice mode starts
        /// it.
        /// </summary>
        public OnCameraScriptWindow(PresentationScript script)
        {
            _script = script;
            InitializeComponent();
            // The saved speed is clamped to the same 5–400 px/s range that ChangeSpeed enforces.
            _speed = Clamp(Settings.Default.Present_OnCameraSpeed, 5, 400);
            BuildContent();
            _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(TickMs) };
            _timer.Tick += OnTick;
            Closing += OnClosing;
        }

        /// <summary>
        /// Appends a heading and a text block per slide to ContentPanel, and RichWordRunBuilder
        /// appends each slide's words to _wordRuns and _wordTexts; callers must clear those lists
        /// first, as RebuildContent does, or indices would double up.
        /// </summary>
        private void BuildContent()
        {
            var family = new FontFamily(Settings.Default.Present_OnCameraFont);
            double size = Math.Max(12, Settings.Default.Present_OnCameraFontSize);
            var textBrush = new SolidColorBrush(Settings.Default.Present_OnCameraFontColor.ToMediaColor());
            var heading = "#F58220".ToMediaBrush();

            _normalBrush = textBrush;
            _spokenBrush = new SolidColorBrush(Settings.Default.Present_VoiceSpokenColor.ToMediaColor());

            var scripts = _script.SlideScripts;
            for (int i = 0; i < scripts.Count; i++)
            {
                // Slide strip heading(s) between slides — the strip is where you glance mid-show.
                ContentPanel.Children.Add(new TextBlock
                {
                    Text = scripts[i].HeaderPlainText,
                    FontFamily = new FontFamily("Poppins"),
                    FontSize = Math.Max(11, size * 0.55),
                    FontWeight = FontWeights.SemiBold,
                    Foreground = heading,
                    Margin = new Thickness(0, i == 0 ? 0 : 22, 0, 6)
                });

                // Line height is fixed at 1.35 times the font size; OnLoad's default window height
                // uses the same factor to fit the configured line count.
                var tb = new TextBlock
                {
                    FontFamily = family,
                    FontSize = size,
                    Foreground = textBrush,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = size * 1.35,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                };
                // firstWord records where this slide's words begin in the global lists; Count is
                // how many the builder appended.
                int firstWord = _wordRuns.Count;
                var builder = new RichWordRunBuilder(tb, _wordRuns, _wordTexts, size, true);
                scripts[i].ScriptText?.Write(builder);
                // An empty slide gets a placeholder Run that is not added to _wordRuns, so its
                // WordBlock has Count 0 and no voice index ever falls into it.
                if (_wordRuns.Count == firstWord)
                    tb.Inlines.Add(new Run("(no script)"));
                ContentPanel.Children.Add(tb);
                _wordBlocks.Add(new WordBlock { Tb = tb, Start = firstWord, Count = _wordRuns.Count - firstWord });
            }
        }

        /// <summary>
        /// Runs once the window is loaded, because the HWND and the laid-out sizes it needs do not
        /// exist earlier.
        /// </summary>
        private void OnLoad(object sender, RoutedEventArgs e)
        {
            // The pacing meter rides on top of the Present pill (top-right of the strip),
            // matching the Present window, so it's readable over the fullscreen slideshow.
            _pacing = PacingMeter.TryAttach(RootHost, _script, () => LastSlideIndex,
                System.Windows.HorizontalAlignment.Right, new Thickness(0, 28, 6, 0));
            double fontSize = Math.Max(12, Settings.Default.Present_OnCameraFontSize);
            int lines = Math.Max(1, Math.Min(24, Settings.Default.Present_OnCameraLines));
            Width = Math.Max(320, Settings.Default.Present_OnCameraWidth);
            int savedH = Settings.Default.Present_OnCameraHeight;
            // Without a saved height, the height fits the configured line count, e.g. font 24 and
            // 5 lines give 26 + 5 * 32.4 + 18 = 206.
            Height = savedH > 0 ? Math.Max(120, savedH) : 26 + lines * (fontSize * 1.35) + 18;

            int savedLeft = Settings.Default.Present_OnCameraLeft;
            int savedTop = Settings.Default.Present_OnCameraTop;
            // The saved position is used only when both coordinates are non-negative and the
            // rectangle is visible on some screen; otherwise the strip is centred horizontally on
            // the primary screen near the top.
            if (savedLeft >= 0 && savedTop >= 0
                && MonitorHelper.IsRectVisibleOnAnyScreen(new Rect(savedLeft, savedTop, Width, Height)))
            {
                Left = savedLeft;
                Top = savedTop;
            }
            else
            {
                Left = Math.Max(0, (SystemParameters.PrimaryScreenWidth - Width) / 2);
                Top = 45;
            }

            // The opacity percent is clamped to 20–100 and scaled to an alpha byte, e.g. 60% gives
            // 60 * 255 / 100 = 153 by integer division.
            int opacityPct = Math.Max(20, Math.Min(100, Settings.Default.Present_OnCameraBackgroundOpacity));
            var bg = Settings.Default.Present_OnCameraBackgroundColor.ToMediaColor();
            StripRoot.Background = new SolidColorBrush(
                Color.FromArgb((byte)(opacityPct * 255 / 100), bg.R, bg.G, bg.B));

            // WindowInteropHelper only has a handle once the window exists, so the handle is read
            // here rather than in the constructor.
            _hwnd = new WindowInteropHelper(this).Handle;
            // Hide the strip from screen recording unless revealing it for recording.
            if (!CaptureGuard.RevealForRecording)
            {
                _captureExcluded = CaptureGuard.TryHideFromCapture(_hwnd);
                if (_captureExcluded) CaptureGuard.EnsureToolTipExclusion();
                else CaptureGuard.WarnHideFailed(this);
            }
            // Don't steal foreground from the slideshow (hotkeys work without focus).
            SetWindowLong(_hwnd, GWL_EXSTYLE, GetWindowLong(_hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
            // The hook lets HwndHook receive WM_HOTKEY messages, which WPF does not raise as
            // events.
            _hwndSource = HwndSource.FromHwnd(_hwnd);
            _hwndSource?.AddHook(HwndHook);
            // Registered with the same id and key pairs that SetStripHotkeys and OnClosing
            // unregister.
            RegisterHotKey(_hwnd, HK_PLAY, MOD_NOREPEAT, VK_F8);
            RegisterHotKey(_hwnd, HK_SLOWER, MOD_NOREPEAT, VK_F9);
            RegisterHotKey(_hwnd, HK_FASTER, MOD_NOREPEAT, VK_F10);
            RegisterHotKey(_hwnd, HK_VOICE, MOD_NOREPEAT, VK_F7);   // F6/F7 echo the shortcuts shown on the buttons
            RegisterHotKey(_hwnd, HK_EDIT, MOD_NOREPEAT, VK_F6);
            RegisterHotKey(_hwnd, HK_READ_UP, MOD_NOREPEAT | MOD_CONTROL, VK_UP);
            RegisterHotKey(_hwnd, HK_READ_DOWN, MOD_NOREPEAT | MOD_CONTROL, VK_DOWN);
            UpdateSpeedText();

            // Deferred to Loaded priority so the first layout pass has given the blocks real
            // positions before they are measured and the start slide is scrolled to.
            Dispatcher.InvokeAsync(() =>
            {
                CacheBlockGeometry();
                if (StartSlideIndex > 0) JumpToSlide(StartSlideIndex);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // ---- timing ----
        // One merged 30 ms tick drives both modes: in voice mode it advances
        // the grey/colour display and steers the scroll; otherwise (when
        // playing) it runs the manual px/sec smooth scroll.
        private void OnTick(object sender, EventArgs e)
        {
            try
            {
                if (_voiceMode)
                {
                    AdvanceVoiceDisplay();
                    // Each tick moves a fixed fraction of the remaining distance, e.g. smoothing
                    // 0.2 with a 100 px gap moves 20, then 16, then 12.8, easing in and stopping
                    // within half a pixel.
                    if (_voiceTargetOffset >= 0)
                    {
                        double cur = Scroller.VerticalOffset;
                        double diff = _voiceTargetOffset - cur;
                        if (Math.Abs(diff) > 0.5)
                            Scroller.ScrollToVerticalOffset(cur + diff *
                                Clamp(Settings.Default.VoiceSync_FollowSmoothing, 0.05, 0.5));
                    }
                    return;
                }
                // In manual mode nothing happens unless playing, even though the timer may still
                // be running for voice mode.
                if (!_playing) return;
                _fraction += _speed * TickMs / 1000.0;
                // Only whole pixels are scrolled; the remainder stays in _fraction for the next
                // tick.
                int whole = (int)_fraction;
                if (whole >= 1)
                {
                    _fraction -= whole;
                    double target = Math.Min(Scroller.VerticalOffset + whole, Scroller.ScrollableHeight);
                    Scroller.ScrollToVerticalOffset(target);
                    // Reaching the bottom, within half a pixel, stops Play, which also stops the
                    // timer when voice mode is off.
                    if (target >= Scroller.ScrollableHeight - 0.5)
                        SetPlaying(false);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so the timer keeps ticking after one
                // failed tick.
                Logger.Default.Write(ex, "On-camera scroll tick");
            }
        }

        private void SetPlaying(bool playing)
        {
            _playing = playing;
            // The timer is shared with voice mode, so it keeps running while voice mode is on.
            if (_playing) _timer.Start(); else if (!_voiceMode) _timer.Stop();
            // The button glyph follows the new state whether the change came from the button, a
            // hotkey or a key.
            PlayButton.Content = _playing ? "⏸" : "▶";
        }

        private void ChangeSpeed(int delta)
        {
            // Speed moves by the given step and stays within 5–400, so +5 at 400 stays 400.
            _speed = Clamp(_speed + delta, 5, 400);
            UpdateSpeedText();
        }

        private void UpdateSpeedText()
        {
            SpeedText.Text = ((int)_speed).ToString();
        }

        /// <summary>
        /// Scrolls by a fixed amount clamped to 0..ScrollableHeight; only the arrow keys use it,
        /// and only outside voice mode.
        /// </summary>
        private void Nudge(double deltaPx)
        {
            Scroller.ScrollToVerticalOffset(
                Math.Max(0, Math.Min(Scroller.VerticalOffset + deltaPx, Scroller.ScrollableHeight)));
        }

        // ---- buttons ----
        private void OnPlayPause(object sender, RoutedEventArgs e) { SetPlaying(!_playing); }
        private void OnFaster(object sender, RoutedEventArgs e) { ChangeSpeed(+5); }
        private void OnSlower(object sender, RoutedEventArgs e) { ChangeSpeed(-5); }
        private void OnClose(object sender, RoutedEventArgs e) { Close(); }

        // ---- minimize / restore ----
        private void OnMinimize(object sender, RoutedEventArgs e) { SetMinimized(true); }
        private void OnRestore(object sender, RoutedEventArgs e) { SetMinimized(false); }

        /// <summary>
        /// Minimizing saves the bounds, swaps MainContent for MiniPill and sizes the window to the
        /// pill; restoring switches back to manual sizing before reapplying the saved bounds,
        /// because SizeToContent would otherwise override them.
        /// </summary>
        private void SetMinimized(bool minimize)
        {
            if (minimize == _minimized) return;
            _minimized = minimize;
            if (minimize)
            {
                _restoreWidth = Width; _restoreHeight = Height; _restoreLeft = Left; _restoreTop = Top;
                MainContent.Visibility = Visibility.Collapsed;
                MiniPill.Visibility = Visibility.Visible;
                // Min sizes are zeroed so the window can shrink below its normal minimum to fit
                // the pill.
                MinWidth = 0; MinHeight = 0;
                // Shrink to the Play/Resume pill.
                SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
                // Forces layout now so parking uses the pill's real size.
                UpdateLayout();
                // Park the pill in the presentation monitor's top-center.
                CaptureGuard.ParkPillTopCenter(this);
            }
            else
            {
                SizeToContent = System.Windows.SizeToContent.Manual;
                MiniPill.Visibility = Visibility.Collapsed;
                MainContent.Visibility = Visibility.Visible;
                Width = _restoreWidth; Height = _restoreHeight; Left = _restoreLeft; Top = _restoreTop;
            }
        }

        /// <summary>
        /// Drags the strip by a handle: releasing mouse capture and sending a caption click hands
        /// the move to the system, which works even though the window never activates.
        /// </summary>
        private void OnHandleDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed) return;
            // The handle is fetched here as well, in case a drag arrives before OnLoad has set it.
            if (_hwnd == IntPtr.Zero) _hwnd = new WindowInteropHelper(this).Handle;
            ReleaseCapture();
            SendMessage(_hwnd, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }

        /// <summary>
        /// Hotkeys arrive as WM_HOTKEY with the registered id in wParam; every other message passes
        /// through unhandled with a zero result.
        /// </summary>
        private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY)
            {
                int id = wParam.ToInt32();
                if (id == HK_PLAY) { SetPlaying(!_playing); handled = true; }
                else if (id == HK_SLOWER) { ChangeSpeed(-5); handled = true; }
                else if (id == HK_FASTER) { ChangeSpeed(+5); handled = true; }
                else if (id == HK_VOICE) { ToggleVoice(); handled = true; }
                else if (id == HK_EDIT) { EditCurrentSlide(); handled = true; }
                else if (id == HK_READ_UP) { if (_voiceMode) AdjustReadingLine(-24); handled = true; }
                else if (id == HK_READ_DOWN) { if (_voiceMode) AdjustReadingLine(24); handled = true; }
            }
            return IntPtr.Zero;
        }

        // ---- keyboard (fallback while the strip has focus) ----
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Mirrors the hotkeys while the strip has keyboard focus; in voice mode the arrows
            // move the reading line by 24 px instead of scrolling by 40 px.
            switch (e.Key)
            {
                case Key.Space: SetPlaying(!_playing); e.Handled = true; break;
                case Key.PageUp: ChangeSpeed(+5); e.Handled = true; break;
                case Key.PageDown: ChangeSpeed(-5); e.Handled = true; break;
                case Key.Up: if (_voiceMode) AdjustReadingLine(-24); else Nudge(-40); e.Handled = true; break;
                case Key.Down: if (_voiceMode) AdjustReadingLine(+24); else Nudge(+40); e.Handled = true; break;
                case Key.Escape: Close(); e.Handled = true; break;
            }
        }

        /// <summary>
        /// Stops the timer and voice, restores the main window if this strip started the show,
        /// frees the hotkeys and the hook, then saves speed and bounds; any failure is shown rather
        /// than cancelling the close.
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                _pacing?.Detach();
                _timer.Stop();
                _voice?.Dispose();
                // The main window is restored only when this strip minimized it by starting the
                // slideshow.
                if (_startedShow)
                {
                    var main = Application.Current.MainWindow;
                    if (main != null && main != this && main.WindowState == WindowState.Minimized)
                    {
                        main.WindowState = WindowState.Normal;
                        main.Activate();
                    }
                }
                if (_hwnd != IntPtr.Zero)
                {
                    UnregisterHotKey(_hwnd, HK_PLAY);
                    UnregisterHotKey(_hwnd, HK_SLOWER);
                    UnregisterHotKey(_hwnd, HK_FASTER);
                    UnregisterHotKey(_hwnd, HK_VOICE);
                    UnregisterHotKey(_hwnd, HK_EDIT);
                    UnregisterHotKey(_hwnd, HK_READ_UP);
                    UnregisterHotKey(_hwnd, HK_READ_DOWN);
                    _hwndSource?.RemoveHook(HwndHook);
                    // Zeroing the handle turns later SetStripHotkeys calls into no-ops.
                    _hwnd = IntPtr.Zero;
                }
                Settings.Default.Present_OnCameraSpeed = (int)_speed;
                // Save the normal (non-minimized) bounds so the next launch restores the strip.
                Settings.Default.Present_OnCameraLeft = (int)(_minimized ? _restoreLeft : Left);
                Settings.Default.Present_OnCameraTop = (int)(_minimized ? _restoreTop : Top);
                Settings.Default.Present_OnCameraWidth = (int)(_minimized ? _restoreWidth : Width);
                Settings.Default.Present_OnCameraHeight = (int)(_minimized ? _restoreHeight : Height);
                Settings.Default.Save();
            }
            catch (Exception ex) { Errors.ShowError(ex); }
        }

        /// <summary>
        /// Returns lo when v is below it and hi when above; if lo exceeds hi the result is lo.
        /// </summary>
        private static double Clamp(double v, double lo, double hi) { return Math.Max(lo, Math.Min(hi, v)); }

        // ---- voice-led mode ----
        private void OnVoiceToggle(object sender, RoutedEventArgs e) { ToggleVoice(); }

        private void ToggleVoice()
        {
            // Turning voice on needs the VoiceSync entitlement, but turning it off is never
            // checked, so a session can always stop.
            if (!_voiceMode && !Entitlements.Has(Feature.VoiceSync))
            {
                UpgradePrompt.ShowProFeature("VoiceSync");
                return;
            }
            if (_voiceMode) StopVoice(); else StartVoice();
        }

        private void UpdateVoiceButton()
        {
            if (VoiceButton != null)
                VoiceButton.Background = _voiceMode
                    ? "#F58220".ToMediaBrush()          // orange fill when active
                    : System.Windows.Media.Brushes.Transparent;  // matches the other controls
        }

        // Launch the PowerPoint fullscreen slideshow from here and minimize the main window.
        private void OnStartShowClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Does nothing without a deck path; the main window is minimized only if the show
                // actually started, and _startedShow lets OnClosing bring it back.
                var path = _script?.PptxFilePath;
                if (string.IsNullOrEmpty(path)) return;
                if (PowerPointShowController.StartShow(path))
                {
                    _startedShow = true;
                    var main = Application.Current.MainWindow;
                    if (main != null && main != this) main.WindowState = WindowState.Minimized;
                }
            }
            catch (Exception ex) { Errors.ShowError(ex); }
        }

        /// <summary>
        /// async void: the tracker is created once and reused, reset to the word before the current
        /// slide's first word, and voice mode and the timer are turned on only if StartAsync
        /// reports success.
        /// </summary>
        private async void StartVoice()
        {
            // With no words there is nothing to track, so voice mode stays off.
            if (_wordTexts.Count == 0) return;
            if (_voice == null)
            {
                _voice = new VoiceTracker(_wordTexts, Dispatcher);
                _voice.PositionChanged += OnVoicePosition;  // raised on UI thread
                _voice.Failed += msg =>
                {
                    // Clearing the flag sends OnTick back to the manual path; the reason is shown
                    // to the user.
                    _voiceMode = false;
                    MessageBox.Show("VoiceSync couldn't start:\n\n" + msg,
                                    "VoiceSync", MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                };
            }
            // Start at the slide currently in view.
            int slide = CurrentSlideIndex();
            // Resetting to start - 1 marks every earlier word as spoken, e.g. a slide whose words
            // begin at 120 greys words 0–119.
            int start = slide >= 0 && slide < _wordBlocks.Count ? _wordBlocks[slide].Start : 0;
            _voice.ResetTo(start - 1);
            SetSpokenUpTo(start - 1);
            if (await _voice.StartAsync())
            {
                _voiceMode = true;
                _timer.Start();  // the merged tick drives the grey/colour display + scroll follow
                UpdateVoiceButton();
            }
        }

        private void StopVoice()
        {
            _voiceMode = false;
            // Clearing the follow target stops any leftover smooth scrolling.
            _voiceTargetOffset = -1;
            _voice?.Stop();
            if (!_playing) _timer.Stop();  // keep running for manual scroll if Play is on
            UpdateVoiceButton();
        }

        // A target arrived. Backward moves (rewinds, slide jumps) snap the
        // display; forward word matches just raise the target — the display
        // pacer (AdvanceVoiceDisplay) greys spoken words out at a steady,
        // normalised speed rather than jumping.
        private void OnVoicePosition(int idx)
        {
            // Negative indices are ignored; an index behind the painted position repaints at once,
            // and any other index only raises the target for AdvanceVoiceDisplay.
            if (idx < 0) return;
            if (idx < _greyPos) SetSpokenUpTo(idx);
            else _greyTarget = idx;
        }

        private void AdvanceVoiceDisplay()
        {
            // Moves _greyPos toward _greyTarget by 18% of the gap, at least 0.15 words per tick:
            // from 10 toward 30 the steps are 3.6, then about 2.95, so long jumps catch up fast
            // and the last words grey gradually.
            if (_greyTarget <= _greyPos) return;
            double gap = _greyTarget - _greyPos;
            double step = Math.Max(0.15, gap * 0.18);  // long leaps are followed swiftly
            _greyPos = Math.Min(_greyTarget, _greyPos + step);
            int idx = (int)Math.Floor(_greyPos);
            // Only runs newly passed since _spokenUpTo are recoloured, so each tick touches just a
            // few words.
            for (int i = _spokenUpTo + 1; i <= idx && i < _wordRuns.Count; i++)
                _wordRuns[i].Foreground = _spokenBrush;
            if (idx > _spokenUpTo) _spokenUpTo = idx;
            // Scrolling follows the raw target rather than the paced position, so the view leads
            // the greying.
            ScrollToWord(_greyTarget);
        }

        // "Adjust reading line": nudge the focal point up/down to tune
        // how far down the screen the spoken line sits, kept for this session.
        private void AdjustReadingLine(double deltaPx)
        {
            double vh = Scroller.ViewportHeight;
            if (vh <= 0) return;
            // The offset stays within ±35% of the viewport height, e.g. a 400 px viewport allows
            // −140..+140, so six 24 px steps down (144) stop at 140.
            _voiceReadingAdjust = Clamp(_voiceReadingAdjust + deltaPx, -vh * 0.35, vh * 0.35);
            ScrollToWord(Math.Max(0, _spokenUpTo));
        }

        private void SetSpokenUpTo(int idx)
        {
            // Repaints every run, not just the changed ones, and resets both pacing values so
            // AdvanceVoiceDisplay starts fresh from idx; -1 clears all colouring.
            for (int i = 0; i < _wordRuns.Count; i++)
                _wordRuns[i].Foreground = i <= idx ? _spokenBrush : _normalBrush;
            _spokenUpTo = idx;             // words up to idx are already grey
            _greyPos = idx; _greyTarget = idx;
        }

        // Focus the reading line on the word being spoken (advanced by the
        // VoiceSync_LeadWords setting), measured by the real rendered geometry so the sync
        // stays accurate at any font size or window width.
        private void ScrollToWord(int idx)
        {
            // The lead setting shifts the tracked word forward, then the index is clamped into the
            // run list; an empty list yields -1, which returns.
            int ti = idx + Math.Max(0, Settings.Default.VoiceSync_LeadWords);
            ti = Math.Min(Math.Max(0, ti), _wordRuns.Count - 1);
            if (ti < 0) return;
            // Finds the slide block that holds the word; blocks of empty slides have Count 0 and
            // never match.
            WordBlock block = _wordBlocks.FirstOrDefault(b => ti >= b.Start && ti < b.Start + b.Count);
            if (block == null) return;
            if (block.Height <= 0) CacheBlockGeometry();  // first paint / post-resize
            double charTop;
            try
            {
                var rect = _wordRuns[ti].ContentStart.GetCharacterRect(System.Windows.Documents.LogicalDirection.Forward);
                // If the run has no rendered rectangle, its position is estimated from its share
                // of the block, e.g. offset 5 of 20 words in a 400 px block gives Top + 5.5 / 20 *
                // 400 = Top + 110.
                charTop = !rect.IsEmpty ? block.Top + rect.Top
                    : block.Top + (block.Count > 0 ? (ti - block.Start + 0.5) / block.Count : 0) * block.Height;
            }
            catch
            {
                // fall back to word-index ratio within the block
                charTop = block.Top + (block.Count > 0 ? (ti - block.Start + 0.5) / block.Count : 0) * block.Height;
            }
            // The focal line is the reading-position fraction of the viewport plus the manual
            // adjustment, kept within 5–95% of the viewport; e.g. a word at 900 with a 400 px
            // viewport and 0.4 gives a target offset of 900 − 160 = 740.
            double focal = Scroller.ViewportHeight * Clamp(Settings.Default.VoiceSync_ReadingPosition, 0.1, 0.85)
                           + _voiceReadingAdjust;
            focal = Clamp(focal, Scroller.ViewportHeight * 0.05, Scroller.ViewportHeight * 0.95);
            _voiceTargetOffset = Math.Max(0, Math.Min(charTop - focal, Scroller.ScrollableHeight));
        }

        // ---- edit a slide from the strip (F6) ----
        public int StartSlideIndex { get; set; }

        /// <summary>
        /// Set by the owner and awaited with this window's script and the slide index; without it,
        /// editing does nothing.
        /// </summary>
        public System.Func<PresentationScript, int, System.Threading.Tasks.Task> EditSlideRequested;

        private void OnEditClick(object sender, RoutedEventArgs e) { EditCurrentSlide(); }

        /// <summary>
        /// Stops voice and Play, frees the hotkeys and drops Topmost so the editor can take focus
        /// and keys; after the awaited edit both are always restored, then content is rebuilt and
        /// the view returns to the same slide.
        /// </summary>
        private async void EditCurrentSlide()
        {
            try
            {
                if (EditSlideRequested == null || _wordBlocks.Count == 0) return;
                int idx = CurrentSlideIndex();
                if (_voiceMode) StopVoice();
                if (_playing) SetPlaying(false);
                // Free the strip hotkeys while editing.
                SetStripHotkeys(false);
                bool topmost = Topmost;
                Topmost = false;
                try { await EditSlideRequested(_script, idx); }
                finally
                {
                    Topmost = topmost;
                    SetStripHotkeys(true);
                }
                RebuildContent();
                // Geometry is re-measured at Background priority, after the rebuilt blocks have
                // been laid out.
                Dispatcher.InvokeAsync(() =>
                {
                    CacheBlockGeometry();
                    JumpToSlide(idx);
                }, System.Windows.Threading.DispatcherPriority.Background);
                Activate();
            }
            catch (Exception ex) { Errors.ShowError(ex); }
        }

        /// <summary>
        /// Does nothing before OnLoad sets the handle or after closing clears it; uses the same id
        /// and key pairs as OnLoad.
        /// </summary>
        private void SetStripHotkeys(bool on)
        {
            if (_hwnd == IntPtr.Zero) return;
            if (on)
            {
                RegisterHotKey(_hwnd, HK_PLAY, MOD_NOREPEAT, VK_F8);
                RegisterHotKey(_hwnd, HK_SLOWER, MOD_NOREPEAT, VK_F9);
                RegisterHotKey(_hwnd, HK_FASTER, MOD_NOREPEAT, VK_F10);
                RegisterHotKey(_hwnd, HK_VOICE, MOD_NOREPEAT, VK_F7);
                RegisterHotKey(_hwnd, HK_EDIT, MOD_NOREPEAT, VK_F6);
                RegisterHotKey(_hwnd, HK_READ_UP, MOD_NOREPEAT | MOD_CONTROL, VK_UP);
                RegisterHotKey(_hwnd, HK_READ_DOWN, MOD_NOREPEAT | MOD_CONTROL, VK_DOWN);
            }
            else
            {
                UnregisterHotKey(_hwnd, HK_PLAY);
                UnregisterHotKey(_hwnd, HK_SLOWER);
                UnregisterHotKey(_hwnd, HK_FASTER);
                UnregisterHotKey(_hwnd, HK_VOICE);
                UnregisterHotKey(_hwnd, HK_EDIT);
                UnregisterHotKey(_hwnd, HK_READ_UP);
                UnregisterHotKey(_hwnd, HK_READ_DOWN);
            }
        }

        // Rebuild the spoken text after an edit.
        private void RebuildContent()
        {
            // The tracker was built on the old word list, so it is disposed and dropped; the next
            // StartVoice creates a new one.
            if (_voiceMode) StopVoice();
            _voice?.Dispose();
            _voice = null;
            // Every word list and block is cleared first because BuildContent only appends.
            ContentPanel.Children.Clear();
            _wordRuns.Clear();
            _wordTexts.Clear();
            _wordBlocks.Clear();
            _spokenUpTo = -1;
            BuildContent();
        }

        // "Go to" — jump the smooth-scroll to the strip block of a slide.
        public void JumpToSlide(int index)
        {
            // Out-of-range indices are ignored; the scroll goes to the block's cached top,
            // clamped, and in voice mode the tracker and colouring restart at that slide's first
            // word.
            if (_wordBlocks.Count == 0) return;
            // A zero first-block height means geometry has not been cached yet.
            if (_wordBlocks[0].Height <= 0) CacheBlockGeometry();  // first open via F6 / PageDown
            if (index < 0 || index >= _wordBlocks.Count) return;
            double target = Math.Max(0, Math.Min(_wordBlocks[index].Top, Scroller.ScrollableHeight));
            Scroller.ScrollToVerticalOffset(target);
            if (_voiceMode)
            {
                int start = _wordBlocks[index].Start;
                _voice?.ResetTo(start - 1);
                SetSpokenUpTo(start - 1);
                _voiceTargetOffset = -1;
            }
        }

        // Current slide by position (the strip has no "first element" to ask).
        public int LastSlideIndex { get { return CurrentSlideIndex(); } }

        private int CurrentSlideIndex()
        {
            if (_wordBlocks.Count == 0) return 0;
            if (_wordBlocks[0].Height <= 0) CacheBlockGeometry();  // first open via F6 / PageDown
            double focal = Scroller.VerticalOffset + Scroller.ViewportHeight * 0.4;
            int best = 0;
            for (int i = 0; i < _wordBlocks.Count; i++)
            {
                if (_wordBlocks[i].Top > focal + 1) break;
                best = i;
            }
            return best;
        }

        // ---- geometry cache ----
        // Block Tops cost a TransformToAncestor each and never change between content
        // rebuilds, so measure once (at Loaded, and after edits/rebuilds) instead of on
        // every voice tick. Heights are re-checked lazily.
        private void CacheBlockGeometry()
        {
            // Top is the block's position within the scrolled content: its viewport-relative Y
            // plus the current offset. A failed transform leaves Height 0, which the callers'
            // Height <= 0 checks treat as unmeasured.
            foreach (var b in _wordBlocks)
            {
                try
                {
                    b.Top = b.Tb.TransformToAncestor(Scroller)
                        .Transform(new System.Windows.Point(0, 0)).Y + Scroller.VerticalOffset;
                    b.Height = b.Tb.ActualHeight;
                }
                catch { b.Height = 0; }
            }
        }
    }
}
