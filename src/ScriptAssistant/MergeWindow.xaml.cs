using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using BRIVIREN.PowerPoint.Rich;
using ScriptAssistant.Annotations;
using ScriptAssistant.Documents;
using Wpf.Ui.Controls;
using Button=Wpf.Ui.Controls.Button;

namespace ScriptAssistant
{
    /// <summary>
    /// Interaction logic for MergeWindow.xaml
    /// </summary>
    public partial class MergeWindow : FluentWindow, INotifyPropertyChanged
    {

        /// <summary>
        /// Slides of the two scripts are paired by FriendlyId, not by position.
        /// </summary>
        PresentationScript _existingPowerPointScript;
        PresentationScript _toImportWordScript;

        /// <summary>
        /// Slides (by slide number) that the new Word file actually changed vs. this
        /// project, per the OOXML comparison. May be null or empty.
        /// </summary>
        readonly HashSet<int> _changedSlideNumbers;

        /// <summary>True when _changedSlideNumbers holds at least one slide number.</summary>
        readonly bool _docHasTrackedChanges;

        /// <summary>
        /// Per-slide expectation for Word tracked import: slide number → the authored
        /// "accepted" text and the rejected original. When set, the markup view shows
        /// these texts instead of comparing the project against the imported notes.
        /// </summary>
        readonly IDictionary<int, Word.WordSlideChange> _wordChanges;

        /// <summary>
        /// This is null until Import runs.
        /// </summary>
        public PresentationScript MergedScript { get; private set; }
        /// <summary>
        /// This holds indices into the project's SlideScripts, not slide numbers.
        /// </summary>
        readonly HashSet<int> _toImportSlideScriptIndices = new HashSet<int>();
        
        
        public MergeWindow(
            PresentationScript currentScript,
            PresentationScript toImportScript,
            int startingSlideNumber,
            HashSet<int> changedSlideNumbers = null,
            IDictionary<int, Word.WordSlideChange> wordChanges = null)
        {
            _existingPowerPointScript = currentScript;
            _toImportWordScript = toImportScript;
            _changedSlideNumbers = changedSlideNumbers;
            _docHasTrackedChanges = changedSlideNumbers != null && changedSlideNumbers.Count > 0;
            _wordChanges = wordChanges;
            var storedMode = Properties.Settings.Default.ImportReview_ShowAs;
            // The stored view-mode setting is clamped to 0..2 because it indexes the three combo
            // items; for example, a stored 5 becomes 2 (Markup) and -1 becomes 0 (Formatted).
            _viewMode = storedMode < 0 ? 0 : (storedMode > 2 ? 2 : storedMode);

            // The named controls used below exist only after InitializeComponent.
            InitializeComponent();

            // Setting SelectedIndex raises ViewMode_Changed before any slide is selected;
            // RefreshScriptViewers tolerates this only because _index is still 0 and the viewers
            // already exist after InitializeComponent.
            ViewModeCombo.SelectedIndex = _viewMode;

            // --- Simple view content: a plain-language summary first.
            int totalSlides = _toImportWordScript.SlideScripts.Count;
            // Both counts use the same predicates as the seeding loop below, so the summary
            // matches the default choices.
            int changedCount = CountDifferingSlides();
            int driftedCount = CountDriftedSlides();
            SimpleMessageTextBlock.Text = BuildSummary(totalSlides, changedCount, driftedCount);
            // When nothing differs, there is no change to jump to.
            nextChangeButton.IsEnabled = changedCount > 0;

            // Seed the choices: keep current notes by default, EXCEPT slides the Word
            // file actually changed that the user hasn't touched since — those default
            // to taking the new version and are highlighted for review.
            for (int i = 0; i < _existingPowerPointScript.SlideScripts.Count; i++)
            {
                // Only slides that differ and were not also edited here start as "take the Word
                // version"; drifted slides stay on the current notes so nothing edited in both
                // places is overwritten silently.
                if (SlideDiffers(i) && !SlideDrifted(i))
                    _toImportSlideScriptIndices.Add(i);
            }

            // Navigation is bounded by the existing project's slide list; the imported script may
            // be shorter, and the import choice is disabled for slides it has no match for.
            _maxExistingSlideIndex = _existingPowerPointScript.SlideScripts.Count - 1;
            // The count is the project's, even when the Word script has fewer or more slides.
            SlideCount = _existingPowerPointScript.SlideScripts.Count;
            // The first imported slide's number becomes the offset between slide numbers and list
            // indices. This assumes the Word script has at least one slide and numbers its slides
            // consecutively in the same order as the project.
            StartSlideNumber = _slideNumberDelta = _toImportWordScript.SlideScripts[0].SlideNumber;
            // This is set last because the setter reads the delta, the maximum index and the
            // choice set, which must all be ready by now.
            CurrentSlideNumber = startingSlideNumber;
        }

