/*
 * Shows the speaker notes of a list of presentation scripts one slide at a time in a WPF window.
 * The window runs in one of three layouts: a presenter window that can go full screen, a rehearsal
 * window with a slide-image pane, or a borderless topmost overlay. Keys, global hotkeys, buttons
 * and typed slide numbers all lead into MoveLeft, MoveRight and MoveToSlideIndex. These build or
 * reuse a per-slide FlowDocument from _slideDocumentsCache, give it to ScriptPageViewer and
 * subscribe to its paginator. Paginator events then run OnPagesChanged and OnGetPageCompleted,
 * which wait through IsPagerSafe until the page count is valid and then update the thumbnail,
 * sentence-boundary paging, end labels and the next button. Placement, zoom and overlay geometry
 * are read from Properties.Settings at start and written back on Closing. Changing the script
 * index clears the cache and sets _slideIndex to -1, so a MoveToSlideIndex call must follow it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.ConstrainedExecution;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ScriptAssistant.Documents;
using Utilities;

namespace ScriptAssistant
{
  /// <summary>
  /// Interaction logic for FullScreenWindow.xaml
  /// </summary>
  public partial class FullScreenWindow : Window, ICaptureHidden
  {
    /// <summary>Stop window-manager capture (Snipping Tool / Graphics Capture), not just paint.</summary>
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;
    /// <summary>
    /// GWL_EXSTYLE selects the extended-style word for GetWindowLong and SetWindowLong.
    /// ApplyOverlayWindow ORs WS_EX_NOACTIVATE into that word so clicks on the overlay do not
    /// activate it.
    /// </summary>
    private const int GWL_EXSTYLE = -20, WS_EX_NOACTIVATE = 0x08000000;
    /// <summary>
    /// OnOverlayDrag sends these after ReleaseCapture. A non-client left-button-down on the caption
    /// makes the OS run its own move loop, so the borderless overlay can be dragged from any
    /// element wired to that handler.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
    /// <summary>
    /// Binds a system-wide key to this window's handle. The OS then posts WM_HOTKEY with the id in
    /// wParam, and HwndHook handles it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);
    /// <summary>
    /// Must be called with the same handle and id pair that was registered; ReleaseGlobalHotkeys
    /// does this when the window closes.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hWnd, uint dwAffinity);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hWnd, int nIndex);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);
    /// <summary>
    /// Drops the mouse capture taken by the click so that the caption message sent next can start
    /// the OS move loop.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
    /// <summary>
    /// Native handle, set in OnPresenterSourceInitialized or on the first overlay drag.
    /// ReleaseGlobalHotkeys sets it back to zero, and zero means there are no hotkeys to
    /// unregister.
    /// </summary>
    private nint _hwnd;
    /// <summary>
    /// Kept so that the same hook can be removed when the hotkeys are released.
    /// </summary>
    private System.Windows.Interop.HwndSource _hwndSource;
    /// <summary>
    /// True only after ApplyOverlayWindow's request to exclude the window from capture succeeded;
    /// it stays false in non-overlay windows.
    /// </summary>
    public bool IsCaptureHidden => _captureHidden;
    // global hotkeys (registered for this window)
    private const int WM_HOTKEY = 0x0312; private const uint MOD_NOREPEAT = 0x4000;
    /// <summary>
    /// Virtual-key codes for Left, Right, Page Up (Prior) and Page Down (Next).
    /// </summary>
    private const uint VK_LEFT = 0x25, VK_RIGHT = 0x27, VK_PRIOR = 0x21, VK_NEXT = 0x22;
    /// <summary>
    /// Hotkey ids for this window. HwndHook maps ids 1 and 3 to backward and ids 2 and 4 to
    /// forward.
    /// </summary>
    private const int HK_LEFT = 1, HK_RIGHT = 2, HK_PAGEUP = 3, HK_PAGEDOWN = 4;

    /// <summary>
    /// Scripts in display order, addressed by CurrentPresentationScriptIndex. The constructor reads
    /// index 0, so the list needs at least one script.
    /// </summary>
    private readonly List<PresentationScript> _scripts;
    /// <summary>
    /// Each presenter window keeps its own cache, and closing the window clears it.
    /// </summary>
    private Dictionary<int, FlowDocument> _slideDocumentsCache = new();
    private int _currentPresentationScriptIndex;
    /// <summary>
    /// Setting the same value does nothing. A new value clears the cache, rebuilds the section-end
    /// list and sets _slideIndex to -1, so the next MoveToSlideIndex always loads even if its
    /// target index equals the old one.
    /// </summary>
    private int CurrentPresentationScriptIndex
    {
      get
      {
        return _currentPresentationScriptIndex;
      }

      set
      {
        if (value == _currentPresentationScriptIndex)
        {
          return;
        }

        // The cache keys are slide indexes of one script, so without this step the old script's
        // documents would be shown for the new script's slides.
        _slideDocumentsCache.Clear();
        _currentPresentationScriptIndex = value;
        ProcessPresentationScript(CurrentPresentationScript);
        // -1 matches no slide, so MoveToSlideIndex cannot return early as "already shown".
        _slideIndex = -1;
      }
    }
    /// <summary>
    /// ElementAt throws on an out-of-range index; every assignment of the index is bounds-checked
    /// or follows a Count check.
    /// </summary>
    private PresentationScript CurrentPresentationScript => _scripts.ElementAt(CurrentPresentationScriptIndex);
    /// <summary>
    /// Font, size, text colour and background from settings; each slide's ToFlowDocument call
    /// receives them.
    /// </summary>
    private readonly FontProperties _notesFontProperties;
    /// <summary>
    /// Thumbnails never show in overlay mode, whatever the setting says.
    /// </summary>
    private readonly bool _isShowThumbnails;
    private readonly int _thumbnailHeight;
    private readonly bool _showSlidePane;
    private readonly bool _overlayMode;
    /// <summary>
    /// Overlay only: when true, each slide move also sends the running show to the matching slide
    /// number.
    /// </summary>
    private bool _drivePpt;
    private bool _captureHidden;
    private readonly DisplayMethodForLongNotesEnum _displayMethodForLongNotes;
    private readonly PageTextSplittingMethodEnum _pageTextSplittingMethod;
    /// <summary>
    /// Bottom-docked grid from the viewer's template, found in OnLoad; its height keeps the slide
    /// pane above the control bar.
    /// </summary>
    private Grid? _dockGrid;
    /// <summary>
    /// -1 until the first slide is shown, and again right after a script switch or a refresh.
    /// </summary>
    private int _slideIndex = -1;
    private Button? _nextButton;
    private TextBlock? _endTextBlock;
    /// <summary>
    /// Overlay background kept while the pill is shown, because the pill sets the window
    /// transparent.
    /// </summary>
    private Brush? _restoreBackground;
    // overlay minimize
    private double _restoreWidth, _restoreHeight, _restoreLeft, _restoreTop;
    private bool _minimized;
    /// <summary>Set by the hosting MainWindow: opens the slide's metadata editor.</summary>
    public Func<PresentationScript, int, Task>? EditSlideRequested;
    private bool _isFullScreen;
    /// <summary>
    /// Last bounds outside full screen; leaving full screen restores them, and closing while full
    /// screen saves them instead of the maximized size.
    /// </summary>
    private Rect? _lastWindowedBounds;
    /// <summary>
    /// Digits typed so far for a jump. It is cleared by Enter, by the 3-second timer and by any
    /// slide move.
    /// </summary>
    private string _goToBuffer = "";
    private DispatcherTimer? _goToClearTimer;
    private TextBlock? _sectionTextBlock;
    /// <summary>
    /// Indexes where the next slide has a different section name; the script's final slide is never
    /// in this list.
    /// </summary>
    private List<int> _slideIndexesOfLastSlideInEachSection;
    /// <summary>
    /// One retry timer per callback for IsPagerSafe, so repeated calls reuse a timer instead of
    /// stacking new ones.
    /// </summary>
    private DispatcherTimer? _onPagesChangedTimer;
    private DispatcherTimer? _onGetPageCompletedTimer;
    /// <summary>
    /// Paginator of the document now in the viewer; it is replaced each time a slide is shown.
    /// </summary>
    private DocumentPaginator _documentPaginator;
    /// <summary>
    /// Zoom seen at the last PagesChanged; a change means the other cached documents were split for
    /// a different layout.
    /// </summary>
    private double _zoomLevel;
    /// <summary>
    /// True while the shown document came from the cache; PagesChanged then skips splitting a
    /// document that was already split.
    /// </summary>
    private bool _isCurrentDocFromCache;
    private List<SearchResultEntry> _searchResults;
    private int _currentSearchValue;
    /// <summary>
    /// -1 tells ShowSearchResult to pick the first match at or after the current position.
    /// </summary>
    private int _currentSearchResultIndex;
    private PacingMeter? _pacing;
    /// <summary>Paragraph text that marks a manual page break.</summary>
    public const string PageBreakMarker = "[B]";

    /// <summary>
    /// Reads settings into the readonly fields before InitializeComponent.
    /// ProcessPresentationScript then runs for script 0; the index setter handles later script
    /// switches.
    /// </summary>
    public FullScreenWindow(List<PresentationScript> scripts, bool showSlidePane = false, bool overlayMode = false)
    {
      _scripts = scripts;
      _showSlidePane = showSlidePane;
      _overlayMode = overlayMode;
      // The overlay has its own text-colour setting; other modes use the presenter colour.
      var paneColor = _overlayMode ? Properties.Settings.Default.Present_OverlayFontColor
                                   : Properties.Settings.Default.Present_FontColor;
      _notesFontProperties = new FontProperties(
        Properties.Settings.Default.Present_Font,
        Properties.Settings.Default.Present_FontSize,
        paneColor,
        Properties.Settings.Default.Present_BackgroundColor,
        /*Bold:*/ false);
      _isShowThumbnails = !_overlayMode && Properties.Settings.Default.Present_ShowThumbnails;
      _thumbnailHeight = Properties.Settings.Default.Present_ThumbnailHeight;
      _displayMethodForLongNotes = (DisplayMethodForLongNotesEnum)Properties.Settings.Default.Present_DisplayMethodForLongNotes;
      _pageTextSplittingMethod = (PageTextSplittingMethodEnum)Properties.Settings.Default.Present_PageTextSplittingMethod;

      // Must run before ConfigureOverlayChrome and the brush assignments, which touch named XAML
      // elements.
      InitializeComponent();
      // The overlay chrome has to be set before the window is shown, because WPF rejects a change
      // to AllowsTransparency once the native window exists.
      if (_overlayMode) ConfigureOverlayChrome();
      else
      {
        Foreground = _notesFontProperties.Color.ToMediaBrush();
        Background = _notesFontProperties.BackgroundColor.ToMediaBrush();
      }
      SlideIdTextBlock.Foreground = _notesFontProperties.Color.ToMediaBrush();
      ProcessPresentationScript(CurrentPresentationScript);

      // Event handlers
      Closing += OnWindowClosing;
      // Hotkeys, placement and extended styles all need the native handle, which first exists at
      // SourceInitialized.
      SourceInitialized += OnPresenterSourceInitialized;
    }

    /// <summary>
    /// Registers the resize handler only when the pane is shown, so other layouts never recompute
    /// it.
    /// </summary>
    private void ApplySlidePaneLayout()
    {
      if (!_showSlidePane) return;
      SlidePane.Visibility = Visibility.Visible;
      SizeChanged += (s, e) => UpdateSlidePaneSize();
      UpdateSlidePaneSize();
    }

    /// <summary>
    /// The ratio is clamped to 10–90 percent. Example: content width 1200 with ratio 30 gives a 360
    /// px pane, and the viewer gets 360 px of padding on the pane's side so text does not run under
    /// the image.
    /// </summary>
    private void UpdateSlidePaneSize()
    {
      if (!_showSlidePane) return;
      double total = ScriptContainer.ActualWidth;
      if (total <= 0) return;
      int ratio = Math.Max(10, Math.Min(90, Properties.Settings.Default.Present_SlideScriptRatio));
      bool left = Properties.Settings.Default.Present_ThumbnailOnLeft;
      double paneWidth = total * ratio / 100.0;
      SlidePane.Width = paneWidth;
      SlidePane.HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right;
      // The bottom margin is 0 until OnLoad has found the docked grid.
      SlidePane.Margin = new Thickness(0, 0, 0, _dockGrid?.ActualHeight ?? 0);  // above zoom slider
      ScriptPageViewer.Padding = left ? new Thickness(paneWidth, 0, 0, 0) : new Thickness(0, 0, paneWidth, 0);
    }

    private void OnPresenterSourceInitialized(object sender, EventArgs e)
    {
      try
      {
        ApplySlidePaneLayout();
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        _hwndSource = System.Windows.Interop.HwndSource.FromHwnd(_hwnd);
        _hwndSource?.AddHook(HwndHook);
        // A key whose registration fails is still handled by OnPreviewKeyDown, but only while the
        // window has keyboard focus.
        RegisterHotKey(_hwnd, HK_LEFT, MOD_NOREPEAT, VK_LEFT);
        RegisterHotKey(_hwnd, HK_RIGHT, MOD_NOREPEAT, VK_RIGHT);
        RegisterHotKey(_hwnd, HK_PAGEUP, MOD_NOREPEAT, VK_PRIOR);
        RegisterHotKey(_hwnd, HK_PAGEDOWN, MOD_NOREPEAT, VK_NEXT);
        // Overlay and presenter windows use separate placement settings.
        if (_overlayMode) ApplyOverlayWindow();
        else ApplyPresenterPlacement();
      }
      catch (Exception exc) { Errors.ShowError(exc); }
    }

    /// <summary>Place + size + monitor + fullscreen from saved settings (overlay handled separately).</summary>
    private void ApplyPresenterPlacement()
    {
      // Saved bounds are used only if both sizes are positive and the rectangle is visible on some
      // screen; otherwise the window opens 40 px inside the target monitor. Full screen is applied
      // last so that _lastWindowedBounds holds the windowed rectangle.
      var s = Properties.Settings.Default;
      var target = MonitorHelper.ResolveTargetScreen(s.Present_Monitor);
      bool restored = false;
      if (s.Present_WinWidth > 0 && s.Present_WinHeight > 0)
      {
        var saved = new Rect(s.Present_WinLeft, s.Present_WinTop, s.Present_WinWidth, s.Present_WinHeight);
        // Rejects bounds saved on a monitor that is no longer present, so the window does not open
        // off screen.
        if (MonitorHelper.IsRectVisibleOnAnyScreen(saved))
        {
          WindowStartupLocation = WindowStartupLocation.Manual;
          Left = s.Present_WinLeft; Top = s.Present_WinTop;
          Width = s.Present_WinWidth; Height = s.Present_WinHeight;
          _lastWindowedBounds = new Rect(Left, Top, Width, Height);
          restored = true;
        }
      }
      if (!restored && target != null)
      {
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = target.WpfBounds.Left + 40;
        Top = target.WpfBounds.Top + 40;
      }
      // SetFullScreen records the current Normal-state bounds before maximizing, so leaving full
      // screen returns to this placement.
      if (s.Present_FullScreen) SetFullScreen(true);
    }

    private void ConfigureOverlayChrome()
    {
      // Borderless, transparency-capable, resizable by grip, topmost, not in the taskbar and not
      // activated when shown.
      WindowStyle = WindowStyle.None;
      AllowsTransparency = true;
      ResizeMode = ResizeMode.CanResizeWithGrip;
      Topmost = true;
      ShowActivated = false;                 // never take focus; PowerPoint keeps keyboard
      ShowInTaskbar = false;
      WindowStartupLocation = WindowStartupLocation.Manual;
      // Window foreground follows the text color so PowerPoint-sourced styling
      // doesn't render black-on-dark.
      Foreground = _notesFontProperties.Color.ToMediaBrush();
      var textBg = Utilities.ExtensionMethods.ToMediaColor(Properties.Settings.Default.Present_OverlayBackgroundColor);
      // The opacity percent is clamped to 20–100 and only affects the background alpha. Example:
      // 50 gives 50*255/100 = 127 with integer division, and the text stays fully opaque.
      int op = Math.Max(20, Math.Min(100, Properties.Settings.Default.Present_OverlayOpacity));
      Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(op * 255 / 100), textBg.R, textBg.G, textBg.B));
      ScriptPageViewer.Background = Brushes.Transparent;
      OverlayHandle.Visibility = Visibility.Visible;
      // 28 px at the top leaves room for the drag-handle row.
      ScriptContainer.Margin = new Thickness(0, 28, 0, 0);  // room for the drag handle
    }

    private void ApplyOverlayWindow()
    {
      // Minimum size is 400x240. Saved coordinates are used only if neither is negative and the
      // rectangle is visible; otherwise the overlay is centred horizontally on the primary screen,
      // 80 px from the top.
      double w = Math.Max(400, Properties.Settings.Default.Present_OverlayWidth);
      double h = Math.Max(240, Properties.Settings.Default.Present_OverlayHeight);
      Width = w; Height = h;
      int l = Properties.Settings.Default.Present_OverlayLeft;
      int t = Properties.Settings.Default.Present_OverlayTop;
      if (l >= 0 && t >= 0 && MonitorHelper.IsRectVisibleOnAnyScreen(new Rect(l, t, w, h)))
      {
        Left = l; Top = t;
      }
      else
      {
        Left = Math.Max(0, (SystemParameters.PrimaryScreenWidth - w) / 2);
        Top = 80;
      }
      // Capture exclusion is requested only when the setting is on and
      // CaptureGuard.RevealForRecording is false. It needs _hwnd, so it runs after
      // SourceInitialized.
      if (Properties.Settings.Default.Present_OverlayHideFromCapture && !CaptureGuard.RevealForRecording)
      {
        // Ask the OS to exclude the window from capture (Snipping Tool, recorders that
        // honor display affinity).
        _captureHidden = CaptureGuard.TryHideFromCapture(_hwnd);
        if (_captureHidden)
          CaptureGuard.EnsureToolTipExclusion();
        else
          CaptureGuard.WarnHideFailed(this);
      }
      // Don't take activation away from the slide show when clicked.
      SetWindowLong(_hwnd, GWL_EXSTYLE, GetWindowLong(_hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
      _drivePpt = Properties.Settings.Default.Present_OverlayDrivePowerPoint;
      UpdateOverlayStatus();
    }

    /// <summary>
    /// The status text is empty when not driving the show, green "linked" when IsShowRunning
    /// reports true, and an amber clickable prompt otherwise. An exception from the check counts as
    /// not running.
    /// </summary>
    private void UpdateOverlayStatus()
    {
      if (!_overlayMode || OverlayPptStatus == null) return;
      if (!_drivePpt) { OverlayPptStatus.Text = ""; OverlayPptStatus.Cursor = Cursors.Arrow; return; }
      bool running = false;
      try { running = PowerPointShowController.IsShowRunning(); } catch { }
      if (running)
      {
        OverlayPptStatus.Text = "● PowerPoint linked";
        OverlayPptStatus.Foreground = "#7CD992".ToMediaBrush();
        OverlayPptStatus.Cursor = Cursors.Arrow;
      }
      else
      {
        OverlayPptStatus.Text = "▶ Start slide show";
        OverlayPptStatus.Foreground = "#F0B86C".ToMediaBrush();
        OverlayPptStatus.Cursor = Cursors.Hand;   // clickable
      }
    }

    /// <summary>
    /// Starts a show only if none is running and the current script has a file path. It then jumps
    /// the show to the slide displayed here and minimizes the main window.
    /// </summary>
    private void OnOverlayStartShow(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      e.Handled = true;
      try
      {
        if (PowerPointShowController.IsShowRunning()) return;
        var path = CurrentPresentationScript?.PptxFilePath;
        if (string.IsNullOrEmpty(path)) { OverlayPptStatus.Text = "save the .pptx first"; return; }
        if (PowerPointShowController.StartShow(path))
        {
          // _slideIndex can still be -1 before the first move; Math.Max turns that into the first
          // slide.
          int cur = Math.Max(0, _slideIndex);
          if (cur < CurrentPresentationScript.SlideScripts.Count)
            try { PowerPointShowController.GoToSlide(CurrentPresentationScript.SlideScripts[cur].SlideNumber); } catch { }
          var mw = Application.Current.MainWindow;
          if (mw != null && mw != this) mw.WindowState = WindowState.Minimized; // get the screen back
        }
        UpdateOverlayStatus();
      }
      catch (Exception x) { Errors.ShowError(x); }
    }

    private void OnOverlayDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      // Only a press starts the drag; without this check a release could start a move loop.
      if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed) return;
      if (_hwnd == nint.Zero)
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
      ReleaseCapture();
      SendMessage(_hwnd, WM_NCLBUTTONDOWN, HTCAPTION, nint.Zero);
    }

    private void OnOverlayClose(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      e.Handled = true;
      Close();
    }

    private void OnOverlayMinimize(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      e.Handled = true;
      SetOverlayMinimized(true);
    }

    private void OnOverlayRestore(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      e.Handled = true;
      SetOverlayMinimized(false);
    }

    /// <summary>Collapses the overlay to a small pill (or restores it to its previous size and place).</summary>
    private void SetOverlayMinimized(bool minimize)
    {
      // Does nothing outside overlay mode or when already in the requested state, so a second
      // minimize cannot overwrite the saved geometry with the pill's size.
      if (!_overlayMode || minimize == _minimized) return;
      _minimized = minimize;
      if (minimize)
      {
        _restoreWidth = Width; _restoreHeight = Height;
        _restoreLeft = Left; _restoreTop = Top;
        _restoreBackground = Background;
        ScriptContainer.Visibility = Visibility.Collapsed;
        OverlayHandle.Visibility = Visibility.Collapsed;
        OverlayMiniPill.Visibility = Visibility.Visible;
        Background = Brushes.Transparent;
        MinWidth = 0; MinHeight = 0;
        // Size to content shrinks the window to the pill. UpdateLayout measures it first so that
        // ParkPillTopCenter positions it using its real size.
        SizeToContent = SizeToContent.WidthAndHeight;
        UpdateLayout();
        CaptureGuard.ParkPillTopCenter(this);
        return;
      }
      // Returns to manual sizing so the saved width and height take effect.
      SizeToContent = SizeToContent.Manual;
      OverlayMiniPill.Visibility = Visibility.Collapsed;
      Background = _restoreBackground;
      ScriptContainer.Visibility = Visibility.Visible;
      OverlayHandle.Visibility = Visibility.Visible;
      Width = _restoreWidth; Height = _restoreHeight;
      Left = _restoreLeft; Top = _restoreTop;
    }

    /// <summary>
    /// Runs for every window message. Only WM_HOTKEY with one of this window's ids is marked
    /// handled, and the return value is always zero.
    /// </summary>
    private nint HwndHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
      if (msg == WM_HOTKEY)
      {
        int id = wParam.ToInt32();
        if (id == HK_LEFT || id == HK_PAGEUP)
        {
          MoveLeft.Execute(null);
          handled = true;
        }
        else if (id == HK_RIGHT || id == HK_PAGEDOWN)
        {
          MoveRight.Execute(null);
          handled = true;
        }
      }
      return nint.Zero;
    }

    private void ReleaseGlobalHotkeys()
    {
      // A zero handle means the hotkeys were already released or never registered, so repeat calls
      // return early.
      if (_hwnd == nint.Zero) return;
      UnregisterHotKey(_hwnd, HK_LEFT);
      UnregisterHotKey(_hwnd, HK_RIGHT);
      UnregisterHotKey(_hwnd, HK_PAGEUP);
      UnregisterHotKey(_hwnd, HK_PAGEDOWN);
      _hwndSource?.RemoveHook(HwndHook);
      _hwnd = nint.Zero;
    }

    /// <summary>Records the index of the last slide of each section of the script.</summary>
    private void ProcessPresentationScript(PresentationScript script)
    {
      // Example: section names A, A, B, B, C give indexes 1 and 3. The final slide (4) is not
      // added; OnGetPageCompleted treats it as the end of the presentation. Leading slides with an
      // empty section name match the initial "" and mark no boundary.
      string sectionName = "";
      _slideIndexesOfLastSlideInEachSection = new List<int>();
      for (int i = 0; i < script.SlideScripts.Count; i++)
      {
        if (sectionName != script.SlideScripts[i].SectionName)
        {
          if (i > 0)
          {
            _slideIndexesOfLastSlideInEachSection.Add(i - 1);
          }
          sectionName = script.SlideScripts[i].SectionName;
        }
      }
    }

    public void OnWindowClosing(object sender, CancelEventArgs e)
    {
      try
      {
        // Detaches the pacing meter and releases the hotkeys first, so neither fires while
        // settings are saved.
        _pacing?.Detach();
        ReleaseGlobalHotkeys();
        Properties.Settings.Default.Present_Zoom = ScriptPageViewer.Zoom;
        if (_overlayMode)
        {
          // When the overlay is minimized, the saved geometry comes from before minimizing, not
          // from the pill.
          Properties.Settings.Default.Present_OverlayLeft = (int)(_minimized ? _restoreLeft : Left);
          Properties.Settings.Default.Present_OverlayTop = (int)(_minimized ? _restoreTop : Top);
          Properties.Settings.Default.Present_OverlayWidth = (int)(_minimized ? _restoreWidth : Width);
          Properties.Settings.Default.Present_OverlayHeight = (int)(_minimized ? _restoreHeight : Height);
        }
        else
        {
          Properties.Settings.Default.Present_FullScreen = _isFullScreen;
          // Windowed mode saves the rendered size. Full screen saves the last windowed bounds, or
          // the current Width and Height if none were recorded.
          var bounds = !_isFullScreen ? new Rect(Left, Top, ActualWidth, ActualHeight)
                                      : (_lastWindowedBounds ?? new Rect(Left, Top, Width, Height));
          Properties.Settings.Default.Present_WinLeft = (int)bounds.Left;
          Properties.Settings.Default.Present_WinTop = (int)bounds.Top;
          Properties.Settings.Default.Present_WinWidth = (int)bounds.Width;
          Properties.Settings.Default.Present_WinHeight = (int)bounds.Height;
        }
        Properties.Settings.Default.Save();
        _slideDocumentsCache.Clear();
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    }

    /// <summary>
    /// Reads the paginator of the document currently shown, so it is meaningful only after a slide
    /// document has been set.
    /// </summary>
    public bool IsPageCountValid => _documentPaginator.IsPageCountValid;

    /// <summary>
    /// Runs after the viewer's template exists. It hides the built-in navigation, adds the window's
    /// own controls to the template's bottom grid, then shows the start slide. The expected tree is
    /// a StackPanel plus a Slider inside a Grid inside a Grid; if any part is missing it throws,
    /// and Errors.ShowError reports it.
    /// </summary>
    private async void OnLoad(object sender, RoutedEventArgs e)
    {
      try
      {
        Title = _overlayMode ? "Overlay Script" : _showSlidePane ? "Rehearsal Script" : "Presenter Script";
        // The meter reads LastSlideIndex through a delegate, so it always sees the slide shown at
        // that moment.
        _pacing = PacingMeter.TryAttach(RootGrid, CurrentPresentationScript,
                                        () => LastSlideIndex, HorizontalAlignment.Left, new Thickness(14, 14, 0, 0));

        // Apply the persisted zoom to the viewer's UI slider.
        double savedZoom = Properties.Settings.Default.Present_Zoom;
        // A saved zoom outside the viewer's range is ignored and the default zoom stays.
        if (savedZoom >= ScriptPageViewer.MinZoom && savedZoom <= ScriptPageViewer.MaxZoom)
        {
          ScriptPageViewer.Zoom = savedZoom;
        }

        // Prepare the FlowDocumentPageViewer's UI - hide it's built-in navigation buttons, add our own previous and next buttons,
        // and resize its zoom slider.

        // Hide the FlowDocumentPageViewer's its built-in navigation buttons
        StackPanel? navStackPanel = WpfElements.FindFirstDescendant<StackPanel>(ScriptPageViewer);
        if (navStackPanel == null)
        {
          throw new Exception("The FlowDocumentPageViewer's navigator control was not found.");
        }

        // Hide the built-in navigation buttons and zoom slider, but remember the zoom slider's width.
        foreach (object child in navStackPanel.Children)
        {
          if (child is FrameworkElement childControl)
          {
            childControl.Visibility = Visibility.Collapsed;
          }
        }

        FrameworkElement? zoomSlider = WpfElements.FindFirstDescendant<System.Windows.Controls.Slider>(ScriptPageViewer);
        if (zoomSlider == null)
        {
          throw new Exception("The FlowDocumentPageViewer's zoom slider was not found.");
        }

        if (!(zoomSlider.Parent is Grid))
        {
          throw new Exception("Did not find the expected grid containing the FlowDocumentPageViewer's zoom slider.");
        }

        Grid gridContainingZoomSlider = (Grid)zoomSlider.Parent;
        // Margins are included so that the new buttons sit exactly to the left of the slider.
        double zoomSliderWidth = gridContainingZoomSlider.ActualWidth + gridContainingZoomSlider.Margin.Left
         + gridContainingZoomSlider.Margin.Right;

        if (!(gridContainingZoomSlider.Parent is Grid))
        {
          throw new Exception("Did not find the FlowDocumentPageViewer's bottom-docked grid.");
        }

        Grid bottomGrid = (Grid)gridContainingZoomSlider.Parent;
        _dockGrid = bottomGrid;

        StackPanel buttonAreaStackPanel = new StackPanel();
        buttonAreaStackPanel.Orientation = Orientation.Horizontal;
        buttonAreaStackPanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        buttonAreaStackPanel.Margin = new Thickness(0, 0, zoomSliderWidth, 0);
        Grid.SetRow(buttonAreaStackPanel, 0);
        Grid.SetColumn(buttonAreaStackPanel, 2);
        bottomGrid.Children.Add(buttonAreaStackPanel);

        _endTextBlock = new TextBlock();
        _endTextBlock.Height = 25;
        _endTextBlock.FontSize = 14;
        _endTextBlock.FontWeight = FontWeights.Bold;
        _endTextBlock.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        _endTextBlock.Padding = new Thickness(5, 2, 5, 2);
        _endTextBlock.Margin = new Thickness(0, 2, 0, 2);
        _endTextBlock.Background = "#000000".ToMediaBrush();
        _endTextBlock.Foreground = "#FFFFFF".ToMediaBrush();
        // Hidden rather than Collapsed, so the label keeps its space and the buttons do not shift
        // when it appears.
        _endTextBlock.Visibility = Visibility.Hidden;
        buttonAreaStackPanel.Children.Add(_endTextBlock);

        _nextButton = new Button();
        _nextButton.Height = 25;
        _nextButton.FontSize = 14;
        _nextButton.FontWeight = FontWeights.Bold;
        _nextButton.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        _nextButton.Margin = new Thickness(0, 2, 0, 2);
        _nextButton.Visibility = Visibility.Collapsed;
        // Clicking does the same as the forward key: next page first, then next slide, then next
        // script.
        _nextButton.Click += (s, rea) => { MoveRight.Execute(null); };
        // Key presses made while this button has focus go through the same keyboard handling as
        // the window.
        _nextButton.PreviewKeyDown += OnPreviewKeyDown;
        buttonAreaStackPanel.Children.Add(_nextButton);

        TextBlock zoomLevelTextBlock = new TextBlock();
        zoomLevelTextBlock.Width = 35;
        zoomLevelTextBlock.TextAlignment = TextAlignment.Right;
        zoomLevelTextBlock.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        zoomLevelTextBlock.Margin = new Thickness(0, 2, 8, 2);
        buttonAreaStackPanel.Children.Add(zoomLevelTextBlock);
        // The binding source is the viewer, so the label shows its Zoom as, for example, "100%".
        zoomLevelTextBlock.DataContext = ScriptPageViewer;

        Binding binding = new Binding("Zoom");
        binding.StringFormat = "{0}%";
        zoomLevelTextBlock.SetBinding(TextBlock.TextProperty, binding);

        // Adding the section name.
        _sectionTextBlock = new TextBlock();
        _sectionTextBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        _sectionTextBlock.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        _sectionTextBlock.TextWrapping = TextWrapping.Wrap;
        _sectionTextBlock.FontSize = 20;
        _sectionTextBlock.FontWeight = FontWeights.Bold;
        _sectionTextBlock.Margin = new Thickness(10, 0, 0, 5);

        StackPanel sectionNameStackPanel = new StackPanel
        {
          Orientation = Orientation.Horizontal,
          HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
          VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        Grid.SetRow(sectionNameStackPanel, 0);
        Grid.SetColumn(sectionNameStackPanel, 0);
        bottomGrid.Children.Add(sectionNameStackPanel);

        sectionNameStackPanel.Children.Add(_sectionTextBlock);

        // Scale the presenter control text by the chosen control size.
        int cs = ControlFontSize();
        _endTextBlock.FontSize = cs;
        _endTextBlock.Height = cs + 12;
        _nextButton.FontSize = cs;
        _nextButton.Height = cs + 14;
        zoomLevelTextBlock.FontSize = cs;
        zoomLevelTextBlock.Width = cs * 3;
        _sectionTextBlock.FontSize = cs + 5;
        SlideIdTextBlock.FontSize = cs + 5;

        // Prominent Edit Script button next to the zoom control.
        var editButton = new Button
        {
          Content = "✎ Edit Script (E)",
          FontSize = cs,
          Height = cs + 14,
          VerticalAlignment = System.Windows.VerticalAlignment.Center,
          Margin = new Thickness(0, 2, 14, 2),
          Padding = new Thickness(10, 2, 10, 2)
        };
        editButton.Click += (s, rea) => { EditCurrentSlide(); };
        // In the overlay, the edit button goes before the section name; otherwise it is first in
        // the right-hand button group.
        if (_overlayMode)
        {
          editButton.Margin = new Thickness(10, 2, 8, 2);
          sectionNameStackPanel.Children.Insert(0, editButton);
        }
        else
        {
          buttonAreaStackPanel.Children.Insert(0, editButton);
        }

        // Thin divider under the controls separating them from the content area.
        var controlsDivider = new Border
        {
          Height = Math.Max(1, cs / 10.0),
          Background = "#143C5C".ToMediaBrush(),
          Opacity = 0.25,
          VerticalAlignment = System.Windows.VerticalAlignment.Top,
          HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        };
        Grid.SetRow(controlsDivider, 0);
        Grid.SetColumn(controlsDivider, 0);
        // A span of 99 covers every column of the grid whatever its column count.
        Grid.SetColumnSpan(controlsDivider, 99);
        bottomGrid.Children.Add(controlsDivider);

        // Jump to the remembered script/slide (e.g. presentation mode opens the
        // rehearsal script at whatever slide was already visible).
        if (StartScriptIndex > 0 && StartScriptIndex < _scripts.Count)
          CurrentPresentationScriptIndex = StartScriptIndex;
        // This first move always loads, because _slideIndex is -1 at this point, either from
        // startup or from the script switch.
        await MoveToSlideIndex(StartSlideIndexClamped(), true);

        // Thumbnail sizing
        if (_isShowThumbnails)
        {
          // Hidden until ShowThumbnail positions it after pagination.
          ThumbnailImage.Height = _thumbnailHeight;
          ThumbnailImage.Visibility = Visibility.Hidden;
        }

        // Set the text page marker based on the initial viewer state
        OnPagesChanged();

        // Layout is usable now; re-position the slide pane.
        Dispatcher.InvokeAsync(UpdateSlidePaneSize, DispatcherPriority.Loaded);
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    }

    /// <summary>Keyboard handling while the presenter is focused: clicker/media 
    /// Left/Right/PageUp/PageDown navigate; typed digits accumulate and Enter jumps to
    /// that slide; Backspace deletes the last digit; F11 toggles full screen.</summary>
    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
      try
      {
        // Digits are checked first. Example: typing 1, 2 and Enter builds "12" and calls
        // GoToTypedSlide(12), which looks for slide number 12 rather than index 12. Backspace and
        // Enter are taken here only while the buffer has digits; otherwise they fall through.
        int digit = DigitFromKey(e.Key);
        if (digit >= 0) { _goToBuffer += digit; UpdateGoToIndicator(); e.Handled = true; return; }
        if (e.Key == Key.Back && _goToBuffer.Length > 0)
        { _goToBuffer = _goToBuffer.Substring(0, _goToBuffer.Length - 1); UpdateGoToIndicator(); e.Handled = true; return; }
        if (e.Key == Key.Enter && _goToBuffer.Length > 0)
        {
          if (int.TryParse(_goToBuffer, out int n)) _ = GoToTypedSlide(n);
          ClearGoToBuffer(); e.Handled = true; return;
        }

        // F11 is consumed in the overlay too, but full screen only toggles in the other modes.
        if (e.Key == Key.F11) { if (!_overlayMode) ToggleFullScreen.Execute(null); e.Handled = true; return; }
        // Only a bare E opens the editor; with Shift or Ctrl held the key falls through.
        if ((Keyboard.Modifiers == ModifierKeys.None) && e.Key == Key.E)
        { EditCurrentSlide(); e.Handled = true; return; }
        // Treating Left, PageUp as backward
        if (e.Key == Key.Left || e.Key == Key.PageUp)
        {
          MoveLeft.Execute(null);
          e.Handled = true;
        }
        // Treating Right, PageDown as forward
        else if (e.Key == Key.Right || e.Key == Key.PageDown)
        {
          MoveRight.Execute(null);
          e.Handled = true;
        }
        // Swallowing the search shortcuts Ctrl+F and F3
        else if (((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
          && e.Key == Key.F) || e.Key == Key.F3)
        {
          e.Handled = true;
        }
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    }

    /// <summary>
    /// Relies on the Key values for D0–D9 and NumPad0–NumPad9 being contiguous; for example,
    /// NumPad7 gives 7. Any other key gives -1.
    /// </summary>
    private static int DigitFromKey(Key k)
    {
      if (k >= Key.D0 && k <= Key.D9) return (int)k - (int)Key.D0;
      if (k >= Key.NumPad0 && k <= Key.NumPad9) return (int)k - (int)Key.NumPad0;
      return -1;
    }

    /// <summary>Control (button/control-bar) font size for the presenter window, from the
    /// user's chosen control size.</summary>
    private static int ControlFontSize()
    {
      // User-chosen size for this presenter window (Fullscreen Presentation settings).
      switch (Properties.Settings.Default.Present_ControlSize)
      {
        case 0: return 12;  // Small
        case 2: return 20;  // Large
        default: return 14; // Medium
      }
    }
    /// <summary>Script index to show when the presenter opens (preserves where you were).</summary>
    public int StartScriptIndex { get; set; }
    /// <summary>Slide index to show when the presenter opens.</summary>
    public int StartSlideIndex { get; set; }

    private int StartSlideIndexClamped()
    {
      // Example: with 5 slides, a StartSlideIndex of 9 becomes 4, a negative one becomes 0, and an
      // empty script gives 0.
      int n = CurrentPresentationScript?.SlideScripts?.Count ?? 0;
      if (n == 0) return 0;
      return Math.Max(0, Math.Min(StartSlideIndex, n - 1));
    }

    public int LastScriptIndex => CurrentPresentationScriptIndex;
    public int LastSlideIndex => _slideIndex;

    public async Task PresentFrom(int scriptIndex, int slideIndex)
    {
      try
      {
        // An out-of-range script index is ignored and the current script stays. If the same slide
        // is already shown, MoveToSlideIndex returns false, but the window is still activated.
        if (scriptIndex >= 0 && scriptIndex < _scripts.Count) CurrentPresentationScriptIndex = scriptIndex;
        await MoveToSlideIndex(Math.Max(0, slideIndex), true);
        Activate();
      }
      catch (Exception ex) { Errors.ShowError(ex); }
    }

    private void UpdateGoToIndicator()
    {
      // Each digit restarts the 3-second timer, so the buffer is cleared 3 seconds after the last
      // key. The timer is created once and reused.
      if (_goToBuffer.Length == 0) { GoToIndicator.Visibility = Visibility.Collapsed; return; }
      GoToText.Text = "Go to slide " + _goToBuffer;
      GoToIndicator.Visibility = Visibility.Visible;
      if (_goToClearTimer == null)
      {
        _goToClearTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _goToClearTimer.Tick += (s, e) => ClearGoToBuffer();
      }
      _goToClearTimer.Stop();
      _goToClearTimer.Start();
    }
    private void ClearGoToBuffer()
    {
      _goToClearTimer?.Stop();
      _goToBuffer = "";
      GoToIndicator.Visibility = Visibility.Collapsed;
    }

    private async Task GoToTypedSlide(int slideNumber)
    {
      // Collects every script and slide pair with that slide number, in script order and then
      // slide order, and lets ShowSearchResult choose among them. With no match, nothing moves.
      _currentSearchValue = slideNumber;
      _currentSearchResultIndex = -1;
      _searchResults = new List<SearchResultEntry>();
      for (int scriptIndex = 0; scriptIndex < _scripts.Count; scriptIndex++)
        for (int slideIndex = 0; slideIndex < _scripts[scriptIndex].SlideScripts.Count; slideIndex++)
          if (_scripts[scriptIndex].SlideScripts[slideIndex].SlideNumber == slideNumber)
            _searchResults.Add(new SearchResultEntry { PresentationIndex = scriptIndex, SlideIndex = slideIndex });
      await ShowSearchResult();
    }
    private bool IsPagerSafe(System.Action action)
    {
      // The timer here is a local variable, so every call that returns false starts a new retry
      // timer.
      DispatcherTimer timer = null;
      return IsPagerSafe(action, ref timer);
    }
    private bool IsPagerSafe(System.Action action, ref DispatcherTimer timer)
    {
      // Uses the paginator's IsPageCountValid to evaluate whether or not paging properties are going to be accurate.
      // When they are not, it returns false and sets a timer that runs the passed-in action once they are.

      // If the page count is valid, the caller can go on
      if (IsPageCountValid)
      {
        return true;
      }

      if (timer == null)
      {
        timer = new DispatcherTimer();
        timer.Interval = new TimeSpan(0, 0, 0, 0, 1);
        timer.Tick += (sender, e) =>
        {
          if (IsPageCountValid)
          {
            ((DispatcherTimer)sender).Stop();
            action.Invoke();
          }
        };
        timer.Start();
      }
      else if (!timer.IsEnabled)
      {
        timer.Start();
      }

      return false;
    }

    private void OnGetPageCompleted()
    {
      if (IsPagerSafe(OnGetPageCompleted, ref _onGetPageCompletedTimer))
      {
        // "End of Presentation" is checked first and applies on the script's last slide even when
        // another script follows. "End of Section" shows only on the last page of a section's last
        // slide.
        if (ScriptPageViewer.CanGoToNextPage == false && _slideIndex == CurrentPresentationScript.SlideScripts.Count - 1)
        {
          _endTextBlock.Text = "End of Presentation";
          _endTextBlock.Visibility = Visibility.Visible;
        }
        else if (ScriptPageViewer.CanGoToNextPage == false && _slideIndexesOfLastSlideInEachSection.Contains(_slideIndex))
        {
          _endTextBlock.Text = "End of Section";
          _endTextBlock.Visibility = Visibility.Visible;
        }
        else
        {
          _endTextBlock.Visibility = Visibility.Hidden;
        }

        if (ScriptPageViewer.CanGoToNextPage)
        {
          // Example: page 2 of 3 shows "More Text (2/3)" in the red style. Extra pages take
          // priority over moving to the next slide.
          _nextButton.Content = $"More Text ({ScriptPageViewer.MasterPageNumber}/{ScriptPageViewer.PageCount})";
          _nextButton.Visibility = Visibility.Visible;
          _nextButton.Style = (Style)FindResource("RedButton");
        }
        else
        {
          // With no more pages, the button offers the next slide, then the next script, and is
          // collapsed at the very end.
          if (_slideIndex < CurrentPresentationScript.SlideScripts.Count - 1)
          {
            _nextButton.Content = "Next Slide";
            _nextButton.Visibility = Visibility.Visible;
            _nextButton.Style = (Style)FindResource("BlueButton");
          }
          else if (CurrentPresentationScriptIndex < _scripts.Count - 1)
          {
            _nextButton.Content = "Next Presentation";
            _nextButton.Visibility = Visibility.Visible;
            _nextButton.Style = (Style)FindResource("BlueButton");
          }
          else
          {
            _nextButton.Visibility = Visibility.Collapsed;
          }
        }

        _sectionTextBlock.Inlines.Clear();
        // Indexes _slideIndex directly, so this expects a slide to be shown.
        _sectionTextBlock.Inlines.Add(new Run($"{CurrentPresentationScript.SlideScripts[_slideIndex].SectionName}"));
        if (Properties.Settings.Default.Present_ShowFileName)
          _sectionTextBlock.Inlines.Add(new Run($"   {CurrentPresentationScript.PptxFileName}")
          { FontSize = 12, FontWeight = FontWeights.Normal });
      }
    }

    /// <summary>Shows the slide thumbnail and, when paging, splits paragraphs at sentence boundaries.</summary>
    private void OnPagesChanged()
    {
      // Waits until pagination is valid. Splitting runs only in paging mode, while the thumbnail
      // is positioned in every mode.
      if (IsPagerSafe(OnPagesChanged, ref _onPagesChangedTimer))
      {
        ShowThumbnail();
        if (_displayMethodForLongNotes == DisplayMethodForLongNotesEnum.paging)
        {
          SplitParagraphsAtSentenceBoundaries();
        }
      }
    }

    /// <summary>Given a page number, returns the FlowDocument's start & end text pointers & char offsets for that page.</summary>
    private void GetPageProperties(int pageIndex, out TextPointer startTextPointer, out int startCharOffset, out TextPointer endTextPointer, out int endCharOffset)
    {
      // The outputs start as null and 0, so a page whose segments cannot be read reports an end
      // offset of 0.
      startTextPointer = null;
      startCharOffset = 0;
      endTextPointer = null;
      endCharOffset = 0;

      try
      {
        // Uses reflection to read WPF's non-public HostedElementsCore, _textSegments and
        // CharOffset members of the page. Any failure is rethrown wrapped in a single exception.
        dynamic hostedElements = ReflectionHelper.GetPropertyValue(_documentPaginator.GetPage(pageIndex), "HostedElementsCore");
        dynamic textSegments = ReflectionHelper.GetFieldValue(hostedElements, "_textSegments") as IEnumerable;
        if (textSegments != null)
        {
          // With several segments, the last segment's start and end win.
          foreach (var textSegment in textSegments)
          {
            var startValue = ReflectionHelper.GetPropertyValue(textSegment, "Start") as TextPointer;
            if (startValue != null)
            {
              startTextPointer = startValue;
              var charOffsetStartValue = ReflectionHelper.GetPropertyValue(startTextPointer, "CharOffset");
              if (charOffsetStartValue is int)
              {
                startCharOffset = (int)charOffsetStartValue;
              }
            }

            var endValue = ReflectionHelper.GetPropertyValue(textSegment, "End") as TextPointer;
            if (endValue != null)
            {
              endTextPointer = endValue;
              var charOffsetEndValue = ReflectionHelper.GetPropertyValue(endTextPointer, "CharOffset");
              if (charOffsetEndValue is int)
              {
                endCharOffset = (int)charOffsetEndValue;
              }
            }
          }
        }

      }
      catch (Exception ex)
      {
        throw new Exception("Unable to get page properties for FlowDocument.", ex);
      }
    }

    /// <summary>For presentations that display on a single page, splits paragraphs at sentence boundaries based on the presentation settings,
    /// inserts a page break if needed, and breaks only at paragraph boundaries if the settings specify the option "Keep paragraphs together."</summary>
    private void SplitParagraphsAtSentenceBoundaries()
    {
      // Walks the document's paragraphs, keeping a running character count and, for each sentence
      // numbered across the whole document, the page it started and ended on. When a sentence
      // would cross the current page's end offset, the walk either moves to the next page or edits
      // the document and returns. An edit is a page break before the paragraph or a paragraph
      // break before the sentence. Each pass makes at most one edit; the changed layout can raise
      // PagesChanged, which runs this again.
      FlowDocument flowDoc = (FlowDocument)_documentPaginator.Source;
      int pageId = 0;
      Dictionary<int, int> documentSentenceEndPages = new Dictionary<int, int>();
      Dictionary<int, int> documentSentenceStartPages = new Dictionary<int, int>();
      // pageId, not i, chooses the page; it advances inside the walk.
      for (int i = 0; i < _documentPaginator.PageCount; i++)
      {
        GetPageProperties(pageId, out TextPointer startTextPointer, out int startCharOffset,
          out TextPointer endTextPointer, out int endCharOffset);

        // Running document text, with one space added after each paragraph, compared against the
        // page character offsets.
        StringBuilder documentTextSb = new StringBuilder();
        foreach (Block block in flowDoc.Blocks)
        {
          if (block is Paragraph paragraph)
          {
            Dictionary<int, Run> offsetsAndRuns = new Dictionary<int, Run>();
            StringBuilder paragraphTextSb = new StringBuilder();
            bool isParagraphWhiteSpace = true;
            foreach (Inline inline in paragraph.Inlines)
            {
              // Only non-empty Runs count; other inline kinds add no text and no offsets.
              if ((inline is Run run) && (run.Text != String.Empty))
              {
                isParagraphWhiteSpace = false;
                // The start offset of each run is recorded so that FindTextPointerToSplit can turn
                // a character count into a position.
                if (ReflectionHelper.GetPropertyValue(run.ContentStart, "CharOffset") is int runStartCharOffset)
                {
                  offsetsAndRuns.Add(runStartCharOffset, run);
                }
                paragraphTextSb.Append(run.Text);
              }
            }

            // The number of sentences recorded so far is the base number for this paragraph's
            // sentences.
            int documentSentenceCountBeforeParagraph = documentSentenceEndPages.Count;
            // A paragraph without text is removed when the sentence before it was recorded on an
            // earlier page; the pass then ends.
            if (isParagraphWhiteSpace && GetPreviousSentenceEndPage(
              documentSentenceStartPages, documentSentenceCountBeforeParagraph, 0) < pageId)
            {
              flowDoc.Blocks.Remove(paragraph);
              return;
            }

            // Splits after ., ! or ? followed by optional closing quotes and whitespace, when the
            // next character is an uppercase letter, optionally after opening quotes. There is no
            // split right after Dr, Mr, Mrs or Ms. The lookarounds keep every character. Example:
            // "He left. She stayed." gives "He left. " and "She stayed.".
            string[] sentences = Regex.Split(paragraphTextSb.ToString(),
              @"(?<=(?<!Dr|Mr|Mrs|Ms)[.!?]['’”""]*\s+)(?=[""“‘']*[A-Z])");
            int sentenceIndex = 0;
            while (sentenceIndex < sentences.Length)
            {
              // The whole sentence ends at or before the current page's end offset.
              if (documentTextSb.Length + sentences[sentenceIndex].Length <= endCharOffset)
              {
                // Landing exactly on the end offset means the page is full, so the next sentence
                // is measured against the following page.
                bool updatePageProperties = documentTextSb.Length + sentences[sentenceIndex].Length == endCharOffset;
                documentTextSb.Append(sentences[sentenceIndex]);
                if (sentences[sentenceIndex] != String.Empty && !documentSentenceStartPages.Keys.Contains(
                  documentSentenceCountBeforeParagraph + sentenceIndex))
                {
                  documentSentenceStartPages.Add(documentSentenceCountBeforeParagraph + sentenceIndex, pageId);
                }

                if (sentences[sentenceIndex] != String.Empty && !documentSentenceEndPages.Keys.Contains(
                  documentSentenceCountBeforeParagraph + sentenceIndex))
                {
                  documentSentenceEndPages.Add(documentSentenceCountBeforeParagraph + sentenceIndex, pageId);
                }

                // Never moves past the last page.
                if (updatePageProperties && pageId < _documentPaginator.PageCount - 1)
                {
                  GetPageProperties(++pageId, out startTextPointer, out startCharOffset, out endTextPointer, out endCharOffset);
                }
                sentenceIndex++;
              }
              else if (GetPreviousSentenceEndPage(documentSentenceStartPages,
                documentSentenceCountBeforeParagraph, sentenceIndex) < pageId)
              {
                // The sentence does not fit, but the sentence before it was recorded on an earlier
                // page, so this page boundary already falls between sentences. Record the sentence
                // and move on by pages.
                if (sentences[sentenceIndex] != String.Empty && !documentSentenceEndPages.Keys.Contains(
                  documentSentenceCountBeforeParagraph + sentenceIndex))
                {
                  documentSentenceEndPages.Add(documentSentenceCountBeforeParagraph + sentenceIndex, pageId);
                }

                // Advances one page at a time until the sentence fits. On the last page there is no
                // later page for it, so the walk ends there and pageId never runs past PageCount - 1.
                do
                {
                  if (pageId >= _documentPaginator.PageCount - 1)
                  {
                    return;
                  }
                  GetPageProperties(++pageId, out startTextPointer, out startCharOffset, out endTextPointer, out endCharOffset);
                }
                while (documentTextSb.Length + sentences[sentenceIndex].Length > endCharOffset);
              }
              else
              {
                // The sentence would straddle the page end. The first sentence of a paragraph gets
                // a page break before the whole paragraph; a later sentence is split off into a
                // new paragraph at the running offset.
                if (sentenceIndex == 0)
                {
                  paragraph.BreakPageBefore = true;
                  return;
                }
                // documentTextSb.Length is the character count before this sentence, and
                // FindTextPointerToSplit maps it into the run that contains it.
                TextPointer insertPointer = FindTextPointerToSplit(paragraph, documentTextSb.Length,
                  offsetsAndRuns);
                if (insertPointer == null)
                {
                  return;
                }
                insertPointer.InsertParagraphBreak();
                return;
              }
            }

            // Counts the paragraph separator as one character so the running total stays aligned
            // with the page offsets.
            documentTextSb.Append(" ");
          }
        }
      }
    }

    private int GetPreviousSentenceEndPage(Dictionary<int, int> documentSentenceEndPages,
      int sentencesFromPreviousParagraphsCount, int sentenceIndexInParagraph)
    {
      // Looks up the sentence just before the given one and returns -1 when that sentence has no
      // entry. Example: base 4 and index 0 look up key 3.
      int endPage = -1;
      if (documentSentenceEndPages != null && documentSentenceEndPages.ContainsKey(
        sentencesFromPreviousParagraphsCount + sentenceIndexInParagraph - 1))
      {
        endPage = documentSentenceEndPages[sentencesFromPreviousParagraphsCount + sentenceIndexInParagraph - 1];
      }

      return endPage;
    }

    private TextPointer FindTextPointerToSplit(Paragraph paragraph, int charOffset, Dictionary<int, Run> runDictionary)
    {
      // With no runs, the split point is the paragraph start.
      if (runDictionary.Count == 0)
      {
        return paragraph.ContentStart;
      }

      Run run = null;
      int runOffset = 0;
      // Picks the run with the largest start offset not above charOffset. Example: runs starting
      // at 10 and 40 with charOffset 52 choose the run at 40, giving offset 12 into it. An offset
      // before the first run gives null, and the caller makes no edit.
      foreach (var item in runDictionary.OrderByDescending(e => e.Key))
      {
        if (charOffset >= item.Key)
        {
          runOffset = item.Key;
          run = item.Value;
          break;
        }
      }

      if (run == null)
      {
        return null;
      }

      return run.ContentStart.GetPositionAtOffset(charOffset - runOffset);
    }

    private void ShowThumbnail()
    {
      // Sets the thumbnail's left margin to the x offset of the first text line, found by matching
      // WPF's internal line-visual type name; the other margins stay. If no line is found the
      // margin is unchanged, and the thumbnail is made visible either way.
      if (_isShowThumbnails)
      {
        // Position the thumbnail so it doesn't overlap the text.
        foreach (Visual visual in WpfElements.FindVisualChildren<Visual>(ScriptPageViewer))
        {
          if (visual.DependencyObjectType.SystemType.FullName == "MS.Internal.PtsHost.LineVisual")
          {
            double adjustX = ((Matrix)visual.TransformToAncestor(this).GetValue(MatrixTransform.MatrixProperty)).OffsetX;
            ThumbnailImage.Margin = new Thickness(adjustX, ThumbnailImage.Margin.Top, ThumbnailImage.Margin.Right, ThumbnailImage.Margin.Bottom);
            break;
          }
        }

        ThumbnailImage.Visibility = Visibility.Visible;
      }
    }

    public ICommand MoveLeft => new ActionCommand(async () =>
    {
      try
      {
        // Goes back a page within the slide first. Otherwise it shows the previous slide at its
        // last page, or the previous script's last slide at its last page. Each read of the
        // property returns a new command.
        if (ScriptPageViewer.CanGoToPreviousPage)
        {
          ScriptPageViewer.PreviousPage();
        }
        else if (_slideIndex > 0)
        {
          await MoveToSlideIndex(_slideIndex - 1, true);
          // Opens on the last page so that going backward continues from the end. The new document
          // may not be paginated yet, so the jump waits through IsPagerSafe.
          ScriptPageViewerSafeLastPage();
        }
        else if (CurrentPresentationScriptIndex > 0)
        {
          // The setter clears the cache and resets the slide index, so the move that follows
          // always loads.
          CurrentPresentationScriptIndex--;
          await MoveToSlideIndex(CurrentPresentationScript.SlideScripts.Count - 1, true);
          ScriptPageViewerSafeLastPage();
        }
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    });

    public ICommand MoveRight => new ActionCommand(async () =>
    {
      try
      {
        // The mirror of MoveLeft: next page first, then the next slide at its first page, then the
        // first slide of the next script; at the very end nothing happens.
        if (ScriptPageViewer.CanGoToNextPage)
        {
          ScriptPageViewerSafeNextPage();
        }
        else if (_slideIndex < CurrentPresentationScript.SlideScripts.Count - 1)
        {
          await MoveToSlideIndex(_slideIndex + 1, true);
        }
        else if (CurrentPresentationScriptIndex < _scripts.Count - 1)
        {
          CurrentPresentationScriptIndex++;
          await MoveToSlideIndex(0, true);
        }
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    });

    public ICommand ZoomIn => new ActionCommand(() => 
    { 
    try 
    { 
      // The check stops the zoom at the viewer's maximum; ZoomOut does the same at the minimum.
      if (ScriptPageViewer.CanIncreaseZoom) 
      { 
        ScriptPageViewer.IncreaseZoom(); 
      } 
    } 
    catch (Exception ex) 
    { 
      Errors.ShowError(ex); 
    } 
    });

    public ICommand ZoomOut => new ActionCommand(() => 
    { 
    try 
    { 
      if (ScriptPageViewer.CanDecreaseZoom) { ScriptPageViewer.DecreaseZoom(); } 
    } 
    catch (Exception ex) { Errors.ShowError(ex); } });

    public async Task<bool> MoveToSlideIndex(int desiredIndex, bool doResetSearchTextBox = true)
    {
      // Example: with 10 slides, a desired index of 15 becomes 9 and -3 becomes 0. Returns false
      // when that slide is already shown, or when a later move replaced it during a thumbnail
      // load.
      int limitedDesiredIndex = Math.Max(0, Math.Min(CurrentPresentationScript.SlideScripts.Count - 1, desiredIndex));
      if (limitedDesiredIndex == _slideIndex) return false;
      // Set before any await, so a later move sees it and the staleness checks below can tell
      // whether this move was superseded.
      _slideIndex = limitedDesiredIndex;
      SlideScript currentSlideScript = CurrentPresentationScript.SlideScripts[_slideIndex];

      // When driving PowerPoint, the show follows the presenter: move it to the
      // slide now shown here.
      if (_overlayMode && _drivePpt)
      {
        // Errors from moving the show are ignored, and the status text is refreshed afterwards.
        try { PowerPointShowController.GoToSlide(currentSlideScript.SlideNumber); } catch { }
        UpdateOverlayStatus();
      }

      // Reset search controls.
      ResetSearchControls(doResetSearchTextBox);

      // Update the slide info: slide number and thumbnail.
      SlideIdTextBlock.Text = currentSlideScript.FriendlyId;
      if (_isShowThumbnails)
      {
        // A slide without a Thumbnail delegate shows no image.
        var thumbnail = currentSlideScript.Thumbnail != null ? LoadImage(await currentSlideScript.Thumbnail()) : null;
        // A later move may have changed the slide (or script) during the load; that move shows its
        // own slide.
        if (CurrentPresentationScript.SlideScripts.ElementAtOrDefault(_slideIndex) != currentSlideScript) return false;
        ThumbnailImage.Source = thumbnail;
      }

      // Rehearsal pane: full slide preview (no script text).
      if (_showSlidePane)
      {
        // Loads the same bytes again as a separate image for the pane.
        var slideImage = currentSlideScript.Thumbnail != null ? LoadImage(await currentSlideScript.Thumbnail()) : null;
        if (CurrentPresentationScript.SlideScripts.ElementAtOrDefault(_slideIndex) != currentSlideScript) return false;
        SlidePaneImage.Source = slideImage;
      }

      // Update the flow document in the viewer.
      FlowDocument document;
      // A cached document already has its paginator handlers from when it was built. The cache
      // flag tells PagesChanged not to split it again.
      if (_slideDocumentsCache.ContainsKey(_slideIndex))
      {
        _isCurrentDocFromCache = true;
        document = _slideDocumentsCache[_slideIndex];
        _documentPaginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
        ScriptPageViewer.Document = document;
      }
      else
      {
        document = AddSlideToCache(currentSlideScript);
      }

      // Show "no script" cover when the slide has no real speaker text.
      bool noScript = true;
      // Checks top-level blocks only. Any run with visible text, or a NestableList with items,
      // counts as script; other block types never clear the cover.
      foreach (Block b in document.Blocks)
      {
        if (b is Paragraph p)
        {
          foreach (Inline inline in p.Inlines)
            if (inline is Run r && !string.IsNullOrWhiteSpace(r.Text)) { noScript = false; break; }
        }
        else if (b is NestableList list && list.ListItems.Count > 0) { noScript = false; break; }
        if (!noScript) break;
      }
      CoverNoScript.Visibility = noScript ? Visibility.Visible : Visibility.Hidden;

      return true;
    }

    /// <summary>Creates the FlowDocument for a slide, synchronously, and caches it.</summary>
    private FlowDocument AddSlideToCache(SlideScript slideScript)
    {
      // Builds the document, normalizes inline page breaks, detects [B] markers and applies them,
      // then stores the result under the current slide index. Next it sets the column layout,
      // hooks the paginator and shows the document. Manual markers turn paging on even when the
      // long-notes method is something else.
      _isCurrentDocFromCache = false;
      FlowDocument document = slideScript.ToFlowDocument(_notesFontProperties,
        _pageTextSplittingMethod == PageTextSplittingMethodEnum.keepParagraphsTogether);
      MainWindowViewModel.NormalizeInlinePageBreaks(document.Blocks);
      bool manualBreaks = DocumentHasManualPageBreak(document);
      bool paging = _displayMethodForLongNotes == DisplayMethodForLongNotesEnum.paging || manualBreaks;
      ApplyManualPageBreaks(document, paging);
      if (_overlayMode)
      {
        document.Background = System.Windows.Media.Brushes.Transparent;
      }

      // An existing entry is replaced, because Dictionary.Add throws on a duplicate key.
      if (_slideDocumentsCache.ContainsKey(_slideIndex))
      {
        _slideDocumentsCache[_slideIndex] = document;
      }
      else
      {
        _slideDocumentsCache.Add(_slideIndex, document);
      }

      // A non-flexible column width of Double.MaxValue gives one column across the page instead of
      // several.
      document.ColumnWidth = Double.MaxValue;
      document.IsColumnWidthFlexible = false;
      _documentPaginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
      // Handlers are attached once per built document; cached documents are reused without
      // attaching them again.
      AddEventHandlersToDocumentPaginator(_documentPaginator);
      ScriptPageViewer.Document = document;

      // Shrinking is skipped when manual breaks exist, because those require more than one page.
      if (_displayMethodForLongNotes == DisplayMethodForLongNotesEnum.shrinkToFit && !manualBreaks)
      {
        AutoReduceFontSizeToFit();
      }

      return document;
    }

    /// <summary>Remove blank [B] paragraphs; with paging, page each segment
    /// separately but NOT the slide's last segment (Alt-Enter at the very end
    /// of a slide must not create an extra empty page).</summary>
    private void ApplyManualPageBreaks(FlowDocument doc, bool paging)
    {
      // Handles nested Sections and List items through the BlockCollection overload.
      ApplyManualPageBreaks(doc.Blocks, paging);
    }

    private void ApplyManualPageBreaks(BlockCollection blocks, bool paging)
    {
      // The ToList snapshot lets marker paragraphs be removed while iterating.
      foreach (Block block in blocks.OfType<Block>().ToList())
      {
        if (block is Paragraph paragraph)
        {
          // The marker is matched after trimming, so surrounding spaces still count, but any other
          // text in the paragraph does not.
          string text = new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.Trim();
          if (text == PageBreakMarker)
          {
            // The break goes on the following block. A marker that is last in its collection has
            // no next block and adds no page. Without paging, markers are simply removed.
            if (paging && paragraph.NextBlock != null)
              paragraph.NextBlock.BreakPageBefore = true;
            blocks.Remove(paragraph);
          }
        }
        else if (block is Section section)
        {
          ApplyManualPageBreaks(section.Blocks, paging);
        }
        else if (block is List list)
        {
          foreach (ListItem item in list.ListItems)
            ApplyManualPageBreaks(item.Blocks, paging);
        }
      }
    }

    private static bool DocumentHasManualPageBreak(FlowDocument doc)
    {
      return HasManualPageBreak(doc.Blocks);
    }

    private static bool HasManualPageBreak(BlockCollection blocks)
    {
      // Searches recursively through Sections and List items and stops at the first marker found.
      return blocks.OfType<Block>().Any(b =>
      {
        if (b is Paragraph paragraph)
        {
          return new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.Trim() == PageBreakMarker;
        }

        if (b is Section section)
        {
          return HasManualPageBreak(section.Blocks);
        }

        if (b is List list)
        {
          return list.ListItems.Any(li => HasManualPageBreak(li.Blocks));
        }

        return false;
      });
    }

    private void AddEventHandlersToDocumentPaginator(DocumentPaginator paginator)
    {
      // Subscribes both paginator events so page-dependent updates run after each layout pass.
      if (_documentPaginator != null)
      {
        paginator.GetPageCompleted += _documentPaginator_GetPageCompleted;
        paginator.PagesChanged += _documentPaginator_PagesChanged;
      }
    }

    private void _documentPaginator_GetPageCompleted(object sender, GetPageCompletedEventArgs e)
    {
      try
      {
        // Errors are reported here because an exception cannot propagate out of a paginator event.
        OnGetPageCompleted();
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    }

    private void _documentPaginator_PagesChanged(object sender, PagesChangedEventArgs e)
    {
      try
      {
        // After a zoom change, every cached document except the current one is dropped, because
        // its page splits were made at the old zoom. The current document is treated as new so it
        // gets split again.
        if (_zoomLevel != ScriptPageViewer.Zoom)
        {
          foreach (var slideCache in _slideDocumentsCache.Where(s => s.Key != _slideIndex).ToList())
          {
            _slideDocumentsCache.Remove(slideCache.Key);
          }

          _isCurrentDocFromCache = false;
          _zoomLevel = ScriptPageViewer.Zoom;
        }

        // A cached document at the same zoom was already split, so the handler stops here.
        if (_isCurrentDocFromCache)
        {
          return;
        }

        OnPagesChanged();
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    }
    private void AutoReduceFontSizeToFit()
    {
      // Lowers the font by 1 and relays out until the text fits on one page or the size reaches 1.
      // Each step may wait through IsPagerSafe and then call itself again. Example: a 20 pt
      // document that fits at 17 pt takes 3 steps.
      if (IsPagerSafe(AutoReduceFontSizeToFit))
      {
        if (ScriptPageViewer.PageCount == 1)
        {
          return;
        }
        else if (ScriptPageViewer.PageCount > 1 && ((FlowDocument)ScriptPageViewer.Document).FontSize > 1)
        {
          --((FlowDocument)ScriptPageViewer.Document).FontSize;
          ScriptPageViewer.UpdateLayout();
          AutoReduceFontSizeToFit();
        }
      }
    }

    private static BitmapImage? LoadImage(byte[] imageData)
    {
      // Null or empty bytes give null, so the slide shows no image.
      if (imageData == null || imageData.Length == 0)
      {
        return null;
      }

      BitmapImage image = new BitmapImage();
      using (MemoryStream mem = new MemoryStream(imageData))
      {
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the image keeps its pixels after the
        // MemoryStream is disposed.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = mem;
        image.EndInit();
      }

      return image;
    }

    private async void EditCurrentSlide()
    {
      try
      {
        // Does nothing without a handler or before a slide is shown. The overlay drops Topmost
        // while the editor is open and restores it even if editing throws; the slide is then
        // rebuilt from the edited data.
        if (EditSlideRequested == null) return;
        int idx = _slideIndex;
        if (idx < 0) return;
        bool wasTopmost = Topmost;
        if (_overlayMode) Topmost = false;
        try { await EditSlideRequested(CurrentPresentationScript, idx); }
        finally { if (_overlayMode) Topmost = wasTopmost; }
        await RefreshSlide(idx);
        Activate();
      }
      catch (Exception ex) { Errors.ShowError(ex); }
    }

    private async Task RefreshSlide(int idx)
    {
      // Drops the cached document so that it is rebuilt from the edited slide.
      _slideDocumentsCache.Remove(idx);
      if (idx == _slideIndex)
      {
        // -1 stops MoveToSlideIndex from returning early for the same index. The two page handlers
        // then run directly, because a cached document may not raise the events that normally
        // update the labels and splitting.
        _slideIndex = -1;
        await MoveToSlideIndex(idx, true);
        OnPagesChanged();
        OnGetPageCompleted();
      }
    }

    public ICommand CloseFullScreen => new ActionCommand(() =>
    {
      try
      {
        Close();
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    });

    /// <summary>
    /// Returns a new command on each read; it switches between full screen and windowed using
    /// _isFullScreen.
    /// </summary>
    public ICommand ToggleFullScreen => new ActionCommand(() => SetFullScreen(!_isFullScreen));

    private void SetFullScreen(bool full)
    {
      if (full)
      {
        // Bounds are saved only from Normal state, so a window that is already maximized does not
        // overwrite the windowed rectangle.
        if (WindowState == WindowState.Normal)
          _lastWindowedBounds = new Rect(Left, Top, Width, Height);
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;
      }
      else
      {
        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.SingleBorderWindow;
        ResizeMode = ResizeMode.CanResize;
        // Saved bounds are applied only if their width is positive; otherwise the window keeps its
        // current size and position.
        if (_lastWindowedBounds is Rect b && b.Width > 0) { Left = b.Left; Top = b.Top; Width = b.Width; Height = b.Height; }
      }
      _isFullScreen = full;
    }

    public void ScriptPageViewerSafeLastPage()
    {
      // Waits until pagination is valid, because LastPage on a document still being paginated does
      // not reach the real last page.
      if (IsPagerSafe(ScriptPageViewerSafeLastPage))
      {
        ScriptPageViewer.LastPage();
      }
    }

    public void ScriptPageViewerSafeNextPage()
    {
      if (IsPagerSafe(ScriptPageViewerSafeNextPage))
      {
        ScriptPageViewer.NextPage();
      }
    }

    /// <summary>
    /// One match for a typed slide number: the script index, and the slide index within that
    /// script.
    /// </summary>
    public class SearchResultEntry
    {
      public int PresentationIndex { get; set; }
      public int SlideIndex { get; set; }
    }

    /// <summary>Shows the current search result.</summary>
    private async Task ShowSearchResult()
    {
      // Example: matches at (0,2) and (1,5) with the current position at (1,0) choose the second
      // match. If no match lies at or after the current position, FirstOrDefault gives 0, which
      // wraps to the first match. The script is switched first, and the move runs with
      // doResetSearchTextBox set to false.
      if (_searchResults.Count > 0)
      {
        if (_currentSearchResultIndex < 0)
        {
          _currentSearchResultIndex = _searchResults.Select((entry, index) => new { entry, index })
            .Where(pair => pair.entry.PresentationIndex > CurrentPresentationScriptIndex
              || (pair.entry.PresentationIndex == CurrentPresentationScriptIndex && pair.entry.SlideIndex >= _slideIndex))
            .Select(pair => pair.index).FirstOrDefault();
        }

        CurrentPresentationScriptIndex = _searchResults[_currentSearchResultIndex].PresentationIndex;
        await MoveToSlideIndex(_searchResults[_currentSearchResultIndex].SlideIndex, false);
      }
    }

    /// <summary>Resets the search controls to a default state.</summary>
    private void ResetSearchControls(bool doResetTextBox)
    {
      // Clears any pending typed slide number, so every slide move cancels a jump in progress.
      ClearGoToBuffer();
    }
  }
}
