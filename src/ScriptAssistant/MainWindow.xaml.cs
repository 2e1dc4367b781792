/*
 * Code-behind for the main window, routing menu, keyboard, drag-and-drop and tab events to a
 * MainWindowViewModel that keeps a ScriptsDictionary mapping each preview TabItem to its loaded
 * script. Files reach LoadPowerPointFile from the command line, a dropped file or a recent-file
 * button. Closing is intercepted while any tab is dirty: each dirty tab is selected and prompted
 * in turn, then _forceClose lets a second, queued Close pass through. Dragging a tab onto another
 * reorders the tabs and asks the view model to reload documents from the first moved position.
 */
using Utilities;
using ScriptAssistant.Account;
using ScriptAssistant.Documents;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;

namespace ScriptAssistant
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
  {
    /// <summary>
    /// Created once in the constructor and also set as DataContext, so handlers reach the same
    /// instance either through this field or by casting DataContext.
    /// </summary>
    private MainWindowViewModel _viewModel;
    /// <summary>
    /// Set only after every dirty tab has been prompted, so the queued second Close skips the
    /// prompts.
    /// </summary>
    private bool _forceClose = false;

    public MainWindow()
    {
      InitializeComponent();
      _viewModel = new MainWindowViewModel(this);
      DataContext = _viewModel;

      // Init is async void and not awaited, so the constructor returns and the window can show
      // before a command-line file has finished loading.
      Init(_viewModel);
    }

    private async void Init(MainWindowViewModel viewModel)
    {
      try
      {
        // Element 0 is the program path, so the first user argument is at index 1; it is loaded
        // only if it names an existing file, otherwise the window opens empty.
        var arguments = Environment.GetCommandLineArgs();
        if (arguments.Length > 1 && File.Exists(arguments[1]))
        {
          await viewModel.LoadPowerPointFile(arguments[1]);
        }
      }
      catch (Exception ex)
      {
        // A failed startup load is reported and then the window is closed.
        Errors.ShowError(ex);
        this.Close();
      }
    }

    private void OptionsMenuItem_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        var optionsWindow = new OptionsWindow()
        {
          Owner = Application.Current.MainWindow,
          WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        // ShowDialog blocks until the options window closes, so the refreshes below see any
        // changed settings.
        optionsWindow.ShowDialog();

        _viewModel?.RefreshRecentFiles();
        _viewModel?.RerenderOpenTabs();
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    }

    private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        var aboutWindow = new AboutWindow()
        {
          Owner = Application.Current.MainWindow,
          WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        aboutWindow.ShowDialog();
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    }

    private void ReportProblemMenuItem_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // A null version becomes an empty string, so the subject then reads "(v)".
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
        var subject = Uri.EscapeDataString($"ScriptAssist problem report (v{version})");

        // VoiceSync diagnostics, when enabled, log to a local folder the user
        // can attach. Mention it so a report lands with the evidence attached.
        var diagNote = "";
        // The empty catch means a failure reading the setting or the log folder only drops the
        // note and does not stop the report.
        try { if (ScriptAssistant.Properties.Settings.Default.VoiceSync_DiagnosticLog)
            diagNote = "For a VoiceSync problem, attach the diagnostic log from this folder:\r\n" + ScriptAssistant.VoiceTracker.LogFolder + "\r\n\r\n"; }
        catch { }

        // Escaping keeps the CRLF line breaks and any '&' or '?' from breaking the mailto query
        // string.
        var body = Uri.EscapeDataString(
          "Please describe what happened, and what you expected instead.\r\n" +
          "If possible, attach a screen grab showing the problem. It helps us a lot.\r\n\r\n" +
          diagNote +
          "-----\r\n" +
          $"App version: {version}\r\n" +
          $"Windows: {Environment.OSVersion.Version}\r\n");

        // UseShellExecute lets the shell hand the mailto URI to the default mail handler instead
        // of trying to start it as an executable.
        Process.Start(new ProcessStartInfo($"mailto:support@vendor.example?subject={subject}&body={body}") { UseShellExecute = true });
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    }

    private async void ManageSubscriptionMenuItem_Click(object sender, RoutedEventArgs e)
    {
      await AccountPortal.OpenAsync();
    }

    private async void Window_Closing(object sender, CancelEventArgs e)
    {
      try
      {
        if (_forceClose) return;
        // Every tab in PreviewTabControl must have a ScriptsDictionary entry; a missing one throws
        // and is reported by the catch.
        bool anyDirty = PreviewTabControl.Items.OfType<TabItem>()
          .Any(t => _viewModel.ScriptsDictionary[t].IsDirty);
        if (!anyDirty) return;
        // Cancel must be set before the first await, because WPF reads it when the handler returns
        // at that await; setting it later would let the window close.
        e.Cancel = true;
        foreach (TabItem tab in PreviewTabControl.Items)
        {
          if (!_viewModel.ScriptsDictionary[tab].IsDirty) continue;
          PreviewTabControl.SelectedItem = tab;
          // Selecting the tab first makes it the current file for the prompt; a false result stops
          // the loop and the window stays open.
          if (!await _viewModel.PromptToSaveCurrentFileAsync()) return;
        }
        _forceClose = true;
        // Close is queued rather than called here because WPF does not allow Close while a Closing
        // event is in progress.
        Dispatcher.BeginInvoke(new Action(Close));
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    }

    private void Grid_PreviewDragOver(object sender, DragEventArgs e)
    {
      if (e.Data.GetDataPresent(DataFormats.FileDrop))
      {
        TransparentCoverForDragAndDrop.Visibility = Visibility.Visible;
      }
    }

    private void TransparentCoverForDragAndDrop_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
      TransparentCoverForDragAndDrop.Visibility = Visibility.Collapsed;
    }

    public async void MainWindow_Drop(object sender, DragEventArgs e)
    {
      try
      {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
          // Drops are ignored while either cover is showing, that is while an edit or a wait is in
          // progress.
          if (CoverDuringEdit.Visibility == Visibility.Visible || TransparentCoverForWaiting.Visibility == Visibility.Visible)
          {
            return;
          }

          var files = (string[])e.Data.GetData(DataFormats.FileDrop);
          if (files.Length > 0)
          {
            // Only the first dropped file is opened; any others are ignored.
            var fileName = files[0];
            var viewModel = (MainWindowViewModel)this.DataContext;
            await viewModel.LoadPowerPointFile(fileName);
          }
        }
        e.Handled = true;
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
      finally
      {
        TransparentCoverForDragAndDrop.Visibility = Visibility.Collapsed;
      }
    }

    private async void RecentFileButton_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is FrameworkElement element && element.DataContext is FileInfo file)
        {
          await _viewModel.LoadPowerPointFile(file.FullName);
        }
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
      try
      {
        // Send all these keys to the preview pane.
        if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.PageUp || e.Key == Key.PageDown ||
          e.Key == Key.Home || e.Key == Key.End)
        {
          // The same key event is re-raised on the first FlowDocumentScrollViewer inside the tabs,
          // then marked handled so it goes no further.
          WpfElements.FindFirstDescendant<FlowDocumentScrollViewer>(PreviewTabControl)?.RaiseEvent(e);
          e.Handled = true;
        }
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    }

    private void TabItemCloseButton_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is System.Windows.Controls.Button button && button.CommandParameter is TabItem tabItem)
        {
          PreviewTabControl.SelectedItem = tabItem;
          // The tab is selected first because the close acts on the current tab; the returned task
          // is not awaited.
          _viewModel.DoClosePowerPointFileAsync();
        }
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    }

    private void TabItem_PreviewMouseMove(object sender, MouseEventArgs e)
    {
      try
      {
        if (!(e.Source is TabItem tabItem)) return;

        if (Mouse.PrimaryDevice.LeftButton == MouseButtonState.Pressed)
        {
          // DoDragDrop blocks until the drag ends; the TabItem itself is the payload, read back in
          // TabItem_Drop with GetData(typeof(TabItem)).
          DragDrop.DoDragDrop(tabItem, tabItem, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Scroll);
        }
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    }

    private void TabItem_Drop(object sender, DragEventArgs e)
    {
      try
      {
        TabItem? targetTabItem = null;
        // The drop source may be an element inside the tab header, so a non-tab source is walked
        // up the logical tree to its TabItem.
        if (e.Source is TabItem)
        {
          targetTabItem = (TabItem)(e.Source);
        }
        else if (e.Source is DependencyObject sourceElement)
        {
          targetTabItem = WpfElements.FindLogicalAncestorOfType<TabItem>(sourceElement);
        }

        if (e.Data.GetData(typeof(TabItem)) is TabItem draggedTabItem && targetTabItem != null && !targetTabItem.Equals(draggedTabItem))
        {
          int targetTabItemIndex = PreviewTabControl.Items.IndexOf(targetTabItem);
          int itemToMoveIndex = PreviewTabControl.Items.IndexOf(draggedTabItem);
          // The target index is taken before removal, so a tab dragged right lands after the
          // target and one dragged left lands before it: A B C D, dragging A onto C gives B C A D;
          // dragging D onto B gives A D B C.
          PreviewTabControl.Items.Remove(draggedTabItem);
          PreviewTabControl.Items.Insert(targetTabItemIndex, draggedTabItem);

          // Tabs before the lower of the two indices keep their positions, so reloading starts
          // there.
          _viewModel.LoadDocumentsIntoTabs(Math.Min(itemToMoveIndex, targetTabItemIndex));

          PreviewTabControl.SelectedIndex = targetTabItemIndex;
        }
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    }

    private void PreviewTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Only act on the top-level TabControl's selection, not the nested tab
      // selectors that bubble here.
      if (e.OriginalSource is System.Windows.Controls.Primitives.Selector originalSelector && originalSelector != PreviewTabControl)
        return;

      try
      {
        // With no tab selected the current path is cleared; a selected tab without a dictionary
        // entry leaves it unchanged.
        if (PreviewTabControl.SelectedValue is TabItem tabItem)
        {
          if (_viewModel.ScriptsDictionary.TryGetValue(tabItem, out var script))
          {
            _viewModel.CurrentPowerPointFilePath = script.PptxFilePath;
          }
        }
        else
        {
          _viewModel.CurrentPowerPointFilePath = "";
        }
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      var area = WpfScreen.GetScreenFrom(this).WorkingArea;
      // The window takes 60% of the work-area width capped at 1300 and 85% of the height capped at
      // 900, centred: a 1920x1040 area gives 1152x884 at Left 384, Top 78.
      double width = Math.Min(area.Width * 0.6, 1300);
      double height = Math.Min(area.Height * 0.85, 900);
      Width = width;
      Height = height;
      Left = area.Left + (area.Width - width) / 2;
      Top = area.Top + (area.Height - height) / 2;
    }

    private void CancelButton_MouseEnter(object sender, MouseEventArgs e)
    {
      // Clearing the override cursor shows the normal pointer over the cancel button even while a
      // wait cursor is set.
      System.Windows.Input.Mouse.OverrideCursor = null;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      try
      {
        // Swallow Ctrl+F and F3.
        if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && e.Key == Key.F || e.Key == Key.F3)
        {
          // && binds tighter than ||, so F3 is swallowed with or without Ctrl, and F only with a
          // Ctrl key held.
          e.Handled = true;
        }
      }
      catch (Exception ex)
      {
        Errors.ShowError(ex);
      }
    }

  }
}
