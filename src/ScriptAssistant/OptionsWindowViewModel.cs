/*
 * Holds an editable copy of the application's persisted options for the options window. The
 * constructor reads each value from Properties.Settings.Default into a change-notifying property
 * and clamps the monitor and audio-channel indexes into range; edits stay in this object until the
 * OK command copies them back. OK stops any microphone test and checks the window's validation
 * first. It then writes the values into the settings, parsing the text fields and skipping null
 * colors, saves, reinitializes factory properties and closes through CloseAction; Cancel only
 * stops the test and closes. The microphone test keeps one AudioCaptureSource at a time, restarts
 * it when the device or channel changes, and marshals its level events onto the dispatcher.
 */
using ScriptAssistant.Documents;
using ScriptAssistant.Word;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Utilities;

namespace ScriptAssistant

{
    /// <summary>
    /// Raises change notifications through the base class's OnPropertyChanged. The string indexer
    /// overridden below gives a validation message per property name, with an empty string meaning
    /// no error.
    /// </summary>
    public class OptionsWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Used only by the OK command, which passes it to WpfValidation.IsValid before any setting
        /// is written.
        /// </summary>
        readonly OptionsWindow _window;

        /// <summary>
        /// Fills every property from the saved settings. Most values go through the public setters,
        /// so font names are checked against the installed fonts. Fields assigned directly skip
        /// their setters' notifications and side effects.
        /// </summary>
        public OptionsWindowViewModel(OptionsWindow window)
        {
            _window = window;

            // This is the first read of AvailableFonts, so the installed-font list is built here
            // and reused for the rest of this object's life.
            ExportToWord_NotesFont = Properties.Settings.Default.ExportToWord_NotesFont;
            ExportToWord_NotesFontSize = Properties.Settings.Default.ExportToWord_NotesFontSize;
            // Settings store colors in the System.Drawing form, and ToMediaColor turns them into
            // the WPF color that the nullable color properties hold.
            ExportToWord_NotesFontColor = Properties.Settings.Default.ExportToWord_NotesFontColor.ToMediaColor();
            ExportToWord_ShowThumbnails = Properties.Settings.Default.ExportToWord_ShowThumbnails;
            // The number is kept as text so the text box can hold input that fails validation. The
            // OK command parses it back with float.TryParse, which uses the same current culture
            // as this ToString.
            ExportToWord_ThumbnailWidthAsString = Properties.Settings.Default.ExportToWord_ThumbnailWidth.ToString();
            ExportToWord_AddPageBreaks = Properties.Settings.Default.ExportToWord_AddPageBreaks;
            ExportToWord_IncludeLogo = Properties.Settings.Default.ExportToWord_IncludeLogo;
            ExportToWord_CustomLogoPath = Properties.Settings.Default.ExportToWord_CustomLogoPath;
            // Stored as a plain int and cast to the enum without a range check, so a value the
            // enum does not define still loads without an error.
            ExportToWord_PrimaryOutputFormat = (PrimaryOutputFormatEnum)Properties.Settings.Default.ExportToWord_PrimaryOutputFormat;
            ExportToWord_ThumbnailLocation = (ThumbnailLocationEnum)Properties.Settings.Default.ExportToWord_ThumbnailLocation;
            ExportToWord_ThumbnailAlignment = (ThumbnailAlignmentEnum)Properties.Settings.Default.ExportToWord_ThumbnailAlignment;
            ExportToWord_ThumbnailSpacingAsString = Properties.Settings.Default.ExportToWord_ThumbnailSpacing.ToString();

            Present_Font = Properties.Settings.Default.Present_Font;
            Present_FontSize = Properties.Settings.Default.Present_FontSize;
            Present_FontColor = Properties.Settings.Default.Present_FontColor.ToMediaColor();
            Present_BackgroundColor = Properties.Settings.Default.Present_BackgroundColor.ToMediaColor();
            Present_ShowThumbnails = Properties.Settings.Default.Present_ShowThumbnails;
            Present_ThumbnailHeightAsString = Properties.Settings.Default.Present_ThumbnailHeight.ToString();
            Present_ShowFileName = Properties.Settings.Default.Present_ShowFileName;
            Present_ControlSize = Properties.Settings.Default.Present_ControlSize;
            // The monitor list is built before the clamp below because the clamp needs its count.
            MonitorChoices = MonitorHelper.GetMonitorChoices();
            // Keeps a saved index inside the current monitor list: with two monitors, a saved 5
            // becomes 1 and a saved -3 becomes 0.
            Present_Monitor = Math.Min(Math.Max(0, Properties.Settings.Default.Present_Monitor), MonitorChoices.Count - 1);
            Present_TeleprompterFont = Properties.Settings.Default.Present_TeleprompterFont;
            Present_TeleprompterFontSize = Properties.Settings.Default.Present_TeleprompterFontSize;
            Present_TeleprompterFontColor = Properties.Settings.Default.Present_TeleprompterFontColor.ToMediaColor();
            Present_TeleprompterBackgroundColor = Properties.Settings.Default.Present_TeleprompterBackgroundColor.ToMediaColor();
            Present_TeleprompterBackgroundOpacity = Properties.Settings.Default.Present_TeleprompterBackgroundOpacity;
            Present_TeleprompterSpeed = Properties.Settings.Default.Present_TeleprompterSpeed;
            Present_TeleprompterGlobalHotkeys = Properties.Settings.Default.Present_TeleprompterGlobalHotkeys;
            Present_VoiceSpokenColor = Properties.Settings.Default.Present_VoiceSpokenColor.ToMediaColor();

            // Microphone being-spoken voice mode.
            InputDevices = AudioDevices.GetInputDevices();
            // A missing saved id becomes an empty string so the Id comparison below runs without a
            // null setting.
            string savedDevId = Properties.Settings.Default.Present_VoiceInputDeviceId ?? "";
            // Prefers the saved device. If that id is no longer present, it takes the first
            // device, and it is null when there are no input devices. Writing the field skips the
            // setter, so no channel rebuild or mic-test restart happens twice.
            _selectedInputDevice = InputDevices.FirstOrDefault(d => d.Id == savedDevId) ?? InputDevices.FirstOrDefault();
            // Must run before the clamp on the next line, which reads ChannelChoices.Count. The
            // rebuild always yields at least two entries, so Count - 1 is at least 1.
            RebuildChannelChoices();
            // Example: a saved channel of 5 on a two-channel device gives three choices, so the
            // index becomes 2. Writing the field directly raises no notification and cannot start
            // a mic test.
            _selectedChannelIndex = Math.Min(Math.Max(0, Properties.Settings.Default.Present_VoiceChannel), ChannelChoices.Count - 1);
            // Voice-following tuning (v2.9.1).
            _voiceFollowSmoothing = Properties.Settings.Default.VoiceSync_FollowSmoothing;
            // Read back from VoiceReadingPosition by the OK command, like the other voice-tuning
            // fields.
            _voiceReadingPosition = Properties.Settings.Default.VoiceSync_ReadingPosition;
            _voiceLeadWords = Properties.Settings.Default.VoiceSync_LeadWords;
            _voiceMicSensitivity = Properties.Settings.Default.VoiceSync_MicSensitivity;
            _voiceDiagnosticLog = Properties.Settings.Default.VoiceSync_DiagnosticLog;
            // Import review preferences (v2.9.1).
            _importReviewShowAs = Properties.Settings.Default.ImportReview_ShowAs;
            _importReviewSurface = Properties.Settings.Default.ImportReview_Surface;
            // Rehearsal ▶ clock + pacing meter (v2.9.5).
            _rehearsalWpm = Properties.Settings.Default.Rehearsal_WordsPerMinute;
            _rehearsalShowPacingMeter = Properties.Settings.Default.Rehearsal_ShowPacingMeter;
            _rehearsalMeterDisplayMode = Properties.Settings.Default.Rehearsal_MeterDisplayMode;
            // AI script assistant — the master switch is AiPreference, the rest in Settings.
            _aiEnabled = ScriptAssistant.Ai.AiPreference.IsEnabled;
            _aiDefaultTone = Properties.Settings.Default.Ai_DefaultTone;
            _aiDefaultLength = Properties.Settings.Default.Ai_DefaultLength;
            _aiUseDirectAzureDemo = Properties.Settings.Default.Ai_UseDirectAzureDemo;
            // Home page (SA 2.16.1)
            ShowRecentFiles = Properties.Settings.Default.ShowRecentFiles;

            // The field initializers on these properties are replaced here by the saved values.
            Present_SlideScriptRatio = Properties.Settings.Default.Present_SlideScriptRatio;
            Present_ThumbnailOnLeft = Properties.Settings.Default.Present_ThumbnailOnLeft;
            Present_OnCameraLines = Properties.Settings.Default.Present_OnCameraLines;
            Present_OnCameraFontSize = Properties.Settings.Default.Present_OnCameraFontSize;
            Present_OnCameraWidth = Properties.Settings.Default.Present_OnCameraWidth;
            Present_OnCameraFont = Properties.Settings.Default.Present_OnCameraFont;
            Present_OnCameraFontColor = Properties.Settings.Default.Present_OnCameraFontColor.ToMediaColor();
            Present_OnCameraBackgroundColor = Properties.Settings.Default.Present_OnCameraBackgroundColor.ToMediaColor();
            Present_OnCameraBackgroundOpacity = Properties.Settings.Default.Present_OnCameraBackgroundOpacity;
            Present_OnCameraSpeed = Properties.Settings.Default.Present_OnCameraSpeed;
            Present_OverlayFontColor = Properties.Settings.Default.Present_OverlayFontColor.ToMediaColor();
            Present_OverlayBackgroundColor = Properties.Settings.Default.Present_OverlayBackgroundColor.ToMediaColor();
            Present_OverlayOpacity = Properties.Settings.Default.Present_OverlayOpacity;
            Present_OverlayHideFromCapture = Properties.Settings.Default.Present_OverlayHideFromCapture;
            Present_OverlayDrivePowerPoint = Properties.Settings.Default.Present_OverlayDrivePowerPoint;
            Present_DisplayMethodForLongNotes = (DisplayMethodForLongNotesEnum)Properties.Settings.Default.Present_DisplayMethodForLongNotes;
            Present_PageTextSplittingMethod = (PageTextSplittingMethodEnum)Properties.Settings.Default.Present_PageTextSplittingMethod;
        }

