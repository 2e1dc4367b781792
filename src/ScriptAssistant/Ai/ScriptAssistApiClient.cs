using System;
using System.Threading;
using System.Threading.Tasks;
using ScriptAssistant.Documents.Ai;

namespace ScriptAssistant.Ai
{
    /// <summary>
    /// The hosted ScriptAssist AI service of the signed-in account: the prompts go to the service's
    /// OpenAI-compatible chat-completions API, authorised by the account's session token, and the
    /// model runs server-side, so no AI key is held on this device. The service's base address
    /// comes from the <c>SCRIPTASSIST_AI_SERVICE_URL</c> environment variable.
    /// </summary>
    public sealed class ScriptAssistApiClient : IAiScriptClient
    {
        private static string BaseAddress => Environment.GetEnvironmentVariable("SCRIPTASSIST_AI_SERVICE_URL");

        /// <summary>True when the service's base address is set.</summary>
        public static bool IsConfigured => !string.IsNullOrWhiteSpace(BaseAddress);

        public Task<string> GenerateAsync(SlideContent content, ScriptOptions opts, CancellationToken ct = default)
        {
            if (!IsConfigured)
                throw new InvalidOperationException("AI is unavailable — no ScriptAssist AI endpoint is configured in this build.");
            string token = Account.AuthSession.Current?.Token;
            if (string.IsNullOrEmpty(token))
                throw new InvalidOperationException("Sign in to use the ScriptAssist AI service.");

            // The same request shape as BYOM: the builder's prompts, mapped to chat-completions.
            var transport = new OpenAiChatTransport(BaseAddress.TrimEnd('/') + "/v1", null, new ApiKeyAuth(token));
            return new ByomAiScriptClient(transport).GenerateAsync(content, opts, ct);
        }
    }
}
