/*
 * Shows a modal window that downloads an update through a Velopack UpdateManager, then applies it
 * and restarts. When the window loads it starts a looping glint animation and the download. The
 * first progress report changes the status text, and a finished download shows a closing message,
 * waits briefly and calls ApplyUpdatesAndRestart. The window refuses to close until _allowClose is
 * set, which happens just before applying or after a failure; on failure the exception is kept in
 * Error for the caller.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Velopack;

namespace ScriptAssistant.Updates
{
    public partial class UpdateProgressWindow : Window
    {
        /// <summary>
        /// One sweep cycle lasts SweepDuration plus SweepPause, 1415 ms in all: the glint crosses
        /// in the first 1100 ms and holds still for the remaining 315 ms before repeating.
        /// </summary>
        private static readonly TimeSpan SweepDuration = TimeSpan.FromMilliseconds(1100);
        private static readonly TimeSpan SweepPause = TimeSpan.FromMilliseconds(315);

        private readonly UpdateManager _manager;
        private readonly UpdateInfo _info;
        /// <summary>
        /// The Closing handler checks this gate, and while it is false every close attempt,
        /// including the title-bar button, is cancelled.
        /// </summary>
        private bool _allowClose;
        private bool _downloadStarted;

        public Exception Error { get; private set; }

        public UpdateProgressWindow(UpdateManager manager, UpdateInfo info)
        {
            InitializeComponent();
            _manager = manager;
            _info = info;
            VersionText.Text = $"Version {info.TargetFullRelease.Version}";
            WireUp();
        }

        private void WireUp()
        {
            Loaded += OnLoaded;
            Closing += (object s, CancelEventArgs e) =>
            {
                if (!_allowClose)
                {
                    e.Cancel = true;
                }
            };
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            StartMarquee();
            try
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, which the
                // StatusText and Close calls after it need.
                await _manager.DownloadUpdatesAsync(_info, OnDownloadProgress).ConfigureAwait(true);
                ShowInstallingState();
                await Task.Delay(500).ConfigureAwait(true);
                // This is set before ApplyUpdatesAndRestart so the Closing handler doesn't cancel
                // the shutdown that call triggers.
                _allowClose = true;
                _manager.ApplyUpdatesAndRestart(_info);
            }
            catch (Exception ex)
            {
                Error = ex;
                _allowClose = true;
                Close();
            }
        }

        private void OnDownloadProgress(int percent)
        {
            // Progress can arrive on a background thread, so the call is re-run synchronously on
            // the UI thread before StatusText is touched.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => OnDownloadProgress(percent));
                return;
            }

            // Only the first report changes the text; later ones do nothing.
            if (!_downloadStarted)
            {
                _downloadStarted = true;
                StatusText.Text = "Downloading and applying the update. This can take a minute on a slow connection.";
            }
        }

        private void ShowInstallingState()
        {
            StatusText.Text = "Finishing up and restarting ScriptAssist…";
        }

        private void StartMarquee()
        {
            double trackWidth = MarqueeTrack.ActualWidth;
            double glintWidth = MarqueeGlint.Width;
            // Before the track is measured, ActualWidth can be zero or NaN, so a fixed width is
            // used instead.
            if (double.IsNaN(trackWidth) || trackWidth <= 0d)
            {
                trackWidth = 354d;
            }

            var animation = new DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = RepeatBehavior.Forever,
                Duration = new Duration(SweepDuration + SweepPause)
            };
            // For example, with a 40-wide glint and a 354-wide track, X runs from -40 to 354 in
            // 1100 ms, so the glint enters fully from the left and ends at the right edge.
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(-glintWidth, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(trackWidth, KeyTime.FromTimeSpan(SweepDuration)));
            GlintTransform.BeginAnimation(TranslateTransform.XProperty, animation);
        }
    }
}
