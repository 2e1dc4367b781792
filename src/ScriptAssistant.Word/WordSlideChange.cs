/*
 * Holds one slide's accepted and original text as read-only values set once in the constructor.
 */
namespace ScriptAssistant.Word
{
    public class WordSlideChange
    {
        public WordSlideChange(int slideNumber, string friendlyId, string acceptedText, string originalText)
        {
            SlideNumber = slideNumber;
            FriendlyId = friendlyId;
            // Null texts become empty strings, but friendlyId is stored as given and may be null.
            AcceptedText = acceptedText ?? "";
            OriginalText = originalText ?? "";
        }

        public int SlideNumber { get; }
        public string FriendlyId { get; }
        public string AcceptedText { get; }
        public string OriginalText { get; }
    }
}