        /// <summary>
        /// OK and Cancel close the window through this.
        /// </summary>
        public Action CloseAction { get; set; }

        #region ExportToWord Properties

        string _ExportToWord_NotesFont;
        /// <summary>
        /// Settable only to a name in AvailableFonts; the list is built once per view model.
        /// </summary>
        public string ExportToWord_NotesFont
        {
            get { return _ExportToWord_NotesFont; }
            set
            {
                // Also returns early when both are null, which is the case for the first
                // assignment from a null saved name.
                if (_ExportToWord_NotesFont == value)
                    return;

                // SA 2.16.1: validate against installed fonts — a stale/missing setting
                // falls back to the control default instead of an invalid value.
                if (AvailableFonts.Contains(value))
                    _ExportToWord_NotesFont = value;

                // Raised even when the name was rejected. A bound control reading the property
                // back then shows the value that was kept, not the text it sent. Null is also
                // rejected because the list holds no null entries.
                OnPropertyChanged(nameof(ExportToWord_NotesFont));
            }
        }

        int _ExportToWord_NotesFontSize;
        public int ExportToWord_NotesFontSize
        {
            get { return _ExportToWord_NotesFontSize; }
            set
            {
                if (_ExportToWord_NotesFontSize == value)
                    return;

                _ExportToWord_NotesFontSize = value;
                OnPropertyChanged(nameof(ExportToWord_NotesFontSize));
            }
        }

        /// <summary>
        /// Null means no color is chosen. The OK command then leaves the saved color unchanged
        /// instead of clearing it.
        /// </summary>
        System.Windows.Media.Color? _ExportToWord_NotesFontColor;
        public System.Windows.Media.Color? ExportToWord_NotesFontColor
        {
            get { return _ExportToWord_NotesFontColor; }
            set
            {
                if (_ExportToWord_NotesFontColor == value)
                    return;

                _ExportToWord_NotesFontColor = value;
                OnPropertyChanged(nameof(ExportToWord_NotesFontColor));
            }
        }

        bool _ExportToWord_ShowThumbnails;
        public bool ExportToWord_ShowThumbnails
        {
            get { return _ExportToWord_ShowThumbnails; }
            set
            {
                if (_ExportToWord_ShowThumbnails == value)
                    return;

                _ExportToWord_ShowThumbnails = value;
                OnPropertyChanged(nameof(ExportToWord_ShowThumbnails));
                // The validation indexer rules on the width text differently depending on
                // ShowThumbnails, so the width is re-announced to make validation run again when
                // the flag flips.
                OnPropertyChanged(nameof(this.ExportToWord_ThumbnailWidthAsString));
            }
        }

        string _ExportToWord_ThumbnailWidthAsString;
        /// <summary>
        /// Range is checked against the text value. While thumbnails are hidden, the indexer
        /// override below drops these errors and restores the saved width.
        /// </summary>
        [Required(ErrorMessage = "Required"), Range(1.0, 4.0, ErrorMessage = "Must be an decimal value between 1.0 and 4.0")]
        public string ExportToWord_ThumbnailWidthAsString
        {
            get { return _ExportToWord_ThumbnailWidthAsString; }
            set
            {
                if (_ExportToWord_ThumbnailWidthAsString == value)
                    return;

                // No parsing happens here; an unparsable string stays until OK, where
                // float.TryParse skips it and the previous setting is kept.
                _ExportToWord_ThumbnailWidthAsString = value;
                OnPropertyChanged(nameof(this.ExportToWord_ThumbnailWidthAsString));
            }
        }

        bool _ExportToWord_AddPageBreaks;
        public bool ExportToWord_AddPageBreaks
        {
            get { return _ExportToWord_AddPageBreaks; }
            set
            {
                if (_ExportToWord_AddPageBreaks == value)
                    return;

                _ExportToWord_AddPageBreaks = value;
                OnPropertyChanged(nameof(ExportToWord_AddPageBreaks));
            }
        }

        bool _ExportToWord_IncludeLogo;
        public bool ExportToWord_IncludeLogo
        {
            get { return _ExportToWord_IncludeLogo; }
            set
            {
                if (_ExportToWord_IncludeLogo == value)
                    return;

                _ExportToWord_IncludeLogo = value;
                OnPropertyChanged(nameof(ExportToWord_IncludeLogo));
            }
        }

        string _ExportToWord_CustomLogoPath;
        public string ExportToWord_CustomLogoPath
        {
            get { return _ExportToWord_CustomLogoPath; }
            set
            {
                if (_ExportToWord_CustomLogoPath == value)
                    return;

                // HasCustomLogo and CustomLogoName are computed from this field, so both are
                // announced along with it.
                _ExportToWord_CustomLogoPath = value;
                OnPropertyChanged(nameof(ExportToWord_CustomLogoPath));
                OnPropertyChanged(nameof(ExportToWord_HasCustomLogo));
                OnPropertyChanged(nameof(ExportToWord_CustomLogoName));
            }
        }

        public bool ExportToWord_HasCustomLogo
        {
            // Whitespace-only paths count as no logo, matching the check in CustomLogoName.
            get { return !string.IsNullOrWhiteSpace(_ExportToWord_CustomLogoPath); }
        }

        public string ExportToWord_CustomLogoName
        {
            get
            {
                // Example: a path of images\logo.png shows as logo.png, and a null, empty or blank
                // path shows the placeholder text.
                return string.IsNullOrWhiteSpace(_ExportToWord_CustomLogoPath) ? "No file chosen" :
                    System.IO.Path.GetFileName(_ExportToWord_CustomLogoPath);
            }
        }