        /// <summary>
        /// Slide number (same kind of value as <see cref="CurrentSlideNumber"/>; this is the delta)
        /// of the first slide script.
        /// </summary>
        int _slideNumberDelta;

        /// <summary>
        /// current index of the slide within _existingPowerPointScript.SlideScripts
        /// </summary>
        int _index;

        int _currentSlideNumber;

        /// <summary>
        /// Highest index that _index can be set to for _existingPowerPointScript.
        /// </summary>
        readonly int _maxExistingSlideIndex;
       
        public int CurrentSlideNumber
        {
            get { return _currentSlideNumber; }
            set
            {
                try
                {
                    // An unchanged value returns early, so setting the same slide number again
                    // does not rebuild the viewers or reload the thumbnail.
                    if (_currentSlideNumber == value)
                        return;

                    // Delta is not redundant. Presentations can start with a number other than 1.
                    _index = Math.Max(
                        0,
                        Math.Min(_maxExistingSlideIndex, value - _slideNumberDelta));
                    // The stored number is re-derived from the clamped index, so out-of-range
                    // input snaps to the nearest slide. For example, with delta 3 and 10 slides,
                    // entering 20 gives index 9 and slide 12.
                    _currentSlideNumber = _index + _slideNumberDelta;
                    var slide = _existingPowerPointScript.SlideScripts[_index];

                    // These calls read _index, which has already been updated above.
                    RefreshScriptViewers();
                    SlideHeader.Text = slide.HeaderPlainText;

                    SetUpButtons();
                    SetSlideImage(slide);

                    // PropertyChanged is raised even when the clamped number differs from what was
                    // typed, so the one-way-bound text box shows the real slide.
                    OnPropertyChanged();
                }
                catch (Exception ex)
                {
                    // Any failure while switching slides is reported, not thrown, because this
                    // setter runs from command handlers and key events.
                    Errors.ShowError(ex, "");
                }
            }
        }

