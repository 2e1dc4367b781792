/*
 * Enums for how long notes are displayed and how page text is split, the feature names, and an
 * interface that reports whether capture is hidden.
 */
namespace ScriptAssistant
{
    public enum DisplayMethodForLongNotesEnum
    {
        paging = 0,
        shrinkToFit = 1,
    }

    internal enum Feature
    {
        RehearsalTiming = 0,
        AiScriptGen = 1,
        VoiceSync = 2,
        AiAnnotation = 3,
        BringYourOwnAi = 4,
    }

    internal interface ICaptureHidden
    {
        bool IsCaptureHidden { get; }
    }

    public enum PageTextSplittingMethodEnum
    {
        keepParagraphsTogether = 0,
        keepSentencesTogether = 1,
    }
}
