using ScriptAssistant.Documents;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ScriptAssistant
{
    /// <summary>
    /// Owns the open presentations: one tab each, its script in ScriptsDictionary, and the covers
    /// shown while the main window waits.
    /// </summary>
    public class MainWindowViewModel : Notifier
    {
        readonly MainWindow _window;

        // Each slide's plain text as last read or saved, so the navigator can flag changed slides.
        readonly Dictionary<TabItem, string[]> _savedText = new Dictionary<TabItem, string[]>();

        public MainWindowViewModel(MainWindow window)
        {
            _window = window;
            RefreshRecentFiles();
        }

        /// <summary>
        /// Every tab in PreviewTabControl needs an entry here, because LoadDocumentIntoTab and
        /// LoadDocumentsIntoTabs look tabs up without checking.
        /// </summary>
        public Dictionary<TabItem, PresentationScript> ScriptsDictionary { get; } = new Dictionary<TabItem, PresentationScript>();

        public ObservableCollection<FileInfo> RecentFilesList { get; } = new ObservableCollection<FileInfo>();

        string _currentPowerPointFilePath = "";
        public string CurrentPowerPointFilePath
        {
            get { return _currentPowerPointFilePath; }
            set
            {
                if (_currentPowerPointFilePath == value)
                    return;

                _currentPowerPointFilePath = value;
                OnPropertyChanged(nameof(CurrentPowerPointFilePath));
            }
        }

        /// <summary>
        /// This is not raised automatically; code that adds or removes tabs raises it after the
        /// count changes.
        /// </summary>
        public Visibility HomeVisibility => _window.PreviewTabControl.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        public Visibility RecentFilesVisibility => RecentFilesList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The preview font: the notes font the options set for Word, read afresh so changed
        /// options reach every view that asks.
        /// </summary>
        public static FontProperties NotesFontProperties => new FontProperties(
            Properties.Settings.Default.ExportToWord_NotesFont,
            Properties.Settings.Default.ExportToWord_NotesFontSize,
            Properties.Settings.Default.ExportToWord_NotesFontColor);

        TabItem? CurrentTab => _window.PreviewTabControl.SelectedItem as TabItem;

        /// <summary>
        /// Selects the file's tab when it is open already; otherwise reads it into a new tab.
        /// </summary>
        public async Task LoadPowerPointFile(string path)
        {
            // The full path, compared without regard to case, lets a relative or differently cased
            // path find a tab that is already open.
            path = Path.GetFullPath(path);
            var openTab = ScriptsDictionary.FirstOrDefault(
                kv => string.Equals(kv.Value.PptxFilePath, path, StringComparison.OrdinalIgnoreCase)).Key;
            if (openTab != null)
            {
                _window.PreviewTabControl.SelectedItem = openTab;
                return;
            }

            PresentationScript script;
            // The finally restores the cursor and cover even when reading fails. The exception
            // then reaches the caller, and no tab or recent-file entry is added.
            _window.TransparentCoverForWaiting.Visibility = Visibility.Visible;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                script = await ReadPowerPointScriptAsync(path);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                _window.TransparentCoverForWaiting.Visibility = Visibility.Collapsed;
            }

            // Both dictionary entries must exist before LoadDocumentIntoTab runs. The snapshot
            // comes from the script just read, so no slide starts flagged as changed.
            var tab = new TabItem();
            ScriptsDictionary[tab] = script;
            _savedText[tab] = SlideTexts(script);
            _window.PreviewTabControl.Items.Add(tab);
            LoadDocumentIntoTab(tab);
            OnPropertyChanged(nameof(HomeVisibility));

            RecentFiles.Add(path);
            RefreshRecentFiles();

            _window.PreviewTabControl.SelectedItem = tab;
        }

        internal static async Task<PresentationScript> ReadPowerPointScriptAsync(string path)
        {
            // The await inside the using keeps the container open until the read completes.
            using (var container = Factories.PowerPointScriptContainerFactory.Open(path))
            {
                return await container.ReadScript();
            }
        }

        /// <summary>
        /// Writes the script's notes into the deck it came from.
        /// </summary>
        internal static async Task SavePowerPointScriptAsync(PresentationScript script)
        {
            // The ! assumes the script came from a deck. The same path is reopened, written and
            // saved over.
            using (var container = Factories.PowerPointScriptContainerFactory.Open(script.PptxFilePath!))
            {
                await container.WriteScript(script);
                container.Save(script.PptxFilePath!);
            }

            // IsDirty is cleared only after the save returns, so a failed save leaves the script
            // marked dirty.
            script.IsDirty = false;
        }

        /// <summary>
        /// Yes saves the current file, No leaves it unsaved; both return true. Cancel returns false.
        /// </summary>
        public async Task<bool> PromptToSaveCurrentFileAsync()
        {
            var tab = CurrentTab;
            if (tab == null || !ScriptsDictionary[tab].IsDirty)
                return true;

            var script = ScriptsDictionary[tab];
            var result = MessageBox.Show(_window, $"Save the changes to {script.PptxFileName}?", "ScriptAssist",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.Cancel)
                return false;

            if (result == MessageBoxResult.Yes)
            {
                await SavePowerPointScriptAsync(script);
                // After a save, the snapshot is refreshed so the navigator's change flags clear.
                _savedText[tab] = SlideTexts(script);
                LoadDocumentIntoTab(tab);
            }

            return true;
        }

        /// <summary>
        /// Closes the current tab, offering to save it first when it has changes.
        /// </summary>
        public async Task DoClosePowerPointFileAsync()
        {
            try
            {
                var tab = CurrentTab;
                if (tab == null)
                    return;

                // Cancel leaves the tab open. A failed save throws before the removal, and the
                // catch below reports it.
                if (!await PromptToSaveCurrentFileAsync())
                    return;

                _window.PreviewTabControl.Items.Remove(tab);
                ScriptsDictionary.Remove(tab);
                _savedText.Remove(tab);
                // HomeVisibility is computed from the tab count, so it is raised only after the
                // tab is gone.
                OnPropertyChanged(nameof(HomeVisibility));
            }
            catch (Exception ex)
            {
                Errors.ShowError(ex);
            }
        }

        /// <summary>
        /// Rebuilds the preview of every tab from the given index on.
        /// </summary>
        public void LoadDocumentsIntoTabs(int from)
        {
            // A negative start is treated as 0.
            for (int t = Math.Max(0, from); t < _window.PreviewTabControl.Items.Count; t++)
                LoadDocumentIntoTab((TabItem)_window.PreviewTabControl.Items[t]);
        }

        /// <summary>
        /// Builds one tab's preview: a header per slide, its notes, and the navigator beside them.
        /// </summary>
        void LoadDocumentIntoTab(TabItem tab)
        {
            // NotesFontProperties builds a new value on every read, so it is read once per
            // rebuild.
            var fontProperties = NotesFontProperties;
            var script = ScriptsDictionary[tab];
            _savedText.TryGetValue(tab, out var savedText);

            var document = new FlowDocument
            {
                FontFamily = new FontFamily(fontProperties.Name),
                FontSize = fontProperties.Size
            };
            var navItems = new List<SlideNavItem>();
            for (int i = 0; i < script.SlideScripts.Count; i++)
            {
                var slide = script.SlideScripts[i];
                // The first header has no top margin; later ones leave 18 units above them to
                // separate slides.
                var header = new Paragraph(new Run(slide.HeaderPlainText))
                {
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, i == 0 ? 0 : 18, 0, 6)
                };
                document.Blocks.Add(header);

                // The slide's blocks move from its own document into the tab's.
                var slideDocument = slide.ToFlowDocument(fontProperties);
                // A block can belong to only one FlowDocument. The blocks are copied to a list and
                // detached from the slide's document before they are added here; adding them while
                // still owned would throw.
                var blocks = slideDocument.Blocks.ToList();
                slideDocument.Blocks.Clear();
                document.Blocks.AddRange(blocks);

                // A slide beyond the end of the saved snapshot counts as changed; for example,
                // with 5 saved texts and 6 slides, the sixth is flagged. Without a snapshot, no
                // slide is flagged.
                navItems.Add(new SlideNavItem
                {
                    Label = slide.FriendlyId,
                    Section = slide.SectionName,
                    Anchor = header,
                    IsChanged = savedText != null && (i >= savedText.Length || savedText[i] != slide.ToString())
                });
            }

            var navigator = new ListBox { ItemsSource = navItems, Width = 200 };
            navigator.SelectionChanged += (s, e) => (navigator.SelectedItem as SlideNavItem)?.Anchor.BringIntoView();
            // A DockPanel's last child fills the remaining space, so the scroll viewer added after
            // the docked navigator takes the rest.
            DockPanel.SetDock(navigator, Dock.Left);

            tab.Header = script.PptxFileName;
            tab.Content = new DockPanel
            {
                Children =
                {
                    navigator,
                    new FlowDocumentScrollViewer { Document = document, IsToolBarVisible = false }
                }
            };
        }

        public void RerenderOpenTabs()
        {
            LoadDocumentsIntoTabs(0);
        }

        /// <summary>
        /// Lists the recent files when the ShowRecentFiles option is on.
        /// </summary>
        public void RefreshRecentFiles()
        {
            // Clearing first keeps repeated calls from duplicating entries. With the option off,
            // the list stays empty and the section hides.
            RecentFilesList.Clear();
            if (Properties.Settings.Default.ShowRecentFiles)
            {
                foreach (var path in RecentFiles.Load())
                    RecentFilesList.Add(new FileInfo(path));
            }

            OnPropertyChanged(nameof(RecentFilesVisibility));
        }

        // ---- Presenting ----

        FullScreenWindow? _presenter;
        (bool SlidePane, bool Overlay) _presenterMode;
        List<PresentationScript> _presenterScripts = new List<PresentationScript>();
        EditSlideScript? _slideEditor;

        public ICommand PresentCommand => new ActionCommand(() => StartPresenter(false, false));
        public ICommand RehearseCommand => new ActionCommand(() => StartPresenter(true, false));
        public ICommand OverlayCommand => new ActionCommand(() => StartPresenter(false, true));
        public ICommand OnCameraCommand => new ActionCommand(StartOnCamera);
        public ICommand EditSlideCommand => new ActionCommand(async () =>
        {
            var tab = CurrentTab;
            if (tab != null) await EditSlideAsync(ScriptsDictionary[tab], SelectedSlideIndex(tab));
        });
        public ICommand CancelEditCommand => new ActionCommand(() => { if (_slideEditor != null) _slideEditor.IsCancelled = true; });

        /// <summary>
        /// Opens the presenter on all open scripts in tab order at the selected tab and slide; an
        /// open presenter in the same mode on the same scripts moves there instead. When it closes,
        /// the main window shows where it stopped.
        /// </summary>
        void StartPresenter(bool showSlidePane, bool overlayMode)
        {
            try
            {
                var current = CurrentTab;
                if (current == null) return;
                var tabs = _window.PreviewTabControl.Items.OfType<TabItem>().ToList();
                var scripts = tabs.Select(t => ScriptsDictionary[t]).ToList();
                int scriptIndex = tabs.IndexOf(current), slideIndex = SelectedSlideIndex(current);
                // The presenter is reused only when both flags match and the same scripts are open
                // in the same order. Any other change opens a new presenter.
                if (_presenter != null && _presenterMode == (showSlidePane, overlayMode) && _presenterScripts.SequenceEqual(scripts))
                {
                    // The returned task is discarded, so this method does not wait for the move.
                    _ = _presenter.PresentFrom(scriptIndex, slideIndex);
                    return;
                }
                // The old presenter is closed before the new one is stored. Its Closed handler
                // then clears _presenter first and moves the main window to where it stopped.
                _presenter?.Close();

                var presenter = new FullScreenWindow(scripts, showSlidePane, overlayMode)
                {
                    StartScriptIndex = scriptIndex,
                    StartSlideIndex = slideIndex,
                    EditSlideRequested = EditSlideAsync
                };
                presenter.Closed += (s, e) =>
                {
                    // Only the presenter still stored is cleared. A replaced presenter that closes
                    // late therefore never drops the reference to its successor.
                    if (_presenter == presenter) _presenter = null;
                    int last = presenter.LastScriptIndex;
                    // The index refers to the tab list captured when the presenter opened. That
                    // tab may have been closed since, so it is checked before it is selected.
                    if (last >= 0 && last < tabs.Count && _window.PreviewTabControl.Items.Contains(tabs[last]))
                    {
                        _window.PreviewTabControl.SelectedItem = tabs[last];
                        SelectSlide(tabs[last], presenter.LastSlideIndex);
                    }
                };
                _presenter = presenter;
                _presenterMode = (showSlidePane, overlayMode);
                _presenterScripts = scripts;
                presenter.Show();
            }
            catch (Exception ex)
            {
                Errors.ShowError(ex);
            }
        }

        /// <summary>
        /// Opens the on-camera strip on the current script at the selected slide.
        /// </summary>
        void StartOnCamera()
        {
            try
            {
                var tab = CurrentTab;
                if (tab == null) return;
                var strip = new OnCameraScriptWindow(ScriptsDictionary[tab])
                {
                    StartSlideIndex = SelectedSlideIndex(tab),
                    EditSlideRequested = EditSlideAsync
                };
                strip.Closed += (s, e) =>
                {
                    // The tab may have been closed while the strip was open.
                    if (!_window.PreviewTabControl.Items.Contains(tab)) return;
                    _window.PreviewTabControl.SelectedItem = tab;
                    SelectSlide(tab, strip.LastSlideIndex);
                };
                strip.Show();
            }
            catch (Exception ex)
            {
                Errors.ShowError(ex);
            }
        }

        /// <summary>
        /// Edits one slide's script in Word behind the edit cover, whose Cancel ends the wait. An
        /// edit marks the script dirty; its tab is shown afresh at that slide.
        /// </summary>
        public async Task EditSlideAsync(PresentationScript script, int slideIndex)
        {
            if (_slideEditor != null) return;  // the cover serves one edit at a time
            // This is set before the first await, so a second request during the edit returns at
            // the guard above.
            _slideEditor = new EditSlideScript();
            _window.CoverDuringEdit.Visibility = Visibility.Visible;
            try
            {
                await _slideEditor.Edit(script, slideIndex);
            }
            catch (Exception ex)
            {
                Errors.ShowError(ex);
            }
            finally
            {
                _slideEditor = null;
                _window.CoverDuringEdit.Visibility = Visibility.Collapsed;
            }

            // The tab is found by script reference, because presenter windows pass only the
            // script. It is null when the tab was closed or its script was replaced.
            var tab = ScriptsDictionary.FirstOrDefault(kv => kv.Value == script).Key;
            // The preview is rebuilt only after an edit. The snapshot is left as it was, so the
            // edited slide shows as changed.
            if (tab != null && script.IsDirty)
            {
                LoadDocumentIntoTab(tab);
                SelectSlide(tab, slideIndex);
            }
        }

        // ---- Word and AI ----

        public ICommand ExportToWordCommand => new ActionCommand(async () => await ExportToWordAsync());
        public ICommand ImportFromWordCommand => new ActionCommand(async () => await ImportFromWordAsync());
        public ICommand WriteSlideScriptCommand => new ActionCommand(async () => await WriteSlideScriptAsync());

        /// <summary>
        /// Exports the current script to a Word file the user picks, formatted as the options set.
        /// </summary>
        async Task ExportToWordAsync()
        {
            var tab = CurrentTab;
            if (tab == null) return;
            var script = ScriptsDictionary[tab];
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Word document (*.docx)|*.docx",
                FileName = Path.ChangeExtension(script.PptxFileName ?? "Script", ".docx"),
                InitialDirectory = Path.GetDirectoryName(script.PptxFilePath) ?? ""
            };
            if (dialog.ShowDialog(_window) != true) return;

            _window.TransparentCoverForWaiting.Visibility = Visibility.Visible;
            try
            {
                await WordTransfer.ExportAsync(script, dialog.FileName);
            }
            catch (Exception ex)
            {
                Errors.ShowError(ex);
            }
            finally
            {
                _window.TransparentCoverForWaiting.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Reviews a Word file exported from the current script in the merge window; what the user
        /// merges replaces the script, unsaved.
        /// </summary>
        async Task ImportFromWordAsync()
        {
            var tab = CurrentTab;
            if (tab == null) return;
            var current = ScriptsDictionary[tab];
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Word document (*.docx)|*.docx",
                FileName = current.ExportedDocxFilePath ?? ""
            };
            if (dialog.ShowDialog(_window) != true) return;

            try
            {
                WordImport import = await WordTransfer.ImportAsync(dialog.FileName);
                // This is captured before the merge so the same slide is selected again
                // afterwards.
                int slideIndex = SelectedSlideIndex(tab);
                var merge = new MergeWindow(current, import.Script, current.SlideScripts[slideIndex].SlideNumber,
                    import.ChangedSlideNumbers, import.WordChanges) { Owner = _window };
                if (merge.ShowDialog() != true) return;

                var merged = merge.MergedScript;
                // The merge window builds the merged script from slides only. The file links are
                // copied over so that saving and later imports use the same files.
                merged.PptxFilePath = current.PptxFilePath;
                merged.ExportedDocxFilePath = current.ExportedDocxFilePath;
                merged.ExportedTimestamp = current.ExportedTimestamp;
                // The merged script is marked dirty so that closing prompts to save. The snapshot
                // is kept, so merged slides show as changed.
                merged.IsDirty = true;
                ScriptsDictionary[tab] = merged;
                LoadDocumentIntoTab(tab);
                SelectSlide(tab, slideIndex);
            }
            catch (Exception ex)
            {
                Errors.ShowError(ex);
            }
        }

        /// <summary>
        /// Has AI write the selected slide's script (Pro) and puts it in the slide's notes, unsaved.
        /// </summary>
        async Task WriteSlideScriptAsync()
        {
            var tab = CurrentTab;
            if (tab == null) return;
            // The preference is checked before the entitlement, so a user who turned AI off never
            // sees the upgrade prompt.
            if (!Ai.AiPreference.IsEnabled)
            {
                MessageBox.Show(_window, "AI script writing is turned off. Turn it on in Options, AI.", "ScriptAssist");
                return;
            }
            if (!Entitlements.Has(Feature.AiScriptGen))
            {
                Account.UpgradePrompt.ShowProFeature("AI script writing");
                return;
            }

            var script = ScriptsDictionary[tab];
            int slideIndex = SelectedSlideIndex(tab);
            _window.TransparentCoverForWaiting.Visibility = Visibility.Visible;
            try
            {
                await Ai.AiSlideScriptWriter.WriteForSlideAsync(script, slideIndex, Ai.AiScriptClientFactory.Create(),
                    Ai.AiSlideScriptWriter.OptionsFromSettings());
                LoadDocumentIntoTab(tab);
                SelectSlide(tab, slideIndex);
            }
            catch (Exception ex)
            {
                Errors.ShowError(ex);
            }
            finally
            {
                _window.TransparentCoverForWaiting.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// This relies on the DockPanel that LoadDocumentIntoTab builds; it is null for any other
        /// content.
        /// </summary>
        static ListBox? Navigator(TabItem tab) => (tab.Content as DockPanel)?.Children.OfType<ListBox>().FirstOrDefault();

        /// <summary>
        /// SelectedIndex is -1 with no selection, and a tab without a navigator gives 0, so the
        /// result is never below 0.
        /// </summary>
        static int SelectedSlideIndex(TabItem tab) => Math.Max(0, Navigator(tab)?.SelectedIndex ?? 0);

        /// <summary>Selects the slide in the tab's navigator, which scrolls the preview to it, once the tab is laid out.</summary>
        void SelectSlide(TabItem tab, int slideIndex)
        {
            // This is deferred to Loaded priority because a rebuilt tab's new navigator has not
            // generated its items yet. The navigator is looked up when this runs, so it is the
            // newest one, and an index out of range is ignored.
            _window.Dispatcher.BeginInvoke(new Action(() =>
            {
                var navigator = Navigator(tab);
                if (navigator != null && slideIndex >= 0 && slideIndex < navigator.Items.Count)
                    navigator.SelectedIndex = slideIndex;
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        static string[] SlideTexts(PresentationScript script)
        {
            return script.SlideScripts.Select(s => s.ToString()).ToArray();
        }

        /// <summary>
        /// Splits every paragraph that holds a "[B]" page marker among other text, so that each
        /// marker stands as a paragraph of its own, as the presenter view reads them.
        /// </summary>
        public static void NormalizeInlinePageBreaks(BlockCollection blocks)
        {
            const string marker = FullScreenWindow.PageBreakMarker;

            // The list is copied first because paragraphs are inserted into and removed from
            // blocks during the loop.
            foreach (Block block in blocks.ToList())
            {
                if (block is Section section)
                {
                    NormalizeInlinePageBreaks(section.Blocks);
                }
                else if (block is List list)
                {
                    foreach (ListItem item in list.ListItems)
                        NormalizeInlinePageBreaks(item.Blocks);
                }
                else if (block is Paragraph paragraph)
                {
                    string text = new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text;
                    // A paragraph without the marker, or holding only the marker and whitespace,
                    // is left as it is.
                    if (!text.Contains(marker) || text.Trim() == marker)
                        continue;

                    // Each segment is a list of inlines; a null segment stands for a marker.
                    var segments = new List<List<Inline>?> { new List<Inline>() };
                    // The inlines are copied out and the paragraph emptied, so each inline can
                    // move into a new paragraph.
                    var inlines = paragraph.Inlines.ToList();
                    paragraph.Inlines.Clear();
                    foreach (Inline inline in inlines)
                    {
                        // Only a Run's own text is split. Any other inline moves whole into the
                        // current segment.
                        if (!(inline is Run run) || !run.Text.Contains(marker))
                        {
                            segments[segments.Count - 1]!.Add(inline);
                            continue;
                        }

                        // Splitting yields one more part than there are markers. For example, text
                        // then marker then text gives two parts, each trimmed on the side touching
                        // the marker, with a marker paragraph between them.
                        string[] parts = run.Text.Split(new[] { marker }, StringSplitOptions.None);
                        for (int i = 0; i < parts.Length; i++)
                        {
                            string part = parts[i];
                            // Every part after the first follows a marker, so a marker entry and a
                            // fresh segment come before it.
                            if (i > 0)
                            {
                                segments.Add(null);
                                segments.Add(new List<Inline>());
                                part = part.TrimStart();
                            }
                            if (i < parts.Length - 1)
                                part = part.TrimEnd();
                            // Empty parts, such as those from a marker at the start or end of a
                            // run, add no run.
                            if (part.Length > 0)
                                segments[segments.Count - 1]!.Add(CopyRun(run, part));
                        }
                    }

                    foreach (var segment in segments)
                    {
                        // Segments left with no text are dropped rather than kept as blank lines.
                        if (segment != null && !segment.Any(x => !(x is Run r) || r.Text.Trim().Length > 0))
                            continue;

                        var newParagraph = new Paragraph();
                        // Each new paragraph, marker paragraphs included, takes the original
                        // paragraph's local property values.
                        CopyLocalValues(paragraph, newParagraph);
                        if (segment == null)
                            newParagraph.Inlines.Add(new Run(marker));
                        else
                            newParagraph.Inlines.AddRange(segment);
                        // Inserting each piece before the original keeps their order; the original
                        // is removed once all are in.
                        blocks.InsertBefore(paragraph, newParagraph);
                    }
                    blocks.Remove(paragraph);
                }
            }
        }

        static Run CopyRun(Run run, string text)
        {
            var copy = new Run();
            CopyLocalValues(run, copy);
            // Text is set after the copy, so it replaces the copied Text value.
            copy.Text = text;
            return copy;
        }

        static void CopyLocalValues(DependencyObject from, DependencyObject to)
        {
            var values = from.GetLocalValueEnumerator();
            while (values.MoveNext())
            {
                // Read-only properties are skipped because SetValue rejects them.
                if (!values.Current.Property.ReadOnly)
                    to.SetValue(values.Current.Property, values.Current.Value);
            }
        }
    }
}
