using System.Collections.Generic;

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

    /// <summary>A chat-completion request: the messages, the sampling temperature and the token cap.</summary>
    public sealed class ChatRequest
    {
        public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();

        public double Temperature { get; set; }

        public int MaxTokens { get; set; }
    }

    /// <summary>The text of the first choice a chat completion returned.</summary>
    public sealed class ChatResult
    {
        public string Text { get; set; }
    }
}