        PrimaryOutputFormatEnum _ExportToWord_PrimaryOutputFormat;
        public PrimaryOutputFormatEnum ExportToWord_PrimaryOutputFormat
        {
            get { return _ExportToWord_PrimaryOutputFormat; }
            set
            {
                if (_ExportToWord_PrimaryOutputFormat == value)
                    return;

                _ExportToWord_PrimaryOutputFormat = value;
                OnPropertyChanged(nameof(this.ExportToWord_PrimaryOutputFormat));
                // Choosing WordPages forces page breaks on through the public setter so its change
                // is announced. Choosing another format leaves AddPageBreaks as it was.
                if (value == PrimaryOutputFormatEnum.WordPages)
                    ExportToWord_AddPageBreaks = true;
            }
        }

        public IEnumerable<ThumbnailLocationEnum> ExportToWord_ThumbnailLocations
        {
            // Enum.GetValues returns an array whose runtime type is the enum's own array type, so
            // the cast succeeds. Values come back in underlying-value order, which is the order a
            // bound list shows.
            get { return (IEnumerable<ThumbnailLocationEnum>)Enum.GetValues(typeof(ThumbnailLocationEnum)); }
        }

        ThumbnailLocationEnum _ExportToWord_ThumbnailLocation;
        public ThumbnailLocationEnum ExportToWord_ThumbnailLocation
        {
            get { return _ExportToWord_ThumbnailLocation; }
            set
            {
                if (_ExportToWord_ThumbnailLocation == value)
                    return;

                _ExportToWord_ThumbnailLocation = value;
                OnPropertyChanged(nameof(this.ExportToWord_ThumbnailLocation));
            }
        }

        public IEnumerable<ThumbnailAlignmentEnum> ExportToWord_ThumbnailAlignments
        {
            get { return (IEnumerable<ThumbnailAlignmentEnum>)Enum.GetValues(typeof(ThumbnailAlignmentEnum)); }
        }

        ThumbnailAlignmentEnum _ExportToWord_ThumbnailAlignment;
        public ThumbnailAlignmentEnum ExportToWord_ThumbnailAlignment
        {
            get { return _ExportToWord_ThumbnailAlignment; }
            set
            {
                if (_ExportToWord_ThumbnailAlignment == value)
                    return;

                _ExportToWord_ThumbnailAlignment = value;
                OnPropertyChanged(nameof(this.ExportToWord_ThumbnailAlignment));
            }
        }

        string _ExportToWord_ThumbnailSpacingAsString;
        /// <summary>
        /// Carries no validation attributes. The OK command keeps the previous spacing when
        /// int.TryParse fails, so input like 2.5 or letters is dropped silently.
        /// </summary>
        public string ExportToWord_ThumbnailSpacingAsString
        {
            get { return _ExportToWord_ThumbnailSpacingAsString; }
            set
            {
                if (_ExportToWord_ThumbnailSpacingAsString == value)
                    return;

                _ExportToWord_ThumbnailSpacingAsString = value;
                OnPropertyChanged(nameof(this.ExportToWord_ThumbnailSpacingAsString));
            }
        }
        #endregion

        #region Present Properties - Teleprompter (v2.13)

        string _present_TeleprompterFont;
        /// <summary>
        /// Checked against AvailableFonts in the same way as ExportToWord_NotesFont.
        /// </summary>
        public string Present_TeleprompterFont
        {
            get { return _present_TeleprompterFont; }
            set
            {
                if (_present_TeleprompterFont == value)
                    return;
                // SA 2.16.1: validate against installed fonts (stale setting → control default)
                if (AvailableFonts.Contains(value))
                    _present_TeleprompterFont = value;
                // Fires even when the name was rejected, so a bound picker reads back the
                // unchanged font.
                OnPropertyChanged(nameof(this.Present_TeleprompterFont));
            }
        }

        int _present_TeleprompterFontSize;
        public int Present_TeleprompterFontSize
        {
            get { return _present_TeleprompterFontSize; }
            set
            {
                if (_present_TeleprompterFontSize == value)
                    return;

                _present_TeleprompterFontSize = value;
                OnPropertyChanged(nameof(this.Present_TeleprompterFontSize));
            }
        }

        System.Windows.Media.Color? _present_TeleprompterFontColor;
        public System.Windows.Media.Color? Present_TeleprompterFontColor
        {
            get { return _present_TeleprompterFontColor; }
            set
            {
                if (_present_TeleprompterFontColor == value)
                    return;

                _present_TeleprompterFontColor = value;
                OnPropertyChanged(nameof(this.Present_TeleprompterFontColor));
            }
        }

        System.Windows.Media.Color? _present_TeleprompterBackgroundColor;
        public System.Windows.Media.Color? Present_TeleprompterBackgroundColor
        {
            get { return _present_TeleprompterBackgroundColor; }
            set
            {
                if (_present_TeleprompterBackgroundColor == value)
                    return;

                _present_TeleprompterBackgroundColor = value;
                OnPropertyChanged(nameof(this.Present_TeleprompterBackgroundColor));
            }
        }

        /// <summary>
        /// The initializer is replaced by the saved opacity in the constructor.
        /// </summary>
        int _present_TeleprompterBackgroundOpacity = 100;
        public int Present_TeleprompterBackgroundOpacity
        {
            get { return _present_TeleprompterBackgroundOpacity; }
            set
            {
                if (_present_TeleprompterBackgroundOpacity == value)
                    return;

                _present_TeleprompterBackgroundOpacity = value;
                OnPropertyChanged(nameof(this.Present_TeleprompterBackgroundOpacity));
            }
        }

        int _present_TeleprompterSpeed = 40;
        public int Present_TeleprompterSpeed
        {
            get { return _present_TeleprompterSpeed; }
            set
            {
                if (_present_TeleprompterSpeed == value)
                    return;

                _present_TeleprompterSpeed = value;
                OnPropertyChanged(nameof(this.Present_TeleprompterSpeed));
            }
        }

        bool _present_TeleprompterGlobalHotkeys;
        public bool Present_TeleprompterGlobalHotkeys
        {
            get { return _present_TeleprompterGlobalHotkeys; }
            set
            {
                if (_present_TeleprompterGlobalHotkeys == value)
                    return;

                _present_TeleprompterGlobalHotkeys = value;
                OnPropertyChanged(nameof(this.Present_TeleprompterGlobalHotkeys));
            }
        }

        System.Windows.Media.Color? _present_VoiceSpokenColor;
        public System.Windows.Media.Color? Present_VoiceSpokenColor
        {
            get { return _present_VoiceSpokenColor; }
            set
            {
                if (_present_VoiceSpokenColor == value)
                    return;

                _present_VoiceSpokenColor = value;
                OnPropertyChanged(nameof(this.Present_VoiceSpokenColor));
            }
        }

        /// <summary>
        /// Enumerated once in the constructor, so devices plugged in while the dialog is open do
        /// not appear.
        /// </summary>
        public List<AudioDeviceInfo> InputDevices { get; private set; }

        // Channel drop-down: a mono mix plus one entry per channel of the selected
        // device. Rebuilt whenever the device changes.
        public List<string> ChannelChoices { get; private set; } = new List<string>();

        /// <summary>
        /// May be null when no input device was found. In that case the channel list holds only the
        /// mono entry plus one channel, and the meter is opened with an empty id.
        /// </summary>
        AudioDeviceInfo _selectedInputDevice;
        public AudioDeviceInfo SelectedInputDevice
        {
            get { return _selectedInputDevice; }
            set
            {
                // Compared by reference, so a different object with the same Id still counts as a
                // change and rebuilds the channel list.
                if (ReferenceEquals(_selectedInputDevice, value)) return;
                _selectedInputDevice = value;
                OnPropertyChanged(nameof(SelectedInputDevice));
                // Rebuilding can reset SelectedChannelIndex, whose own setter may restart the
                // test. The restart below then replaces that meter, because StartMicTest begins by
                // stopping.
                RebuildChannelChoices();
                // Keeps a running test listening to the newly chosen device instead of the old
                // one.
                if (_micTestActive) StartMicTest();
            }
        }

