// Stand-in for WPF-UI's Wpf.Ui.Controls (FluentWindow, Button with Appearance, WindowBackdropType), mapped to
// the xmlns http://schemas.lepo.co/wpfui/2022/xaml: the controls ScriptAssistant's XAML and code use, on plain WPF.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using Wpf.Ui.Appearance;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls
{
    public enum WindowBackdropType
    {
        None,
        Auto,
        Mica,
        Acrylic,
        Tabbed,
    }

    public enum ControlAppearance
    {
        Primary,
        Secondary,
        Info,
        Dark,
        Light,
        Danger,
        Success,
        Caution,
        Transparent,
    }

    /// <summary>A window painted with the applied theme's background (no Mica here: plain WPF).</summary>
    public class FluentWindow : Window
    {
        public FluentWindow()
        {
            SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        }
    }

    /// <summary>A button whose <see cref="Appearance"/> Primary paints it with the application accent colour.</summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
            nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary, (d, _) => ((Button)d).ApplyAppearance()));

        public ControlAppearance Appearance
        {
            get => (ControlAppearance)GetValue(AppearanceProperty);
            set => SetValue(AppearanceProperty, value);
        }

        private void ApplyAppearance()
        {
            if (Appearance == ControlAppearance.Primary)
            {
                // The accent brush is read only when Appearance changes, so later accent changes
                // do not repaint this button.
                Background = ApplicationAccentColorManager.PrimaryAccentBrush;
                Foreground = Brushes.White;
            }
            else
            {
                ClearValue(BackgroundProperty);
                ClearValue(ForegroundProperty);
            }
        }
    }
}
