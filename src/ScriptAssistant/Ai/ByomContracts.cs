/*
 * Contracts for bring-your-own-model endpoints: the auth method and wire protocol in use, a hook
 * that adds credentials to an outgoing request, and an async transport from ChatRequest to
 * ChatResult.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ScriptAssistant.Ai
{
    public enum ByomAuthMethod
    {
        ApiKey = 0,
        Sso = 1,
        Iam = 2,
    }

    public enum ByomProtocol
    {
        OpenAi = 0,
        AzureOpenAi = 1,
    }

    public interface IByomAuth
    {
        Task ApplyAsync(HttpRequestMessage request, CancellationToken ct = default);
    }

    public interface IChatCompletionTransport
    {
        Task<ChatResult> CompleteAsync(ChatRequest request, CancellationToken ct = default);
    }
}