        /// <summary>
        /// Position 0 is the mono mix and position n is channel n, so SelectedChannelIndex is saved
        /// as that position.
        /// </summary>
        void RebuildChannelChoices()
        {
            var choices = new List<string> { "Mono mix (all channels)" };
            // Example: a device reporting 2 channels gives three entries, Mono mix plus Channel 1
            // and Channel 2. A device reporting 0 is treated as 1. An ASIO device always gets 32
            // channel entries.
            int count = _selectedInputDevice == null ? 1
                : _selectedInputDevice.IsAsio ? 32   // unknown count: menu covers common rigs
                : Math.Max(1, _selectedInputDevice.Channels);
            for (int c = 1; c <= count; c++) choices.Add("Channel " + c);
            // A new list is assigned instead of editing the old one, and the notification below
            // makes bound controls pick it up.
            ChannelChoices = choices;
            OnPropertyChanged(nameof(ChannelChoices));
            // Goes through the public setter so the reset to mono is announced. Example: channel 4
            // was chosen and the new device has 2 channels, giving 3 entries, so index 4 falls
            // back to 0.
            if (_selectedChannelIndex >= ChannelChoices.Count) SelectedChannelIndex = 0;
        }

        int _selectedChannelIndex;
        public int SelectedChannelIndex
        {
            get { return _selectedChannelIndex; }
            set
            {
                if (_selectedChannelIndex == value) return;
                _selectedChannelIndex = value;
                OnPropertyChanged(nameof(SelectedChannelIndex));
                // The capture source gets its channel at construction, so a running test has to be
                // rebuilt to hear the new channel.
                if (_micTestActive) StartMicTest();
            }
        }

        // Meter level for the microphone test. Values arrive off the UI thread.
        double _micLevel;
        /// <summary>
        /// Written from OnMeterLevel through the dispatcher and set to 0 by StopMicTest; the range
        /// is 0 to 1.
        /// </summary>
        public double MicLevel
        {
            get { return _micLevel; }
            set
            {
                if (_micLevel == value) return;
                _micLevel = value;
                OnPropertyChanged(nameof(MicLevel));
            }
        }

        /// <summary>
        /// Set to true only after the meter has started without throwing, and reset by every
        /// StopMicTest call.
        /// </summary>
        bool _micTestActive;
        public bool MicTestActive
        {
            get { return _micTestActive; }
            set
            {
                if (_micTestActive == value) return;
                _micTestActive = value;
                OnPropertyChanged(nameof(MicTestActive));
                // MicTestLabel depends only on this flag, so it is announced with it.
                OnPropertyChanged(nameof(MicTestLabel));
            }
        }

        public string MicTestLabel => _micTestActive ? "■ Stop" : "🎙 Test";

        /// <summary>
        /// A new command object is created on every read. Each one toggles according to the current
        /// flag, so the test starts or stops on alternate clicks.
        /// </summary>
        public ICommand ToggleMicTest => new ActionCommand(() =>
        {
            if (_micTestActive) StopMicTest();
            else StartMicTest();
        });

        /// <summary>
        /// The only live meter. It is null whenever no test is running, and StopMicTest
        /// unsubscribes and disposes it before clearing the field.
        /// </summary>
        AudioCaptureSource _meter;

        /// <summary>
        /// Used both for a fresh start and to restart after a device or channel change. Any failure
        /// leaves the test stopped and shows the error.
        /// </summary>
        void StartMicTest()
        {
            try
            {
                StopMicTest();  // covers a direct re-click while already testing
                // Uses an empty id when no device is selected and passes the current choice-list
                // position as the channel.
                _meter = new AudioCaptureSource(_selectedInputDevice?.Id ?? "", _selectedChannelIndex);
                // Subscribed before Start so the first level event after startup already reaches
                // the handler.
                _meter.Level += OnMeterLevel;
                _meter.Start();
                MicTestActive = true;
            }
            catch (Exception ex)
            {
                // Disposes a meter that was built but failed to start and resets the flag and
                // level before the error is shown.
                StopMicTest();
                Errors.ShowError(ex);
            }
        }

        /// <summary>
        /// Public so the OK and Cancel commands can release the capture device before the window
        /// closes. Calling it with no meter only resets the flag and level.
        /// </summary>
        public void StopMicTest()
        {
            try
            {
                // The handler is removed before Dispose, so events raised during teardown no
                // longer reach this view model.
                if (_meter != null)
                {
                    _meter.Level -= OnMeterLevel;
                    _meter.Dispose();
                    _meter = null;
                }
            }
            catch { }
            // Reached even when unsubscribing or disposing threw, because that exception is
            // swallowed above. The flag and the bar therefore always return to the idle state.
            MicTestActive = false;
            MicLevel = 0;
        }

        /// <summary>
        /// Runs on the capture source's thread, so it only computes the value and leaves the
        /// property write to the UI dispatcher.
        /// </summary>
        void OnMeterLevel(float rms)
        {
            // Scale up so ordinary speech fills the bar.
            double v = Math.Min(1.0, rms * 6.0);
            // Example: an rms of 0.05 shows as 0.3, and 0.2 would give 1.2, which is capped to a
            // full bar. When there is no current Application, the update is dropped.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => MicLevel = v));
        }

        // ---- Voice-following tuning (v2.9.1) ----

        double _voiceFollowSmoothing;
        /// <summary>
        /// The voice-tuning values are only stored here and saved by OK. Nothing in this class
        /// range-checks them.
        /// </summary>
        public double VoiceFollowSmoothing
        {
            get { return _voiceFollowSmoothing; }
            set { if (_voiceFollowSmoothing != value) { _voiceFollowSmoothing = value; OnPropertyChanged(nameof(VoiceFollowSmoothing)); } }
        }

        double _voiceReadingPosition;
        public double VoiceReadingPosition
        {
            get { return _voiceReadingPosition; }
            set { if (_voiceReadingPosition != value) { _voiceReadingPosition = value; OnPropertyChanged(nameof(VoiceReadingPosition)); } }
        }

        int _voiceLeadWords;
        public int VoiceLeadWords
        {
            get { return _voiceLeadWords; }
            set { if (_voiceLeadWords != value) { _voiceLeadWords = value; OnPropertyChanged(nameof(VoiceLeadWords)); } }
        }

        int _voiceMicSensitivity;
        public int VoiceMicSensitivity
        {
            get { return _voiceMicSensitivity; }
            set { if (_voiceMicSensitivity != value) { _voiceMicSensitivity = value; OnPropertyChanged(nameof(VoiceMicSensitivity)); } }
        }

        /// <summary>
        /// Writes the values through the public setters so bound controls update at once. They
        /// reach the saved settings only if OK is pressed afterwards.
        /// </summary>
        public ICommand ResetVoiceSync => new ActionCommand(() =>
        {
            VoiceFollowSmoothing = 0.14;
            VoiceReadingPosition = 0.45;
            VoiceLeadWords = 0;
            VoiceMicSensitivity = 67;
        });

        bool _voiceDiagnosticLog;
        public bool VoiceDiagnosticLog
        {
            get { return _voiceDiagnosticLog; }
            set
            {
                if (_voiceDiagnosticLog != value)
                {
                    _voiceDiagnosticLog = value;
                    OnPropertyChanged(nameof(VoiceDiagnosticLog));
                }
            }
        }

        #endregion

        #region Present Properties - On-Camera Overlay (v2.13)

        bool _present_ShowFileName;
        public bool Present_ShowFileName
        {
            get { return _present_ShowFileName; }
            set
            {
                if (_present_ShowFileName == value)
                    return;

                _present_ShowFileName = value;
                OnPropertyChanged(nameof(this.Present_ShowFileName));
            }
        }

