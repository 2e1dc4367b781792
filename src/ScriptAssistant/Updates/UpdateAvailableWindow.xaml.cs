using System.Windows;

namespace ScriptAssistant.Updates
{
    /// <summary>
    /// Asks whether to install the new version: the dialog result is true for Install now, false
    /// for Later.
    /// </summary>
    public partial class UpdateAvailableWindow : Window
    {
        public UpdateAvailableWindow(string version)
        {
            InitializeComponent();
            VersionText.Text = $"Version {version}";
        }

        private void Install_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
