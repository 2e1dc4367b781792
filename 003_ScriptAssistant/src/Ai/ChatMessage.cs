namespace ScriptAssistant.Ai
{
    // The internal chat-completion contract: messages in, text out. Concrete transports produce
    // the OpenAI-compatible wire shape.

    /// <summary>A chat message.</summary>
    public sealed class ChatMessage
    {
        /// <summary>system / user / assistant</summary>
        public string Role { get; set; }

        public string Content { get; set; }
    }
}
