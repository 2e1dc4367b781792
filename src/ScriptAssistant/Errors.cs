/*
 * Logs an exception with its context, then shows a modal box with the context, a blank line and
 * the exception message.
 */
using System;
using System.Windows;
using static Utilities.Logger;

namespace ScriptAssistant
{
    static class Errors
    {
        public static void ShowError(Exception e, string contextMessage = "")
        {
            Default.Write(e, contextMessage);

            if (contextMessage != string.Empty)
            {
                contextMessage = contextMessage + Environment.NewLine + Environment.NewLine;
            }

            MessageBox.Show(contextMessage + e.Message, "Error");
        }
    }
}
