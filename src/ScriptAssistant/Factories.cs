using ScriptAssistant.Documents;
using ScriptAssistant.Word;
using System;

namespace ScriptAssistant
{
    static internal class Factories
    {
        static private WordScriptContainerFactory? _wordScriptContainerFactory;
        static private PowerPointScriptContainerFactory? _powerPointScriptContainerFactory;

        // Folder where the user's custom logo file must live. A settings
        // value pointing anywhere else (e.g. injected via a hand-edited
        // user config entry) is ignored at read time, so the user.config
        // cannot steer the thumbnail reader at an arbitrary file.
        internal static string WordLogoFolder =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ScriptAssist", "WordLogo");

        // Returns storedPath only when it resolves to a file strictly
        // inside WordLogoFolder; otherwise "". UNC paths are rejected
        // because resolving one can trigger an outbound SMB/NTLM
        // authentication attempt.
        internal static string ConfinedLogoPath(string? storedPath)
        {
            if (string.IsNullOrWhiteSpace(storedPath))
                return "";
            try
            {
                // GetFullPath collapses ".." segments, so a relative or dotted path is judged by
                // where it really lands, not by how it is spelled.
                var candidate = System.IO.Path.GetFullPath(storedPath);
                // A rooted full path always forms an absolute Uri here, so IsUnc reliably flags
                // "\\server\share" forms.
                if (new Uri(candidate).IsUnc)
                    return "";
                var folder = System.IO.Path.GetFullPath(WordLogoFolder);
                if (!folder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    folder += System.IO.Path.DirectorySeparatorChar;
                // Without the trailing separator added above, a sibling folder such as "WordLogoX"
                // would pass this prefix test. The comparison ignores case to match Windows path
                // rules.
                if (!candidate.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                    return "";
                // A missing file also yields "", so a logo deleted after being chosen is silently
                // dropped rather than failing export.
                return System.IO.File.Exists(candidate) ? candidate : "";
            }
            catch
            {
                // Any malformed path, unsupported characters or Uri failure degrades to "", the
                // same result as "no logo configured".
                return "";
            }
        }

        //
        // WordScriptContainerFactory
        //

        static public WordScriptContainerFactory WordScriptContainerFactory
        {
            get
            {
                // The getter's own reads of WordScriptContainerFactory inside the initializer are
                // safe from recursion only because the field is assigned before initialization
                // runs; reversing the two steps would recurse forever. No locking is done, so
                // first access is expected from one thread.
                if (_wordScriptContainerFactory == null)
                {
                    // Create the factory
                    _wordScriptContainerFactory = new WordScriptContainerFactory();

                    // Initialize its formatting properties from the settings
                    InitializeWordScriptContainerFactoryPropertiesFromSettings();
                }

                // Return the factory with its formatting properties initialized from the settings
                return _wordScriptContainerFactory;
            }
        }

        //
        // PowerPointScriptContainerFactory
        //

        static public PowerPointScriptContainerFactory PowerPointScriptContainerFactory
        {
            get
            {
                // Created on first use with defaults only; nothing in this class reapplies
                // settings to it.
                if (_powerPointScriptContainerFactory == null)
                    _powerPointScriptContainerFactory = new PowerPointScriptContainerFactory(); // PowerPointScriptContainerFactory is not currently subject to user modification.

                return _powerPointScriptContainerFactory;
            }
        }

        //
        // Methods
        //

        static public void InitializeFactoryPropertiesFromSettings()
        {
            // Call this after settings change; it overwrites the existing Word factory's
            // properties in place, creating the factory first if needed.
            InitializeWordScriptContainerFactoryPropertiesFromSettings();
        }

        static private void InitializeWordScriptContainerFactoryPropertiesFromSettings()
        {
            // Initialize section header font properties with the settings
            WordScriptContainerFactory.SectionHeaderFontProperties =
                new FontProperties(
                    Properties.Settings.Default.ExportToWord_SectionHeaderFont,
                    Properties.Settings.Default.ExportToWord_SectionHeaderFontSize,
                    Properties.Settings.Default.ExportToWord_SectionHeaderFontColor,
                    Properties.Settings.Default.ExportToWord_SectionHeaderBackgroundColor,
                    false);

            // Initialize slide header font properties with the settings
            WordScriptContainerFactory.SlideHeaderFontProperties =
                new FontProperties(
                    Properties.Settings.Default.ExportToWord_SlideHeaderFont,
                    Properties.Settings.Default.ExportToWord_SlideHeaderFontSize,
                    Properties.Settings.Default.ExportToWord_SlideHeaderFontColor,
                    Properties.Settings.Default.ExportToWord_SlideHeaderBackgroundColor,
                    false);

            // Initialize notes font properties with the settings
            WordScriptContainerFactory.NotesFontProperties =
                new FontProperties(
                    Properties.Settings.Default.ExportToWord_NotesFont,
                    Properties.Settings.Default.ExportToWord_NotesFontSize,
                    Properties.Settings.Default.ExportToWord_NotesFontColor,
                    null,
                    false);

            // Initialize other miscellaneous settings
            WordScriptContainerFactory.ShowThumbnails = Properties.Settings.Default.ExportToWord_ShowThumbnails;
            WordScriptContainerFactory.ThumbnailWidth = Properties.Settings.Default.ExportToWord_ThumbnailWidth;
            WordScriptContainerFactory.AddPageBreaks = Properties.Settings.Default.ExportToWord_AddPageBreaks;
            // These casts do not validate; an out-of-range stored integer becomes an undefined
            // enum value passed through to the factory.
            WordScriptContainerFactory.PrimaryOutputFormat = (PrimaryOutputFormatEnum)Properties.Settings.Default.ExportToWord_PrimaryOutputFormat;
            WordScriptContainerFactory.ThumbnailLocation = (ThumbnailLocationEnum)Properties.Settings.Default.ExportToWord_ThumbnailLocation;
            WordScriptContainerFactory.ThumbnailAlignment = (ThumbnailAlignmentEnum)Properties.Settings.Default.ExportToWord_ThumbnailAlignment;
            WordScriptContainerFactory.ThumbnailSpacingPoints = Properties.Settings.Default.ExportToWord_ThumbnailSpacing;

            // Logo settings. CustomLogoPath is filtered through
            // ConfinedLogoPath so a settings value that points outside the
            // managed custom-logo folder (e.g. a UNC path or an arbitrary
            // local file via a tampered user.config) collapses to "".
            WordScriptContainerFactory.IncludeLogo = Properties.Settings.Default.ExportToWord_IncludeLogo;
            // The stored setting is left untouched; only the value handed to the factory is
            // filtered, so a rejected path is re-checked and rejected on each initialization.
            WordScriptContainerFactory.CustomLogoPath = ConfinedLogoPath(Properties.Settings.Default.ExportToWord_CustomLogoPath);

            // Author attribution. Use the signed-in account email
            // when present; fall back to the OS username otherwise.
            var session = Account.AuthSession.Current;
            // A whitespace-only email counts as absent. The author is captured when settings are
            // applied, so a later sign-in or sign-out is not reflected until this runs again.
            WordScriptContainerFactory.AuthorName =
                !string.IsNullOrWhiteSpace(session?.Email)
                    ? session!.Email!
                    : Environment.UserName;
        }
    }
}