        int _present_ControlSize;
        public int Present_ControlSize
        {
            get { return _present_ControlSize; }
            set
            {
                if (_present_ControlSize == value)
                    return;

                _present_ControlSize = value;
                OnPropertyChanged(nameof(this.Present_ControlSize));
            }
        }

        // Where overlay windows can open (v2.9.4).
        public List<string> MonitorChoices { get; private set; }

        int _present_Monitor;
        /// <summary>
        /// Holds a position in MonitorChoices. Later assignments are not clamped here; only the
        /// value loaded from settings is.
        /// </summary>
        public int Present_Monitor
        {
            get { return _present_Monitor; }
            set
            {
                if (_present_Monitor == value) return;
                _present_Monitor = value;
                OnPropertyChanged(nameof(this.Present_Monitor));
            }
        }

        /// <summary>
        /// Percentage of space given to the slide; the script gets the rest, as
        /// SlideScriptRatioLabel shows.
        /// </summary>
        int _present_SlideScriptRatio = 25;
        public int Present_SlideScriptRatio
        {
            get { return _present_SlideScriptRatio; }
            set
            {
                if (_present_SlideScriptRatio == value)
                    return;

                _present_SlideScriptRatio = value;
                OnPropertyChanged(nameof(this.Present_SlideScriptRatio));
                // The label is computed from this value, so it is announced whenever the ratio
                // changes.
                OnPropertyChanged(nameof(this.SlideScriptRatioLabel));
            }
        }

        public string SlideScriptRatioLabel
        {
            // Example: a ratio of 25 reads "25% slide / 75% script". Values outside 0 to 100 are
            // not clamped, so 120 would show a negative script share.
            get { return $"{Present_SlideScriptRatio}% slide / {100 - Present_SlideScriptRatio}% script"; }
        }

        bool _present_ThumbnailOnLeft = true;
        public bool Present_ThumbnailOnLeft
        {
            get { return _present_ThumbnailOnLeft; }
            set
            {
                if (_present_ThumbnailOnLeft == value)
                    return;

                _present_ThumbnailOnLeft = value;
                OnPropertyChanged(nameof(this.Present_ThumbnailOnLeft));
                OnPropertyChanged(nameof(this.ThumbnailPositionIndex));
            }
        }

        /// <summary>
        /// Maps the boolean onto a two-item selector: 0 is left, 1 is right.
        /// </summary>
        public int ThumbnailPositionIndex
        {
            get { return Present_ThumbnailOnLeft ? 0 : 1; }
            // Any index other than 0 means right, so a value of 1 or 2 both set ThumbnailOnLeft to
            // false. The flag's setter then announces both properties.
            set { Present_ThumbnailOnLeft = (value == 0); }
        }


        int _present_OnCameraLines = 3;
        public int Present_OnCameraLines
        {
            get { return _present_OnCameraLines; }
            set
            {
                if (_present_OnCameraLines == value)
                    return;

                _present_OnCameraLines = value;
                OnPropertyChanged(nameof(this.Present_OnCameraLines));
            }
        }

        int _present_OnCameraFontSize = 30;
        public int Present_OnCameraFontSize
        {
            get { return _present_OnCameraFontSize; }
            set
            {
                if (_present_OnCameraFontSize == value)
                    return;

                _present_OnCameraFontSize = value;
                OnPropertyChanged(nameof(this.Present_OnCameraFontSize));
            }
        }

        int _present_OnCameraWidth = 900;
        public int Present_OnCameraWidth
        {
            get { return _present_OnCameraWidth; }
            set
            {
                if (_present_OnCameraWidth == value)
                    return;

                _present_OnCameraWidth = value;
                OnPropertyChanged(nameof(this.Present_OnCameraWidth));
            }
        }

        string _present_OnCameraFont;
        /// <summary>
        /// Checked against AvailableFonts like the other font properties. A rejected name keeps the
        /// current font, and the change is still announced.
        /// </summary>
        public string Present_OnCameraFont
        {
            get { return _present_OnCameraFont; }
            set
            {
                if (_present_OnCameraFont == value)
                    return;
                if (AvailableFonts.Contains(value))
                    _present_OnCameraFont = value;
                // Raised even when the name was rejected, so a bound picker reads back the kept
                // font.
                OnPropertyChanged(nameof(this.Present_OnCameraFont));
            }
        }

        System.Windows.Media.Color? _present_OnCameraFontColor;
        public System.Windows.Media.Color? Present_OnCameraFontColor
        {
            get { return _present_OnCameraFontColor; }
            set
            {
                if (_present_OnCameraFontColor == value)
                    return;

                _present_OnCameraFontColor = value;
                OnPropertyChanged(nameof(this.Present_OnCameraFontColor));
            }
        }

        System.Windows.Media.Color? _present_OnCameraBackgroundColor;
        public System.Windows.Media.Color? Present_OnCameraBackgroundColor
        {
            get { return _present_OnCameraBackgroundColor; }
            set
            {
                if (_present_OnCameraBackgroundColor == value)
                    return;

                _present_OnCameraBackgroundColor = value;
                OnPropertyChanged(nameof(this.Present_OnCameraBackgroundColor));
            }
        }

        int _present_OnCameraBackgroundOpacity = 75;
        public int Present_OnCameraBackgroundOpacity
        {
            get { return _present_OnCameraBackgroundOpacity; }
            set
            {
                if (_present_OnCameraBackgroundOpacity == value)
                    return;

                _present_OnCameraBackgroundOpacity = value;
                OnPropertyChanged(nameof(this.Present_OnCameraBackgroundOpacity));
            }
        }

        int _present_OnCameraSpeed = 40;
        public int Present_OnCameraSpeed
        {
            get { return _present_OnCameraSpeed; }
            set
            {
                if (_present_OnCameraSpeed == value)
                    return;

                _present_OnCameraSpeed = value;
                OnPropertyChanged(nameof(this.Present_OnCameraSpeed));
            }
        }
        #endregion

        #region Present Properties - Overlay Above Presentation Window (2.13.8 foundation)

        System.Windows.Media.Color? _present_OverlayFontColor;
        /// <summary>
        /// Nullable like the other color properties; a null here leaves the saved overlay color
        /// untouched on OK.
        /// </summary>
        public System.Windows.Media.Color? Present_OverlayFontColor
        {
            get { return _present_OverlayFontColor; }
            set
            {
                if (_present_OverlayFontColor == value)
                    return;

                _present_OverlayFontColor = value;
                OnPropertyChanged(nameof(this.Present_OverlayFontColor));
            }
        }

        System.Windows.Media.Color? _present_OverlayBackgroundColor;
        public System.Windows.Media.Color? Present_OverlayBackgroundColor
        {
            get { return _present_OverlayBackgroundColor; }
            set
            {
                if (_present_OverlayBackgroundColor == value)
                    return;

                _present_OverlayBackgroundColor = value;
                OnPropertyChanged(nameof(this.Present_OverlayBackgroundColor));
            }
        }

        /// <summary>
        /// Stored as an int and saved as it is; this class does not clamp it to a range.
        /// </summary>
        int _present_OverlayOpacity = 85;
        public int Present_OverlayOpacity
        {
            get { return _present_OverlayOpacity; }
            set
            {
                if (_present_OverlayOpacity == value)
                    return;

                _present_OverlayOpacity = value;
                OnPropertyChanged(nameof(this.Present_OverlayOpacity));
            }
        }

        bool _present_OverlayHideFromCapture = true;
        public bool Present_OverlayHideFromCapture
        {
            get { return _present_OverlayHideFromCapture; }
            set
            {
                if (_present_OverlayHideFromCapture == value)
                    return;

                _present_OverlayHideFromCapture = value;
                OnPropertyChanged(nameof(this.Present_OverlayHideFromCapture));
            }
        }

