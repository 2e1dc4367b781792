/*
 * Checks a Velopack release feed for a newer version, either at startup or when the user asks, and
 * guides the user through installing it. Both entry points build an UpdateManager, stop if the app
 * isn't running as an installed copy, and pass any update found to PromptAndApplyAsync. That
 * method asks for consent in an UpdateAvailableWindow and then runs a modal UpdateProgressWindow.
 * A failure the progress window records is rethrown and caught by the callers, which report it
 * through Errors.ShowError. The startup path stays silent when nothing is available, while the
 * manual path tells the user.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Velopack;
using Velopack.Sources;

namespace ScriptAssistant.Updates
{
    internal static class UpdateService
    {
        private static string FeedUrl => "https://updates.example/releases/";

        public static async Task CheckOnStartupAsync()
        {
            try
            {
                // Waits 2.5 s before contacting the feed, so the check runs after startup rather
                // than during it.
                await Task.Delay(2500).ConfigureAwait(true);
                var mgr = new UpdateManager(FeedUrl);
                // A copy not installed through Velopack can't apply updates, so the startup check
                // ends quietly.
                if (!mgr.IsInstalled)
                {
                    return;
                }

                UpdateInfo info = await mgr.CheckForUpdatesAsync().ConfigureAwait(true);
                // A null result means the feed has nothing newer than the running version.
                if (info == null)
                {
                    return;
                }

                await PromptAndApplyAsync(mgr, info).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Errors.ShowError(ex);
            }
        }

        public static async Task CheckManualAsync()
        {
            try
            {
                var mgr = new UpdateManager(FeedUrl);
                if (!mgr.IsInstalled)
                {
                    MessageBox.Show("Automatic updates are available in the installed version of ScriptAssist.", "ScriptAssist", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                UpdateInfo info = await mgr.CheckForUpdatesAsync().ConfigureAwait(true);
                if (info == null)
                {
                    MessageBox.Show("You're on the latest version.", "ScriptAssist", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                await PromptAndApplyAsync(mgr, info).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Errors.ShowError(ex);
            }
        }

        /// <summary>
        /// Everything here runs synchronously: both dialogs block in ShowDialog, and the returned
        /// task is always already complete.
        /// </summary>
        private static Task PromptAndApplyAsync(UpdateManager mgr, UpdateInfo info)
        {
            var prompt = new UpdateAvailableWindow(info.TargetFullRelease.Version.ToString());
            Window owner = Application.Current?.MainWindow;
            // The dialog is attached to the main window only when that window is visible;
            // otherwise it is centered on the screen.
            if (owner != null && owner.IsVisible)
            {
                prompt.Owner = owner;
            }
            else
            {
                prompt.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // A closed or cancelled prompt returns false or null, and both count as declining.
            if (!prompt.ShowDialog().GetValueOrDefault())
            {
                return Task.CompletedTask;
            }

            var progressWindow = new UpdateProgressWindow(mgr, info);
            ShowProgressWindow(progressWindow);
            // If downloading or applying failed, the progress window kept the exception in Error,
            // and rethrowing it sends it to the caller's catch block.
            if (progressWindow.Error != null)
            {
                throw progressWindow.Error;
            }

            return Task.CompletedTask;
        }

        private static void ShowProgressWindow(UpdateProgressWindow progressWindow)
        {
            Window owner = Application.Current?.MainWindow;
            if (owner != null && owner.IsVisible)
            {
                progressWindow.Owner = owner;
            }
            else
            {
                progressWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            progressWindow.ShowDialog();
        }
    }
}
