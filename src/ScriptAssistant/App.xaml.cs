using ScriptAssistant.Documents;
using ScriptAssistant.Properties;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using MediaBrush = System.Windows.Media.Brush;
using Window = System.Windows.Window;

namespace ScriptAssistant
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Velopack must be the first thing the app does: it handles the
            // install/update/uninstall lifecycle hooks and exits immediately in
            // those modes. In normal run mode it's a no-op and we continue.
            Velopack.VelopackApp.Build().Run();

            var app = new App();
            app.InitializeComponent();
            app.Run();
        }

        /// <summary>
        /// Carries user settings across a version change: requests an upgrade
        /// from any older version and persists.
        /// </summary>
        private static void MigrateSettingsAcrossVersions()
        {
            var s = global::ScriptAssistant.Properties.Settings.Default;
            try
            {
                if (s.UpgradeRequired)
                {
                    s.Upgrade();                 // Copy from ANY older version path if one is found
                    s.UpgradeRequired = false;   // Reset flag so we don't re-trigger on next load
                    s.Save();                  // Persist this version's settings
                }
            }
            catch (Exception e)
            {
                // A corrupt/unwritable settings store must not block startup.
                try
                {
                    Utilities.Logger.Default
                        .Write(e, "Settings upgrade on version change");
                }
                catch { /* logging itself must never block startup */ }
            }
        }

        /// <summary>
        /// Handlers are attached before anything else so failures in settings migration, sign-in or
        /// theming are also logged.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Last-resort guards: an unhandled exception must never kill the
            // whole editor. Log it, let the UI keep running.
            DispatcherUnhandledException += (s, ex) =>
            {
                try { Utilities.Logger.Default.Write(ex.Exception, "Unhandled dispatcher exception (recovered)"); } catch { }
                // Marking the exception handled keeps the dispatcher running instead of
                // terminating the process.
                ex.Handled = true;
            };

            // This handler can only log; the runtime still terminates after an AppDomain-level
            // unhandled exception.
            AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
            {
                try
                {
                    // Non-exception throwables are wrapped so the logger always receives an
                    // Exception.
                    var err = ex.ExceptionObject as Exception
                              ?? new Exception("Non-CLR fatal: " + ex.ExceptionObject?.ToString());
                    Utilities.Logger.Default.Write(err, "Fatal unhandled exception (AppDomain)");
                }
                catch { }
            };

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, ex) =>
            {
                try { Utilities.Logger.Default.Write(ex.Exception, "Unobserved task exception"); } catch { }
                // Marking it observed stops the runtime from escalating the unobserved task
                // exception.
                ex.SetObserved();
            };

            // Runs before any code reads Settings.Default, so reads see the migrated values.
            MigrateSettingsAcrossVersions();

            // Relative paths resolve against the install folder, not the folder the app was
            // launched from.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            ApplicationThemeManager.Apply(
                ApplicationTheme.Light,
                WindowBackdropType.Mica,
                updateAccent: true
            );
            ApplicationAccentColorManager.Apply(
    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F58220"), // orange accent
    ApplicationTheme.Light,
    apply: false,
    updateAccent: false
);

            // Reconnect to the account from the stored session.
            Account.AuthSession.Load();

            // Tier gate. Without active access, ask the user to sign in and
            // exit without showing the main window if they don't.
            bool paidStart;
            // A throwing access check counts as no access, so startup falls into the sign-in path
            // rather than crashing.
            try { paidStart = Account.AuthSession.HasActiveAccess; }
            catch { paidStart = false; }
            if (!paidStart)
            {
                // Keep the app alive while the sign-in dialog is the only window.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                bool proceed = false;
                try
                {
                    var sign = new SignInWindow();
                    proceed = sign.ShowDialog() == true;
                }
                catch { proceed = false; }
                // Restored before the main window exists so closing it ends the app normally.
                ShutdownMode = ShutdownMode.OnLastWindowClose;
                if (!proceed)
                {
                    // Returning here, before the main window is created, ends the app without it.
                    Shutdown();
                    return;
                }
            }

            // Only reached with active access or a confirmed sign-in; this is where the main
            // window gets created.
            base.OnStartup(e);
            new MainWindow().Show();

            // Refresh account/tier data in the background.
            Account.AccountApi.RefreshAsync();

            // Background update check.
            Updates.UpdateService.CheckOnStartupAsync();
        }

    }
}
