/*
 * Code-behind for the options window: the constructor binds a new view model as DataContext, gives
 * it a close action if it lacks one, then fills the Account tab from the cached auth session.
 * Click handlers confirm sign-out, clear the session and shut the app down; run a manual update
 * check; open the subscription portal; show the VoiceSync log in Explorer; and copy in or remove a
 * custom Word-export logo, storing its path on the view model. A converter maps an enum value to a
 * radio button's checked state and back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shapes;

namespace ScriptAssistant
{
    /// <summary>
    /// Interaction logic for OptionsWindow.xaml
    /// </summary>
    public partial class OptionsWindow : Window
    {
        public OptionsWindow()
        {
            InitializeComponent();
            var vm = new OptionsWindowViewModel(this);
            this.DataContext = vm;
            // The ??= keeps any CloseAction the view model already set; only a null one is
            // replaced with closing this window.
            vm.CloseAction ??= () => this.Close();
            // Must run after InitializeComponent, because it writes to named XAML elements that
            // exist only once that has run.
            PopulateAccountTab();
        }

        /// <summary>
        /// Fills the Account tab: who's signed in, what plan they have, any trial
        /// state, and the app version. Reads the cached session.
        /// </summary>
        void PopulateAccountTab()
        {
            // App version, shown for support purposes.
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            AppVersionText.Text = v == null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";

            var s = Account.AuthSession.Current;
            // A session without a token counts as signed out: placeholders go in, trial text is
            // hidden, Sign out is disabled, and no other session field is read.
            if (s == null || string.IsNullOrEmpty(s.Token))
            {
                AccountEmailText.Text = "Not signed in";
                AccountPlanText.Text = "—";
                AccountStatusText.Text = "—";
                AccountTrialText.Visibility = Visibility.Collapsed;
                SignOutButton.IsEnabled = false;
                return;
            }
            AccountEmailText.Text = string.IsNullOrEmpty(s.Email) ? "(unknown)" : s.Email;
            AccountPlanText.Text = FriendlyPlan(s);
            AccountStatusText.Text = FriendlyStatus(s.Status);

            // During a trial, say when it ends.
            if (s.Status == "Trialing")
            {
                // Falls back to the token expiry when no trial end is recorded.
                var ends = s.TrialEndsUtc ?? s.TokenExpiryUtc;
                // Ceiling rounds a partial day up: 1.2 days left gives 2, 0.3 gives 1. Once the
                // end has passed, the difference is negative and rounds to 0 or less, so the
                // "ended" text shows. Exactly 1 drops the plural "s".
                var daysLeft = (int)Math.Ceiling((ends - DateTime.UtcNow).TotalDays);
                AccountTrialText.Text = daysLeft <= 0
                    ? "Your free trial has ended."
                    : $"Your free trial ends in {daysLeft} day{(daysLeft == 1 ? "" : "s")} — you won't be charged until then, and you can cancel anytime, right here in the app.";
                AccountTrialText.Visibility = Visibility.Visible;
            }
            else
            {
                AccountTrialText.Visibility = Visibility.Collapsed;
            }
        }

        static string FriendlyPlan(Account.AuthSessionData s)
        {
            // The trial status wins over Plan, so a trialing account shows this label whatever
            // Plan holds.
            if (s.Status == "Trialing") return "Pro (free trial)";
            // Any plan other than these two, null included, shows a dash.
            return s.Plan switch
            {
                "Pro" => "Pro",
                "Standard" => "Standard",
                _ => "—"
            };
        }

        static string FriendlyStatus(string? status)
        {
            // Unknown non-empty statuses are shown as they are; null or empty shows a dash.
            return status switch
            {
                "Trialing" => "Free trial",
                "Active" => "Active",
                "PastDue" => "Payment past due",
                "Canceled" => "Cancelled",
                _ => string.IsNullOrEmpty(status) ? "—" : status
            };
        }

        /// <summary>
        /// Signs the user out: clears the local session and closes the app, so the
        /// next launch starts at the sign-in screen. Confirms first because it ends
        /// the session.
        /// </summary>
        void SignOut_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var result = System.Windows.MessageBox.Show(
                "Sign out of ScriptAssist? You'll need to sign in again to use the app.",
                "Sign out",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);
            // Any answer but Yes, including closing the box, leaves the session untouched.
            if (result != System.Windows.MessageBoxResult.Yes) return;

            // The session is cleared before the confirmation and shutdown, so it is gone even if
            // the app is killed at the message box.
            Account.AuthSession.Clear();
            System.Windows.MessageBox.Show(
                "You've been signed out. ScriptAssist will now close.",
                "Signed out",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// "Check for updates" on the Account tab.
        /// </summary>
        async void CheckForUpdates_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Any result or message from the check comes from the update service; this handler
            // adds no UI of its own.
            await Updates.UpdateService.CheckManualAsync();
        }

        /// <summary>
        /// Opens the subscription management portal, keeping the button disabled
        /// while it does.
        /// </summary>
        async void ManageSubscription_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The finally block turns the button back on even when OpenAsync throws, which
                // also blocks double-clicks while the portal opens.
                ManageSubscriptionButton.IsEnabled = false;
                await Account.AccountPortal.OpenAsync();
            }
            finally
            {
                ManageSubscriptionButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens the folder holding ScriptAssist's VoiceSync diagnostic log, with
        /// the file selected.
        /// </summary>
        void OpenVoiceLogFolder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                string file = VoiceTracker.LogFilePath;
                if (System.IO.File.Exists(file))
                {
                    // The quotes keep a path with spaces as one argument to Explorer's /select
                    // switch.
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + file + "\"");
                }
                else
                {
                    System.Windows.MessageBox.Show(this,
                        "There is no VoiceSync log yet.\n\nTurn on \"Save a diagnostic log\" above, run VoiceSync once (start a present mode and speak), then click this button again to find the file.",
                        "VoiceSync diagnostic log",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
            }
            catch { }
        }

        /// <summary>The folder a user-chosen logo is copied into.</summary>
        internal static string WordLogoFolder() => Factories.WordLogoFolder;

        void BrowseWordLogo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Both logo handlers do nothing unless the DataContext is the options view model.
            if (!(DataContext is OptionsWindowViewModel vm)) return;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose a logo image for the Word export",
                Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|All files (*.*)|*.*",
                CheckFileExists = true
            };
            // ShowDialog returns a nullable bool; Cancel and null both end here.
            if (dlg.ShowDialog(this) != true) return;
            // IsAcceptable supplies the reason text shown when the image is refused.
            if (!ScriptAssistant.Word.LogoImage.IsAcceptable(dlg.FileName, out var why))
            {
                MessageBox.Show(this, why, "Logo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                string folder = WordLogoFolder();
                System.IO.Directory.CreateDirectory(folder);
                // The chosen file may already sit in the folder; it is then kept and not copied.
                string chosen = System.IO.Path.GetFullPath(dlg.FileName);
                // one logo at a time: clear out anything copied in earlier
                foreach (string old in System.IO.Directory.GetFiles(folder))
                {
                    // Paths are compared in full and case-insensitively, so a file picked from
                    // inside the logo folder is kept while every other file there is deleted; a
                    // failed delete is skipped.
                    if (string.Equals(System.IO.Path.GetFullPath(old), chosen, StringComparison.OrdinalIgnoreCase)) continue;
                    try { System.IO.File.Delete(old); } catch { }
                }
                // The copy keeps the original file name: picking C:\Pics\logo.png gives logo.png
                // inside the logo folder.
                string dest = System.IO.Path.Combine(folder, System.IO.Path.GetFileName(dlg.FileName));
                // When the destination is the chosen file itself, the copy is skipped; otherwise
                // overwrite replaces a same-named file left by a failed delete.
                if (!string.Equals(System.IO.Path.GetFullPath(dest), chosen, StringComparison.OrdinalIgnoreCase))
                    System.IO.File.Copy(dlg.FileName, dest, overwrite: true);
                // The view model gets the path of the copy, not the file the user picked.
                vm.ExportToWord_CustomLogoPath = dest;
            }
            catch (Exception ex)
            {
                // Failures creating the folder or copying the file end up here; the view model's
                // path is left as it was.
                MessageBox.Show(this, "Couldn't use that image: " + ex.Message,
                    "Logo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        void RemoveWordLogo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(DataContext is OptionsWindowViewModel vm)) return;
            string cur = vm.ExportToWord_CustomLogoPath;
            if (!string.IsNullOrWhiteSpace(cur))
            {
                // Deletes the stored file, which is the copy in the logo folder when Browse set
                // it; a failed delete is ignored and the path is cleared anyway.
                try { System.IO.File.Delete(cur); } catch { }
            }
            vm.ExportToWord_CustomLogoPath = "";
        }
    }

    /// <summary>
    /// Checks a radio button while the bound enum holds the ConverterParameter value; checking it
    /// sets that value.
    /// </summary>
    public class EnumToBooleanConverter : IValueConverter
    {
        /// <summary>
        /// Equals needs the parameter to match the bound value in type and value; a null value is
        /// never checked.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value != null && value.Equals(parameter);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true ? parameter : Binding.DoNothing;
    }
}