        bool _present_OverlayDrivePowerPoint = true;
        public bool Present_OverlayDrivePowerPoint
        {
            get { return _present_OverlayDrivePowerPoint; }
            set
            {
                if (_present_OverlayDrivePowerPoint == value)
                    return;

                _present_OverlayDrivePowerPoint = value;
                OnPropertyChanged(nameof(this.Present_OverlayDrivePowerPoint));
            }
        }
        #endregion

        #region Present Properties

        string _present_Font;
        /// <summary>
        /// Checked against AvailableFonts the same way as ExportToWord_NotesFont.
        /// </summary>
        public string Present_Font
        {
            get { return _present_Font; }
            set
            {
                if (_present_Font == value)
                    return;
                if (AvailableFonts.Contains(value))
                    _present_Font = value;
                OnPropertyChanged(nameof(this.Present_Font));
            }
        }

        int _present_FontSize;
        public int Present_FontSize
        {
            get { return _present_FontSize; }
            set
            {
                if (_present_FontSize == value)
                    return;

                _present_FontSize = value;
                OnPropertyChanged(nameof(this.Present_FontSize));
            }
        }

        System.Windows.Media.Color? _present_FontColor;
        public System.Windows.Media.Color? Present_FontColor
        {
            get { return _present_FontColor; }
            set
            {
                if (_present_FontColor == value)
                    return;

                _present_FontColor = value;
                OnPropertyChanged(nameof(this.Present_FontColor));
            }
        }

        System.Windows.Media.Color? _present_BackgroundColor;
        public System.Windows.Media.Color? Present_BackgroundColor
        {
            get { return _present_BackgroundColor; }
            set
            {
                if (_present_BackgroundColor == value)
                    return;

                _present_BackgroundColor = value;
                OnPropertyChanged(nameof(this.Present_BackgroundColor));
            }
        }

        bool _present_ShowThumbnails;
        public bool Present_ShowThumbnails
        {
            get { return _present_ShowThumbnails; }
            set
            {
                if (_present_ShowThumbnails == value)
                    return;

                _present_ShowThumbnails = value;
                OnPropertyChanged(nameof(this.Present_ShowThumbnails));
                // The height text is validated differently when thumbnails are hidden, so it is
                // announced again to make validation run again.
                OnPropertyChanged(nameof(this.Present_ThumbnailHeightAsString));
            }
        }

        string _present_ThumbnailHeightAsString;
        /// <summary>
        /// The text is parsed with int.TryParse on OK. A value that passes this range but is not a
        /// whole number, such as 2.5, is skipped there and the old height is kept.
        /// </summary>
        [Required(ErrorMessage = "Required"), Range(1, 500, ErrorMessage = "Must be an integer between 1 and 500.")]
        public string Present_ThumbnailHeightAsString
        {
            get { return _present_ThumbnailHeightAsString; }
            set
            {
                if (_present_ThumbnailHeightAsString == value)
                    return;

                _present_ThumbnailHeightAsString = value;
                OnPropertyChanged(nameof(this.Present_ThumbnailHeightAsString));
            }
        }

        DisplayMethodForLongNotesEnum _present_DisplayMethodForLongNotes;
        public DisplayMethodForLongNotesEnum Present_DisplayMethodForLongNotes
        {
            get { return _present_DisplayMethodForLongNotes; }
            set
            {
                if (_present_DisplayMethodForLongNotes == value)
                    return;
                _present_DisplayMethodForLongNotes = value;
                OnPropertyChanged(nameof(this.Present_DisplayMethodForLongNotes));
            }
        }

        PageTextSplittingMethodEnum _present_PageTextSplittingMethod;
        public PageTextSplittingMethodEnum Present_PageTextSplittingMethod
        {
            get { return _present_PageTextSplittingMethod; }
            set
            {
                if (_present_PageTextSplittingMethod == value)
                    return;
                _present_PageTextSplittingMethod = value;
                OnPropertyChanged(nameof(this.Present_PageTextSplittingMethod));
            }
        }

        List<string> _availableFonts;
        /// <summary>
        /// Built lazily on first read from the installed GDI+ font families, leaving out empty
        /// names. It is cached, so fonts installed while the dialog is open are not seen.
        /// </summary>
        public List<string> AvailableFonts
        {
            get
            {
                if (_availableFonts == null)
                {
                    _availableFonts = System.Drawing.FontFamily.Families
                                .Where(p => p.Name != string.Empty)
                                .Select(p => p.Name)
                                .ToList();
                }
                return _availableFonts;
            }
        }

        /// <summary>
        /// A new array is returned on every read, so callers cannot change the list other readers
        /// see.
        /// </summary>
        public int[] FontSizes { get { return new int[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 }; } }

        #region AI script assistant properties (v2.13 / v2.14.1 direct-demo toggle)

        bool _aiEnabled;
        public bool AiEnabled
        {
            get { return _aiEnabled; }
            set { if (_aiEnabled != value) { _aiEnabled = value; OnPropertyChanged(nameof(AiEnabled)); } }
        }

        int _aiDefaultTone;
        public int AiDefaultTone
        {
            get { return _aiDefaultTone; }
            set { if (_aiDefaultTone != value) { _aiDefaultTone = value; OnPropertyChanged(nameof(AiDefaultTone)); } }
        }

        int _aiDefaultLength;
        public int AiDefaultLength
        {
            get { return _aiDefaultLength; }
            set { if (_aiDefaultLength != value) { _aiDefaultLength = value; OnPropertyChanged(nameof(AiDefaultLength)); } }
        }

        bool _aiUseDirectAzureDemo;
        public bool AiUseDirectAzureDemo
        {
            get { return _aiUseDirectAzureDemo; }
            set
            {
                if (_aiUseDirectAzureDemo != value)
                {
                    _aiUseDirectAzureDemo = value;
                    OnPropertyChanged(nameof(AiUseDirectAzureDemo));
                    // The engine description depends on this flag, so it is announced with it.
                    OnPropertyChanged(nameof(AiEngineDescription));
                }
            }
        }

        /// <summary>The engine that will answer.</summary>
        public string AiEngineDescription => ScriptAssistant.Ai.AiScriptClientFactory.ActiveEngineDescription(AiUseDirectAzureDemo);

        #endregion

        #region Import review setup properties (v2.9.1)

        /// <summary>
        /// Stored as a plain int using the codes listed on the property; no range check is done.
        /// </summary>
        int _importReviewShowAs;

        /// <summary>Default Show As for imported pages: 0 Auto, 1 Notes, 2 Slide.</summary>
        public int ImportReview_ShowAs
        {
            get { return _importReviewShowAs; }
            set { if (_importReviewShowAs != value) { _importReviewShowAs = value; OnPropertyChanged(nameof(ImportReview_ShowAs)); } }
        }

        int _importReviewSurface;

        /// <summary>Where the import review opens: 0 Browser, 1 Desktop, 2 ask every time.</summary>
        public int ImportReview_Surface
        {
            get { return _importReviewSurface; }
            set { if (_importReviewSurface != value) { _importReviewSurface = value; OnPropertyChanged(nameof(ImportReview_Surface)); } }
        }

        #endregion

        #region Rehearsal clock + pacing meter (v2.9.5)

        /// <summary>
        /// Not limited while editing; the OK command passes it through RehearsalEstimator.ClampWpm
        /// before saving.
        /// </summary>
        int _rehearsalWpm;
        public int RehearsalWpm
        {
            get { return _rehearsalWpm; }
            set { if (_rehearsalWpm != value) { _rehearsalWpm = value; OnPropertyChanged(nameof(RehearsalWpm)); } }
        }

        bool _rehearsalShowPacingMeter;
        /// <summary>
        /// Combined with RehearsalMeterDisplayMode by RehearsalMeterChoice. Setting either one
        /// directly does not announce a change of the combined choice.
        /// </summary>
        public bool RehearsalShowPacingMeter
        {
            get { return _rehearsalShowPacingMeter; }
            set { if (_rehearsalShowPacingMeter != value) { _rehearsalShowPacingMeter = value; OnPropertyChanged(nameof(RehearsalShowPacingMeter)); } }
        }