        /// <summary>
        /// This is async void so a slow thumbnail load doesn't block navigation; a load for an
        /// earlier slide that finishes late is dropped, so it never replaces the image of the slide
        /// shown now. A failed load is reported, not thrown.
        /// </summary>
        async void SetSlideImage(SlideScript slide)
        {
            try
            {
                byte[] thumb = await slide.Thumbnail();
                // This compares by reference against the slide at the current index.
                if (slide != _existingPowerPointScript.SlideScripts[_index])
                    return;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // The BitmapImage keeps its default cache option and reads the stream when
                // decoding, so the MemoryStream is not disposed here.
                bitmap.StreamSource = new MemoryStream(thumb);
                bitmap.EndInit();
            
                SlideImage.Source = bitmap;
            }
            catch (Exception ex)
            {
                Errors.ShowError(ex, "");
            }
        }
        void SetUpButtons()
        {
            // The buttons follow the clamped index, so they are disabled at either end of the
            // project's slides.
            previousButton.IsEnabled = _index > 0;
            nextButton.IsEnabled = _index < _maxExistingSlideIndex;

            // The radio buttons and the border highlight both follow the per-index choice set, so
            // the visible selection always matches what Import will use.
            var importSelected = _toImportSlideScriptIndices.Contains(_index);
            if (importSelected)
                importNewScriptRadioButton.IsChecked = true;
            else
                keepCurrentScriptRadioButton.IsChecked = true;

            // A slide with no matching slide (by id) in the imported script cannot take the Word
            // version; Import matches slides the same way.
            importNewScriptRadioButton.IsEnabled =
                _toImportWordScript.FindMatching(_existingPowerPointScript.SlideScripts[_index].FriendlyId) != null;

            // Highlight the slides that differ so the author can find the changes.
            var highlightBrush = (Brush)FindResource("BrandOrangeBrush");
            var defaultBrush = Brushes.LightGray;
            // The highlighted border marks the version that will be kept for this slide: orange
            // and 2 px on the chosen side, light gray and 1 px on the other.
            ExistingBorder.BorderBrush = importSelected ? defaultBrush : highlightBrush;
            ExistingBorder.BorderThickness = new Thickness(importSelected ? 1 : 2);
            ToImportBorder.BorderBrush = importSelected ? highlightBrush : defaultBrush;
            ToImportBorder.BorderThickness = new Thickness(importSelected ? 2 : 1);

            // Drift warning: this slide was edited here since the export, yet the Word
            // file changed it too — the author must decide which version to keep.
            DriftWarning.Visibility = SlideDrifted(_index) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Counts slides whose notes are not identical between the two files, using the
        /// rich comparison of <see cref="SlideDiffers"/>.
        /// </summary>
        int CountDifferingSlides()
        {
            int count = 0;
            // A change that only affects formatting counts here too, as Import applies it by default.
            for (int i = 0; i < _existingPowerPointScript.SlideScripts.Count; i++)
                if (SlideDiffers(i)) count++;
            return count;
        }

        /// <summary>
        /// True when the OOXML paragraph comparison (<see cref="_changedSlideNumbers"/>)
        /// lists this slide among those the imported Word file changed.
        /// </summary>
        bool SlideHasTrackedChange(int index)
        {
            // This short-circuit avoids dereferencing _changedSlideNumbers when it is null.
            return _docHasTrackedChanges
                && _changedSlideNumbers.Contains(_existingPowerPointScript.SlideScripts[index].SlideNumber);
        }

        /// <summary>
        /// A slide whose notes differ although the Word comparison did not list it as changed,
        /// i.e. it was edited here since exporting. Such a slide keeps the current notes by
        /// default and shows a ⚠ warning so the author chooses.
        /// </summary>
        bool SlideDrifted(int index)
        {
            // Without tracked-change data no slide counts as drifted, so every differing slide
            // defaults to the Word version.
            return _docHasTrackedChanges && SlideDiffers(index) && !SlideHasTrackedChange(index);
        }

        /// <summary>How many differing slides were edited here too (⚠ warnings).</summary>
        int CountDriftedSlides()
        {
            int count = 0;
            for (int i = 0; i < _existingPowerPointScript.SlideScripts.Count; i++)
                if (SlideDrifted(i)) count++;
            return count;
        }

        /// <summary>The plain-language result summary shown in the simple view.</summary>
        string BuildSummary(int total, int differing, int drifted)
        {
            if (differing == 0)
                return $"The Word file's notes match the current notes for all {total} slide{(total == 1 ? "" : "s")} — importing won't change anything.";

            // Drifted slides are a subset of differing ones, so this counts the changes that will
            // be applied by default. For example, 5 differing with 2 drifted gives 3.
            int unmarked = differing - drifted;
            string text = unmarked <= 0
                ? "The Word file's changes match what you already have."
                : $"The Word file changed {unmarked} slide{(unmarked == 1 ? "" : "s")}. " +
                  $"Import will update {(unmarked == 1 ? "that slide" : "those slides")} and leave the rest unchanged.";

            if (drifted > 0)
            {
                text += $"\n\n⚠ {drifted} slide{(drifted == 1 ? " was" : "s were")} also edited in PowerPoint since you exported. " +
                        $"{(drifted == 1 ? "It is" : "They are")} left as-is by default — use “Review per slide…” to keep yours or take the Word version.";
            }
            else
            {
                text += "\n\nUse “Review per slide…” to pick exactly which changes to apply.";
            }
            return text;
        }

        /// <summary>A slide's notes as plain text (the conversion the diff views use).</summary>
        static string PlainNotes(SlideScript slide)
        {
            // The rich notes pass through a plain-text writer, so the diff views compare text
            // without formatting.
            var adapter = new RichTextAdapter(new PlainTextOutput());
            slide.ScriptText.Write(adapter);
            // The text is trimmed so that leading or trailing whitespace alone is not reported as
            // a change.
            return adapter.ToMarkup().Trim();
        }

        void ViewMode_Changed(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 while the combo has no selection, and that state must not become
            // a view mode.
            if (sender is ComboBox combo && combo.SelectedIndex >= 0)
            {
                _viewMode = combo.SelectedIndex;
                RefreshScriptViewers();
            }
        }

        /// <summary>
        /// Expected change for the slide at the given index, if this import came
        /// from a Word file that already carries tracked changes; otherwise null.
        /// </summary>
        Word.WordSlideChange GetWordChange(int index)
        {
            // Word change data is optional; when it is null the markup view falls back to
            // comparing the project against the imported notes.
            if (_wordChanges == null)
                return null;
            // The dictionary is keyed by slide number, not list index.
            int slideNumber = _existingPowerPointScript.SlideScripts[index].SlideNumber;
            return _wordChanges.TryGetValue(slideNumber, out var change) ? change : null;
        }

        /// <summary>Rebuilds the two script viewers according to the selected view mode.</summary>
        void RefreshScriptViewers()
        {
            // This guard is needed because the combo's SelectionChanged can fire while the XAML is
            // still loading, before the viewers exist.
            if (ExistingScriptViewer == null || ToImportScriptViewer == null)
                return;

            // The right-hand slide is matched by FriendlyId and may be null; the panes then
            // compare against empty text or show an empty document.
            var leftSlide = _existingPowerPointScript.SlideScripts[_index];
            var rightSlide = _toImportWordScript.FindMatching(leftSlide.FriendlyId);

            // Markup view.
            if (_viewMode == 2)
            {
                var wordChange = GetWordChange(_index);
                // With Word change data, both sides come from it. Otherwise the project's notes
                // are compared with the imported ones, and a missing match compares against empty
                // text, so everything shows as deleted.
                string before = wordChange == null ? PlainNotes(leftSlide) : wordChange.OriginalText;
                string after = wordChange != null
                    ? wordChange.AcceptedText
                    : (rightSlide != null ? PlainNotes(rightSlide) : "");
                // In markup view the left pane keeps the formatted current notes, and only the
                // right pane shows the word-level inline diff.
                ExistingScriptViewer.Document = leftSlide.ToFlowDocument(MainWindowViewModel.NotesFontProperties, false);
                ToImportScriptViewer.Document = BuildInlineMarkup(before, after);
                return;
            }

            // Side-by-side view.
            if (_viewMode == 1)
            {
                string before = PlainNotes(leftSlide);
                string after = rightSlide != null ? PlainNotes(rightSlide) : "";
                // The side-by-side model compares line by line and marks changed words within
                // modified lines as sub-pieces.
                var diff = new SideBySideDiffBuilder(new Differ()).BuildDiffModel(before, after);
                ExistingScriptViewer.Document = BuildDiffDocument(diff.OldText);
                ToImportScriptViewer.Document = BuildDiffDocument(diff.NewText);
                return;
            }

            // In view mode 0, both panes show the formatted notes.
            ExistingScriptViewer.Document = leftSlide.ToFlowDocument(MainWindowViewModel.NotesFontProperties, false);
            ToImportScriptViewer.Document = rightSlide != null
                ? rightSlide.ToFlowDocument(MainWindowViewModel.NotesFontProperties, false)
                : new FlowDocument();
        }

        /// <summary>One document: unchanged text, deletions struck out, insertions shown in place.</summary>
        static FlowDocument BuildInlineMarkup(string before, string after)
        {
            // Words are the diff unit here, and differences in whitespace and case both count.
            var diff = new InlineDiffBuilder(new Differ())
                .BuildDiffModel(before ?? "", after ?? "", ignoreWhitespace: false, ignoreCase: false,
                                chunker: DiffPlex.Chunkers.WordChunker.Instance);

            var doc = new FlowDocument
            {
                FontFamily = new FontFamily(MainWindowViewModel.NotesFontProperties.Name),
                FontSize = MainWindowViewModel.NotesFontProperties.Size
            };
            var para = new Paragraph { Margin = new Thickness(0, 0, 0, 2) };
            foreach (var piece in diff.Lines)
            {
                // A word chunk may contain newlines; each newline closes the current paragraph, so
                // line breaks survive in the inline view.
                string[] parts = (piece.Text ?? "").Split('\n');
                for (int i = 0; i < parts.Length; i++)
                {
                    // Empty pieces produce no run, so a chunk that is just "\n" only starts a new
                    // paragraph.
                    if (parts[i].Length > 0)
                        para.Inlines.Add(MakeDiffRun(parts[i], piece.Type));
                    if (i < parts.Length - 1)
                    {
                        // The chunk ended a line — start a fresh paragraph.
                        doc.Blocks.Add(para);
                        para = new Paragraph { Margin = new Thickness(0, 0, 0, 2) };
                    }
                }
            }
            // The last paragraph is always added, even when it is empty, so the document is never
            // blockless.
            doc.Blocks.Add(para);
            return doc;
        }

        /// <summary>Renders one side of a line-by-line diff as a document with highlighted runs.</summary>
        static FlowDocument BuildDiffDocument(DiffPaneModel pane)
        {
            var doc = new FlowDocument
            {
                FontFamily = new FontFamily(MainWindowViewModel.NotesFontProperties.Name),
                FontSize = MainWindowViewModel.NotesFontProperties.Size
            };

            foreach (var line in pane.Lines)
            {
                var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 2) };
                // When sub-pieces exist, word-level highlighting inside a modified line replaces
                // the whole-line colour.
                if (line.SubPieces != null && line.SubPieces.Count > 0)
                {
                    foreach (var piece in line.SubPieces)
                        paragraph.Inlines.Add(MakeDiffRun(piece.Text, piece.Type));
                }
                else
                {
                    // Padding lines that keep the two panes aligned carry no text and come out as
                    // empty paragraphs.
                    paragraph.Inlines.Add(MakeDiffRun(line.Text, line.Type));
                }
                doc.Blocks.Add(paragraph);
            }
            return doc;
        }

