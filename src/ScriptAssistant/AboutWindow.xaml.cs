/*
 * Fills the about dialog from the running assembly's version, file version resource and file write
 * time, and handles its buttons and links: update checks go to UpdateService, and links open in
 * the shell's default handler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using ScriptAssistant.Updates;

namespace ScriptAssistant
{
    /// <summary>
    /// About window: version, build date, company, copyright, Check for updates,
    /// and legal links.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            var asm = Assembly.GetExecutingAssembly();
            var v = asm.GetName().Version;
            VersionText.Text = $"Version {v!.Major}.{v.Minor}.{v.Build}";

            var fvi = FileVersionInfo.GetVersionInfo(asm.Location);
            // A blank company name in the file resource falls back to a fixed name.
            CompanyText.Text = string.IsNullOrWhiteSpace(fvi.CompanyName)
                ? "EvvaRex Inc." : fvi.CompanyName;
            CopyrightText.Text = fvi.LegalCopyright ?? "";

            // Build date approximated from the assembly file's write time.
            try
            {
                var p = asm.Location;
                // Location can be empty, so the path is checked first; any failure leaves the
                // build date unset.
                if (!string.IsNullOrEmpty(p) && File.Exists(p))
                    BuildDateText.Text =
                        "Built " + File.GetLastWriteTime(p).ToString("MMMM d, yyyy");
            }
            catch { /* not fatal */ }
        }

        private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            await Updates.UpdateService.CheckManualAsync();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch { /* browser launch failure is non-fatal */ }
            // Marked handled even when the launch fails, so the hyperlink does not try to navigate
            // itself.
            e.Handled = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
