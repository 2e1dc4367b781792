using System;
using System.Threading;
using System.Threading.Tasks;
using ScriptAssistant.Documents.Ai;

namespace ScriptAssistant.Ai
{
    /// <summary>
    /// The fail-closed default engine: returns a clear, honest statement that AI generation isn't
    /// available, and <b>never</b> makes a network call — no public/shared endpoint is invented.
    /// </summary>
    public sealed class FailClosedAiScriptClient : IAiScriptClient
    {
        private readonly string _reason;

        /// <summary>
        /// A null reason means GenerateAsync uses the standard organization message.
        /// </summary>
        public FailClosedAiScriptClient(string reason = null)
        {
            _reason = reason;
        }

        /// <inheritdoc />
        public Task<string> GenerateAsync(SlideContent content, ScriptOptions opts, CancellationToken ct = default)
        {
            // The failure comes back as a faulted task rather than a synchronous throw, so it
            // surfaces when the task is awaited.
            return Task.FromException<string>(
                new InvalidOperationException(_reason ??
                    "Your organization's AI endpoint is not available, so AI generation is turned off to keep your content within your network. " +
                    "Please contact your IT administrator."));
        }
    }
}
