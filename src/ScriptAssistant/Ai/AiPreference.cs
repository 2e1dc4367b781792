namespace ScriptAssistant.Ai
{
    /// <summary>
    /// The user's AI on/off preference. Until the user makes a choice, AI is on when the
    /// organization uses its own model endpoint.
    /// </summary>
    internal static class AiPreference
    {
        public static bool IsEnabled =>
            Decide(Properties.Settings.Default.Ai_EnabledChoiceMade,
                   Properties.Settings.Default.Ai_Enabled,
                   ByomConfig.Current != null);

        /// <summary>
        /// Before the user chooses, AI is on if it was saved on or if BYOM is present. After a
        /// choice, only the saved value counts, so BYOM can't override an explicit "off".
        /// </summary>
        internal static bool Decide(bool choiceMade, bool savedValue, bool organizationUsesByom)
        {
            if (!choiceMade)
                return savedValue || organizationUsesByom;
            return savedValue;
        }

        public static void SetByUser(bool enabled)
        {
            Properties.Settings.Default.Ai_Enabled = enabled;
            // Setting ChoiceMade makes Decide ignore the BYOM default from now on. This doesn't
            // call Save.
            Properties.Settings.Default.Ai_EnabledChoiceMade = true;
        }
    }
}
