/*
 * Draws a small overlay on a WPF panel that compares how long the presenter has spent against a
 * precomputed rehearsal estimate. TryAttach checks inputs, entitlement and settings, builds the
 * estimate, and only then creates the meter. The constructor adds the overlay to the host, starts
 * two stopwatches (whole run and current slide) and a dispatcher timer. Each Tick polls the
 * supplied slide-index callback, restarts the per-slide stopwatch when the index changes, and
 * rewrites both lines with text and a colour chosen by PaceBrush. Detach stops the timing and
 * removes the overlay.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ScriptAssistant.Documents;
using ScriptAssistant.Properties;

namespace ScriptAssistant;

/// <summary>
/// A little pacing meter floating over the deck viewer — this slide's elapsed
/// vs estimate, and total drift vs plan.
/// Timing data only; it shows durations, never the words. Display-only: it
/// does not take mouse input from the surface it floats over.
/// </summary>
internal sealed class PacingMeter
{
    /// <summary>
    /// Refresh period in milliseconds, so the text updates about four times a second.
    /// </summary>
    private const int TickMs = 250;

    private static readonly Brush Caption = new SolidColorBrush(Color.FromArgb(0xB0, 0xFF, 0xFF, 0xFF));
    private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(0x57, 0xD9, 0x83));
    private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(0xF5, 0xB5, 0x4A));
    private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(0xF1, 0x73, 0x6B));

    /// <summary>
    /// Returns null instead of throwing when any argument is missing, the feature or setting is
    /// off, or the estimate has no slides or no positive total, so callers must check for null
    /// before calling Detach.
    /// </summary>
    public static PacingMeter TryAttach(
        Panel host,
        PresentationScript script,
        System.Func<int> currentSlide,
        HorizontalAlignment hAlign = HorizontalAlignment.Right,
        Thickness? margin = null)
    {
        if (host == null || script == null || currentSlide == null) return null;
        if (!Entitlements.Has(Feature.RehearsalTiming)) return null;
        if (!Settings.Default.Rehearsal_ShowPacingMeter) return null;
        int wpm = RehearsalEstimator.ClampWpm(Settings.Default.Rehearsal_WordsPerMinute);
        var estimate = RehearsalEstimator.Estimate(script, wpm);
        if (estimate.Slides.Count == 0 || estimate.Total <= TimeSpan.Zero) return null;
        return new PacingMeter(host, currentSlide, estimate, hAlign, margin);
    }

    private readonly System.Func<int> _currentSlide;
    private readonly RehearsalEstimate _estimate;
    /// <summary>
    /// Clamped to 0..2: 0 shows only the slide line, 1 only the total line, 2 both.
    /// </summary>
    private readonly int _displayMode;
    private readonly Border _root;
    private readonly StackPanel _slideLine;
    private readonly StackPanel _totalLine;
    private readonly TextBlock _slideValue;
    private readonly TextBlock _totalValue;
    private readonly DispatcherTimer _timer;
    private readonly Stopwatch _total = new();
    private readonly Stopwatch _slide = new();
    private int _lastSlide = -1;

    private PacingMeter(
        Panel host,
        System.Func<int> currentSlide,
        RehearsalEstimate estimate,
        HorizontalAlignment hAlign,
        Thickness? margin)
    {
        _currentSlide = currentSlide;
        _estimate = estimate;
        _displayMode = Math.Max(0, Math.Min(2, Settings.Default.Rehearsal_MeterDisplayMode));

        _root = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x14, 0x3C, 0x5C)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 7, 12, 7),
            Margin = margin ?? new Thickness(0, 14, 14, 0),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = hAlign,
            SnapsToDevicePixels = true,
            IsHitTestVisible = false
        };
        Panel.SetZIndex(_root, 60);

        var stack = new StackPanel();
        _root.Child = stack;
        _slideLine = MakeLine("THIS SLIDE", out _slideValue);
        _totalLine = MakeLine("TOTAL", out _totalValue);
        stack.Children.Add(_slideLine);
        stack.Children.Add(_totalLine);
        _slideLine.Visibility = _displayMode == 1 ? Visibility.Collapsed : Visibility.Visible;
        _totalLine.Visibility = _displayMode == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The gap above the total line is needed only when both lines are stacked.
        _totalLine.Margin = _displayMode == 2 ? new Thickness(0, 3, 0, 0) : new Thickness(0);

        host.Children.Add(_root);

        // Both stopwatches must be running before the first Tick reads their elapsed times.
        _total.Start();
        _slide.Start();
        // Rendering once immediately fills the text instead of leaving it blank for the first 250
        // ms.
        Tick(null, null);
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(TickMs) };
        _timer.Tick += Tick;
        _timer.Start();
    }

    /// <summary>Caption + value line; outputs the value TextBlock for ticking.</summary>
    private static StackPanel MakeLine(string caption, out TextBlock value)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock
        {
            Text = caption,
            Foreground = Caption,
            FontFamily = Poppins,
            FontSize = 10,
            MinWidth = 74,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 8, 1)
        });
        value = new TextBlock
        {
            Foreground = Caption,
            FontFamily = Poppins,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        row.Children.Add(value);
        return row;
    }

    private void Tick(object sender, System.EventArgs e)
    {
        try
        {
            int n = _estimate.Slides.Count;
            if (n == 0) return;
            // The callback's index is clamped into the estimate's range, so out-of-range values
            // show the first or last slide.
            int i = _currentSlide();
            if (i < 0) i = 0; else if (i >= n) i = n - 1;
            // Because _lastSlide starts at -1, the first tick always counts as a slide change and
            // restarts the per-slide stopwatch.
            if (i != _lastSlide)
            {
                _slide.Restart();
                _lastSlide = i;
            }
            SlideEstimate slide = _estimate.Slides[i];
            TimeSpan slideElapsed = _slide.Elapsed;
            TimeSpan slideBudget = slide.EstimatedTime;
            _slideValue.Text = F(slideElapsed) + " / " + F(slideBudget);
            _slideValue.Foreground = PaceBrush(slideElapsed - slideBudget, slideBudget);

            TimeSpan totalElapsed = _total.Elapsed;
            // Drift compares total elapsed time with the current slide's Cumulative estimate;
            // positive means behind plan.
            TimeSpan totalDrift = totalElapsed - slide.Cumulative;
            _totalValue.Text = F(totalElapsed) + "   " + DriftText(totalDrift);
            _totalValue.Foreground = PaceBrush(totalDrift, slide.Cumulative);
        }
        catch (Exception ex) { Utilities.Logger.Default.Write(ex, "Pacing meter tick"); }
    }

    /// <summary>
    /// With no positive budget the neutral caption colour is used. Otherwise, zero or negative
    /// delta is green. A positive delta is amber up to 10% of the budget, but never less than 2
    /// seconds, and red beyond that. Example: budget 60 s gives a 6 s threshold, so 5 s over is
    /// amber and 7 s is red. A 10 s budget gives a 2 s threshold.
    /// </summary>
    private static Brush PaceBrush(TimeSpan delta, TimeSpan budget)
    {
        if (budget <= TimeSpan.Zero) return Caption;
        if (delta <= TimeSpan.Zero) return Green;
        double amberSeconds = Math.Max(2.0, budget.TotalSeconds * 0.10);
        return delta.TotalSeconds <= amberSeconds ? Amber : Red;
    }

    private static string DriftText(TimeSpan drift)
    {
        // Drift within one second either way, inclusive, reads as on pace.
        if (drift < TimeSpan.FromSeconds(-1)) return F(drift) + " ahead";
        if (drift > TimeSpan.FromSeconds(1)) return F(drift) + " over";
        return "on pace";
    }

    private static string F(TimeSpan t) => RehearsalEstimator.FormatTime(t);

    public void Detach()
    {
        // Stopping the timer is what ends the ticks. Removal only happens if the overlay still has
        // a Panel parent.
        _timer?.Stop();
        _total.Stop();
        _slide.Stop();
        if (_root?.Parent is Panel host) host.Children.Remove(_root);
    }

    /// <summary>
    /// Static initializers finish before the constructor runs, so MakeLine sees this font even
    /// though it is declared last.
    /// </summary>
    private static readonly FontFamily Poppins = new("Poppins");
}