        int _rehearsalMeterDisplayMode;

        /// <summary>How the pacing meter compares: 0 Cumulative, 1 This page, 2 Recent pages.</summary>
        public int RehearsalMeterDisplayMode
        {
            get { return _rehearsalMeterDisplayMode; }
            set { if (_rehearsalMeterDisplayMode != value) { _rehearsalMeterDisplayMode = value; OnPropertyChanged(nameof(RehearsalMeterDisplayMode)); } }
        }

        /// <summary>One combo for both settings: 0 Off, 1..3 On with
        /// RehearsalMeterDisplayMode Cumulative / This page / Recent pages.</summary>
        public int RehearsalMeterChoice
        {
            // Clamps the mode into 0 to 2 before adding 1. Example: mode 1 with the meter shown
            // gives 2, mode 5 gives 3, and a hidden meter gives 0 whatever the mode.
            get { return RehearsalShowPacingMeter ? Math.Max(0, Math.Min(2, RehearsalMeterDisplayMode)) + 1 : 0; }
            set
            {
                // Zero or negative only hides the meter and keeps the stored mode, so turning the
                // meter back on restores the earlier comparison.
                if (value <= 0)
                {
                    RehearsalShowPacingMeter = false;
                }
                else
                {
                    RehearsalShowPacingMeter = true;
                    // Example: choice 3 stores mode 2, and an out-of-range 7 also stores mode 2.
                    RehearsalMeterDisplayMode = Math.Max(0, Math.Min(2, value - 1));
                }
                // Raised here because the two underlying setters do not announce the combined
                // property themselves.
                OnPropertyChanged(nameof(RehearsalMeterChoice));
            }
        }

        #endregion

        #region Home page properties (SA 2.16.1)

        /// <summary>
        /// Saved by the OK command, unlike the recent-file list itself, which ClearRecentFiles
        /// changes at once.
        /// </summary>
        bool _showRecentFiles = true;
        public bool ShowRecentFiles
        {
            get { return _showRecentFiles; }
            set
            {
                if (_showRecentFiles == value)
                    return;
                _showRecentFiles = value;
                OnPropertyChanged(nameof(ShowRecentFiles));
            }
        }

        string _recentFilesStatus;
        /// <summary>
        /// Feedback text shown after clearing. Nothing clears it again, so it stays for the rest of
        /// the dialog's life.
        /// </summary>
        public string RecentFilesStatus
        {
            get { return _recentFilesStatus; }
            set
            {
                if (_recentFilesStatus == value)
                    return;
                _recentFilesStatus = value;
                OnPropertyChanged(nameof(RecentFilesStatus));
            }
        }

        public ICommand ClearRecentFiles => new ActionCommand(() =>
        {
            try
            {
                // Runs immediately instead of waiting for OK, so pressing Cancel afterwards does
                // not bring the list back.
                RecentFiles.Clear();
                RecentFilesStatus = "Recent files cleared.";
            }
            catch (Exception ex)
            {
                Errors.ShowError(ex);
            }
        });

        #endregion

        #endregion
        #region Validation