        static Run MakeDiffRun(string text, ChangeType type)
        {
            var run = new Run(text ?? string.Empty);
            // Unchanged text and any other change type keep the default look.
            switch (type)
            {
                case ChangeType.Inserted:
                    run.Background = new SolidColorBrush(Color.FromRgb(205, 240, 205));
                    break;
                case ChangeType.Deleted:
                    run.Background = new SolidColorBrush(Color.FromRgb(250, 212, 212));
                    run.TextDecorations = TextDecorations.Strikethrough;
                    break;
                case ChangeType.Modified:
                    run.Background = new SolidColorBrush(Color.FromRgb(255, 239, 196));
                    break;
            }
            return run;
        }
        
        /// <summary>
        /// A slide with no match in the Word script never counts as differing. The signatures
        /// compare formatting as well as text.
        /// </summary>
        bool SlideDiffers(int index)
        {
            var existingSlide = _existingPowerPointScript.SlideScripts[index];
            var candidate = _toImportWordScript.FindMatching(existingSlide.FriendlyId);
            return candidate != null &&
                   RichSignatureBuilder.Of(existingSlide.ScriptText) !=
                   RichSignatureBuilder.Of(candidate.ScriptText);
        }

        /// <summary>
        /// Command to show the next slide that differs (text-wise) between the two versions.
        /// </summary>
        public ICommand ShowNextChangedSlide
        {
            get
            {
                return new ActionCommand(() =>
                {
                    // The search covers the project's slides only.
                    var total = _existingPowerPointScript.SlideScripts.Count;
                    // The search runs forward from the slide after the current one and does not
                    // wrap to the start.
                    for (int i = _index + 1; i < total; i++)
                    {
                        if (SlideDiffers(i))
                        {
                            // This converts the index back to a slide number, because the setter
                            // subtracts the delta again.
                            CurrentSlideNumber = i + _slideNumberDelta;
                            return;
                        }
                    }
                    // This is also reached when the current slide is the last one.
                    System.Windows.MessageBox.Show("There are no more changed slides after this one.", "Import Script",
                                    System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                });
            }
        }

        /// <summary>
        /// Command to keep the current notes for the shown slide.
        /// </summary>
        public ICommand ChooseSource
        {
            get
            {
                // Each get returns a new command; the choice set is keyed by the list index shown
                // now.
                return new ActionCommand(() =>
                {
                   // Removing an index that is not in the set does nothing.
                   _toImportSlideScriptIndices.Remove(_index);
                   SetUpButtons();
                });
            }
        }


        /// <summary>
        /// Command to take the imported notes for the shown slide.
        /// </summary>
        public ICommand ChooseDestination
        {
            get
            {
                return new ActionCommand(() =>
                {
                    // Adding an index that is already chosen does nothing. Import still keeps the
                    // current notes where the slide has no match.
                    _toImportSlideScriptIndices.Add(_index);
                    SetUpButtons();
                });
            }
        }

        /// <summary>
        /// Command to show the next slide.
        /// </summary>
        public ICommand ShowNextSlide
        {
            get
            {
                return new ActionCommand(() =>
                {
                    // The setter clamps the value, so stepping past either end stays on the edge
                    // slide.
                    CurrentSlideNumber++;
                });
            }
        }

        /// <summary>
        /// Command to show the previous slide.
        /// </summary>
        public ICommand ShowPreviousSlide
        {
            get
            {
                return new ActionCommand(() =>
                {
                    CurrentSlideNumber--;
                });
            }
        }
        
        public ICommand Advanced
        {
            get
            {
                return new ActionCommand(() =>
                {
                    if (AdvancedGrid.Visibility != Visibility.Visible)
                    {
                        SimplePanel.Visibility = Visibility.Collapsed;
                        AdvancedGrid.Visibility = Visibility.Visible;
                        AdvancedButton.Content = "← Back to summary";
                        // The review layout needs a larger window; it is re-centred on the owner
                        // by hand because the startup centring applies only once.
                        Width = 1060;
                        Height = 680;
                        // Without an owner, the window only resizes and keeps its position.
                        if (Owner != null)
                        {
                            // For example, an owner at Left 100 that is 1260 wide places the
                            // window at Left 200.
                            Left = Owner.Left + (Owner.Width - Width) / 2;
                            Top = Owner.Top + (Owner.Height - Height) / 2;
                        }
                    }
                    else
                    {
                        SimplePanel.Visibility = Visibility.Visible;
                        AdvancedGrid.Visibility = Visibility.Collapsed;
                        AdvancedButton.Content = "Review per slide...";
                        // The compact size is restored without re-centring.
                        Width = 480;
                        Height = 240;
                    }
                });
            }
        }

        /// <summary>
        /// Button to import (close).
        /// </summary>
        public ICommand Import
        {
            get
            {
                return new ActionCommand(() =>
                {
                    // The merged list follows the project's slides by index, so its count and
                    // order are the project's, whatever the Word file holds.
                    MergedScript = new PresentationScript(_existingPowerPointScript.SlideScripts
                        .Select((existingSlide, i) =>
                        {
                            if (!_toImportSlideScriptIndices.Contains(i))
                                return existingSlide;
                            var importSlide = _toImportWordScript.FindMatching(existingSlide.FriendlyId);
                            if (importSlide != null)
                            {
                                // The imported slide takes over the project's thumbnail and section
                                // name, and its slide number, which a Word header need not give.
                                importSlide.Thumbnail = existingSlide.Thumbnail;
                                importSlide.SectionName = existingSlide.SectionName;
                                // The copy takes the project's slide number, so the merged list
                                // keeps the project's numbering.
                                importSlide = new SlideScript(existingSlide.SlideNumber, importSlide.Thumbnail,
                                    importSlide.ScriptText, importSlide.SectionName) { FriendlyId = importSlide.FriendlyId };
                            }
                            else
                            {
                                // When there is no matching slide, the current notes are kept even
                                // if import was chosen.
                                importSlide = existingSlide;
                            }
                            return importSlide;
                        })
                        .ToList(), _existingPowerPointScript.AspectRatio);

                    // The dialog reports true only if at least one slide was set to take the Word
                    // version; MergedScript is built either way.
                    DialogResult = _toImportSlideScriptIndices.Count > 0;
                    Close();
                });
            }
        }

        /// <summary>
        /// Button to close.
        /// </summary>
        public ICommand Cancel
        {
            get
            {
                return new ActionCommand(() =>
                {
                    // Closing without setting DialogResult makes ShowDialog return false, so the
                    // caller keeps its script and MergedScript stays unset.
                    Close();
                });
            }
        }

        /// <summary>
        /// 0 is formatted, 1 is side by side, and 2 is markup, matching the combo's item order.
        /// </summary>
        int _viewMode;

        private void ScriptViewer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Left)
            {
                ShowPreviousSlide.Execute(null);
                // Marking the event handled stops the viewer from also scrolling horizontally on
                // the arrow key.
                e.Handled = true;
            }
            else if (e.Key == Key.Right)
            {
                ShowNextSlide.Execute(null);
                e.Handled = true;
            }
        }

        private void SlideNumberTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Text that is not a whole number leaves the slide unchanged.
                if (int.TryParse(slideNumberTextBox.Text, out int slideNumber))
                    CurrentSlideNumber = slideNumber;
                // Moving focus away raises LostKeyboardFocus, which rewrites the box with the
                // clamped number; text that isn't a number is reverted the same way.
                slideNumberTextBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        private void SlideNumberTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // This always shows the stored, clamped number, whatever was typed.
            slideNumberTextBox.Text = CurrentSlideNumber.ToString();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        int _slideCount;
        public int SlideCount
        {
            get { return _slideCount; }
            set
            {
                if (_slideCount == value)
                    return;

                _slideCount = value;
                OnPropertyChanged();
                // EndSlideNumber is computed from these values, so it must be announced whenever
                // either changes.
                OnPropertyChanged("EndSlideNumber");
            }
        }

        private int _startSlideNumber;
        public int StartSlideNumber
        {
            get { return _startSlideNumber; }
            set
            {
                if (_startSlideNumber == value)
                    return;

                _startSlideNumber = value;
                OnPropertyChanged();
                OnPropertyChanged("EndSlideNumber");
            }
        }
        
        /// <summary>
        /// For example, starting at 3 with 10 slides gives 12.
        /// </summary>
        public int EndSlideNumber => StartSlideNumber + SlideCount - 1;
    }

    static class MonitorHelper
    {
        public static List<string> GetMonitorChoices()
        {
            // The automatic choice comes first, so the monitor at list position i + 1 is the one
            // ResolveTargetScreen picks for setting i + 1.
            var choices = new List<string> { "Automatic (use secondary if available)" };
            var screens = WpfScreenHelper.Screen.AllScreens.ToList();
            for (int i = 0; i < screens.Count; i++)
            {
                var bounds = screens[i].Bounds;
                string tag = screens[i].Primary ? " (primary)" : "";
                // Sizes are truncated to whole numbers for display.
                choices.Add($"Monitor {i + 1} — {(int)bounds.Width}×{(int)bounds.Height}{tag}");
            }
            return choices;
        }

        /// <summary>
        /// Resolves the <c>TargetMonitor</c> setting to a screen: 0 = automatic,
        /// 1..n = a specific monitor. An out-of-range value falls back to automatic
        /// rather than leaving a window nowhere.
        /// </summary>
        public static WpfScreenHelper.Screen ResolveTargetScreen(int setting)
        {
            var screens = WpfScreenHelper.Screen.AllScreens.ToList();
            // Automatic picks the first non-primary screen; with only a primary screen, this
            // returns null.
            if (setting <= 0)
                return screens.FirstOrDefault(s => !s.Primary);
            // For example, setting 2 picks screens[1], the second screen listed.
            int index = setting - 1;
            return (index >= 0 && index < screens.Count)
                ? screens[index]
                : screens.FirstOrDefault(s => !s.Primary);
        }

        /// <summary>
        /// True when the given window rect is at least partly on a connected monitor —
        /// used to discard a saved position after the display arrangement changes.
        /// </summary>
        public static bool IsRectVisibleOnAnyScreen(Rect rect)
        {
            // Probe along the top edge, inset, so a title bar with no hope of
            // reaching the user doesn't count as visible.
            var probe = new Point(rect.Left + Math.Min(rect.Width / 2, 120), rect.Top + 8);
            // WpfBounds is used so the probe's device-independent coordinates match the window
            // rect.
            return WpfScreenHelper.Screen.AllScreens.Any(s => s.WpfBounds.Contains(probe));
        }
    }
}