        /// <summary>
        /// Runs each time a bound property is validated. Only the two thumbnail-size texts get
        /// special handling; every other name uses the base result.
        /// </summary>
        public override string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "ExportToWord_ThumbnailWidthAsString":
                        {
                            // The error the base indexer reports for the width text.
                            string error = base[columnName];
                            // While thumbnails are shown, the error is passed through unchanged.
                            if (this.ExportToWord_ShowThumbnails)
                                return error;
                            // While thumbnails are hidden, a bad value is replaced with the saved
                            // width so hidden input cannot block OK. Example: 9 is typed,
                            // thumbnails are turned off, and the text reverts to the saved width
                            // with no error shown.
                            if (string.IsNullOrEmpty(error) == false)
                                ExportToWord_ThumbnailWidthAsString = Properties.Settings.Default.ExportToWord_ThumbnailWidth.ToString();
                            // Hidden thumbnails never report an error, whatever the text holds.
                            return "";
                        }
                    case "Present_ThumbnailHeightAsString":
                        {
                            // The height follows the same pattern as the width: pass the error
                            // through while thumbnails are shown, otherwise restore the saved
                            // height and report none.
                            string error = base[columnName];
                            if (this.Present_ShowThumbnails)
                                return error;
                            if (string.IsNullOrEmpty(error) == false)
                                Present_ThumbnailHeightAsString = Properties.Settings.Default.Present_ThumbnailHeight.ToString();
                            return "";
                        }
                }
                return base[columnName];
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// A new command is built on each read. The AI master switch is written through
        /// AiPreference.SetByUser, and only when it differs from AiPreference.IsEnabled.
        /// </summary>
        public ICommand OkButton_Click
        {
            get
            {
                return new ActionCommand(() =>
                {
                    try
                    {
                        // Stopping first releases the capture device whether the dialog then
                        // closes or stays open because of validation.
                        StopMicTest();

                        // Checked before anything is written, so an invalid form changes no
                        // setting and the window stays open for correction.
                        if (WpfValidation.IsValid(_window) == false)
                        {
                            MessageBox.Show("Please correct the highlighted values.", "Validation error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        #region Export to Word section

                        // A font name rejected by the setter is never stored in the field, so what
                        // is written here is the last accepted name.
                        Properties.Settings.Default.ExportToWord_NotesFont = this.ExportToWord_NotesFont;
                        Properties.Settings.Default.ExportToWord_NotesFontSize = this.ExportToWord_NotesFontSize;
                        // This null check is repeated for every color below; a color left empty
                        // keeps its previously saved value.
                        if (this.ExportToWord_NotesFontColor.HasValue)
                            Properties.Settings.Default.ExportToWord_NotesFontColor = this.ExportToWord_NotesFontColor.Value.ToDrawingColor();

                        Properties.Settings.Default.ExportToWord_ShowThumbnails = this.ExportToWord_ShowThumbnails;
                        // Parsed with the current culture, matching the ToString used when
                        // loading. Unparsable text leaves the old width in the settings.
                        if (float.TryParse(this.ExportToWord_ThumbnailWidthAsString, out float thumbnailWidth))
                            Properties.Settings.Default.ExportToWord_ThumbnailWidth = thumbnailWidth;

                        // Reads the backing fields directly; they hold the same values the public
                        // properties return.
                        Properties.Settings.Default.ExportToWord_AddPageBreaks = this._ExportToWord_AddPageBreaks;
                        Properties.Settings.Default.ExportToWord_IncludeLogo = this._ExportToWord_IncludeLogo;
                        // A null path is stored as an empty string, which HasCustomLogo treats as
                        // no logo.
                        Properties.Settings.Default.ExportToWord_CustomLogoPath = this._ExportToWord_CustomLogoPath ?? "";
                        Properties.Settings.Default.ExportToWord_PrimaryOutputFormat = (int)this.ExportToWord_PrimaryOutputFormat;
                        Properties.Settings.Default.ExportToWord_ThumbnailLocation = (int)this.ExportToWord_ThumbnailLocation;
                        Properties.Settings.Default.ExportToWord_ThumbnailAlignment = (int)this.ExportToWord_ThumbnailAlignment;
                        // Unparsable spacing text is skipped, keeping the previously saved
                        // spacing.
                        if (int.TryParse(this.ExportToWord_ThumbnailSpacingAsString, out int thumbnailSpacing))
                            Properties.Settings.Default.ExportToWord_ThumbnailSpacing = thumbnailSpacing;

                        #endregion

                        #region Present section

                        Properties.Settings.Default.Present_Font = this.Present_Font;
                        Properties.Settings.Default.Present_FontSize = this.Present_FontSize;
                        if (this.Present_FontColor.HasValue)
                            Properties.Settings.Default.Present_FontColor = this.Present_FontColor.Value.ToDrawingColor();
                        if (this.Present_BackgroundColor.HasValue)
                            Properties.Settings.Default.Present_BackgroundColor = this.Present_BackgroundColor.Value.ToDrawingColor();

                        Properties.Settings.Default.Present_ShowThumbnails = this.Present_ShowThumbnails;
                        Properties.Settings.Default.Present_ShowFileName = this.Present_ShowFileName;
                        Properties.Settings.Default.Present_ControlSize = this.Present_ControlSize;
                        // The monitor index is saved as it is; the clamp happens when the options
                        // are loaded again.
                        Properties.Settings.Default.Present_Monitor = this.Present_Monitor;
                        Properties.Settings.Default.Present_TeleprompterFont = this.Present_TeleprompterFont;
                        Properties.Settings.Default.Present_TeleprompterFontSize = this.Present_TeleprompterFontSize;
                        if (this.Present_TeleprompterFontColor.HasValue)
                            Properties.Settings.Default.Present_TeleprompterFontColor = this.Present_TeleprompterFontColor.Value.ToDrawingColor();
                        if (this.Present_TeleprompterBackgroundColor.HasValue)
                            Properties.Settings.Default.Present_TeleprompterBackgroundColor = this.Present_TeleprompterBackgroundColor.Value.ToDrawingColor();
                        Properties.Settings.Default.Present_TeleprompterBackgroundOpacity = this.Present_TeleprompterBackgroundOpacity;
                        Properties.Settings.Default.Present_TeleprompterSpeed = this.Present_TeleprompterSpeed;
                        Properties.Settings.Default.Present_TeleprompterGlobalHotkeys = this.Present_TeleprompterGlobalHotkeys;
                        if (this.Present_VoiceSpokenColor.HasValue)
                            Properties.Settings.Default.Present_VoiceSpokenColor = this.Present_VoiceSpokenColor.Value.ToDrawingColor();
                        // An empty id is stored when no device exists. The next load then falls
                        // back to the first device.
                        Properties.Settings.Default.Present_VoiceInputDeviceId = SelectedInputDevice?.Id ?? "";
                        // Saves the position in ChannelChoices, where 0 is the mono mix; the next
                        // load clamps it against the channel list of the chosen device.
                        Properties.Settings.Default.Present_VoiceChannel = SelectedChannelIndex;
                        Properties.Settings.Default.VoiceSync_FollowSmoothing = VoiceFollowSmoothing;
                        Properties.Settings.Default.VoiceSync_ReadingPosition = VoiceReadingPosition;
                        Properties.Settings.Default.VoiceSync_LeadWords = VoiceLeadWords;
                        Properties.Settings.Default.VoiceSync_MicSensitivity = VoiceMicSensitivity;
                        Properties.Settings.Default.VoiceSync_DiagnosticLog = VoiceDiagnosticLog;
                        Properties.Settings.Default.ImportReview_ShowAs = ImportReview_ShowAs;
                        Properties.Settings.Default.ImportReview_Surface = ImportReview_Surface;
                        // The only value in this command that is clamped before saving.
                        Properties.Settings.Default.Rehearsal_WordsPerMinute = ScriptAssistant.Documents.RehearsalEstimator.ClampWpm(RehearsalWpm);
                        Properties.Settings.Default.Rehearsal_ShowPacingMeter = RehearsalShowPacingMeter;
                        Properties.Settings.Default.Rehearsal_MeterDisplayMode = RehearsalMeterDisplayMode;
                        // AI settings — the master switch lives in AiPreference; the rest
                        // here in Settings.
                        if (AiEnabled != ScriptAssistant.Ai.AiPreference.IsEnabled)
                            ScriptAssistant.Ai.AiPreference.SetByUser(AiEnabled);

                        // The remaining AI values are written to Settings directly, whether or not
                        // they changed.
                        Properties.Settings.Default.Ai_DefaultTone = AiDefaultTone;
                        Properties.Settings.Default.Ai_DefaultLength = AiDefaultLength;
                        Properties.Settings.Default.Ai_UseDirectAzureDemo = AiUseDirectAzureDemo;

                        // Saved only when the text parses as a whole number; otherwise the
                        // previous height remains.
                        if (int.TryParse(this.Present_ThumbnailHeightAsString, out int thumbnailHeight))
                            Properties.Settings.Default.Present_ThumbnailHeight = thumbnailHeight;
                        Properties.Settings.Default.Present_DisplayMethodForLongNotes = (int)Present_DisplayMethodForLongNotes;
                        Properties.Settings.Default.Present_PageTextSplittingMethod = (int)Present_PageTextSplittingMethod;

                        #endregion

                        #region 2.16.1 additions
                        // These values are written like the rest; they are part of the same Save
                        // below.
                        Properties.Settings.Default.ShowRecentFiles = this.ShowRecentFiles;
                        Properties.Settings.Default.Present_SlideScriptRatio = Present_SlideScriptRatio;
                        Properties.Settings.Default.Present_ThumbnailOnLeft = Present_ThumbnailOnLeft;
                        Properties.Settings.Default.Present_OnCameraLines = Present_OnCameraLines;
                        Properties.Settings.Default.Present_OnCameraFontSize = Present_OnCameraFontSize;
                        Properties.Settings.Default.Present_OnCameraWidth = Present_OnCameraWidth;
                        Properties.Settings.Default.Present_OnCameraFont = Present_OnCameraFont;
                        if (Present_OnCameraFontColor.HasValue)
                            Properties.Settings.Default.Present_OnCameraFontColor = Present_OnCameraFontColor.Value.ToDrawingColor();
                        if (Present_OnCameraBackgroundColor.HasValue)
                            Properties.Settings.Default.Present_OnCameraBackgroundColor = Present_OnCameraBackgroundColor.Value.ToDrawingColor();
                        Properties.Settings.Default.Present_OnCameraBackgroundOpacity = Present_OnCameraBackgroundOpacity;
                        Properties.Settings.Default.Present_OnCameraSpeed = Present_OnCameraSpeed;
                        if (Present_OverlayFontColor.HasValue)
                            Properties.Settings.Default.Present_OverlayFontColor = Present_OverlayFontColor.Value.ToDrawingColor();
                        if (Present_OverlayBackgroundColor.HasValue)
                            Properties.Settings.Default.Present_OverlayBackgroundColor = Present_OverlayBackgroundColor.Value.ToDrawingColor();
                        Properties.Settings.Default.Present_OverlayOpacity = Present_OverlayOpacity;
                        Properties.Settings.Default.Present_OverlayHideFromCapture = Present_OverlayHideFromCapture;
                        Properties.Settings.Default.Present_OverlayDrivePowerPoint = Present_OverlayDrivePowerPoint;
                #endregion

                        // Persists everything assigned above in one call. An exception thrown
                        // earlier skips this and the close.
                        Properties.Settings.Default.Save();
                        // Runs after all values have been assigned to Settings.Default, so
                        // factories pick up the new options.
                        Factories.InitializeFactoryPropertiesFromSettings();

                        // Must be set by the window before either command runs; it is what
                        // actually closes the dialog.
                        CloseAction();
                    }
                    catch (Exception ex)
                    {
                        // Any failure leaves the dialog open and shows the error.
                        Errors.ShowError(ex);
                    }
                });
            }
        }

        /// <summary>
        /// Writes no settings, so everything edited in this object is dropped when the window
        /// closes. AiPreference is also left untouched, because only OK writes it.
        /// </summary>
        public ICommand CancelButton_Click
        {
            get
            {
                return new ActionCommand(() =>
                {
                    try
                    {
                        // Releases the microphone before closing, the same as the OK path.
                        StopMicTest();
                        CloseAction();
                    }
                    catch (Exception ex)
                    {
                        Errors.ShowError(ex);
                    }
                });
            }
        }

        #endregion
    }
}
