using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ScriptAssistant.Documents.Ai;

namespace ScriptAssistant.Ai
{
    /// <summary>
    /// The "bring your own model" client — the <see cref="IAiScriptClient"/> contract aimed at an
    /// operator-run endpoint selected by config. The protocol and the auth are independent: the
    /// transport is injected (chat-completions), and the auth is injected too (API key or SSO/OIDC
    /// bearer). Fail-closed: an unconfigured endpoint throws, and the caller surfaces the error
    /// rather than falling back to a public endpoint.
    /// </summary>
    public sealed class ByomAiScriptClient : IAiScriptClient
    {
        private readonly IChatCompletionTransport _transport;

        public ByomAiScriptClient(IChatCompletionTransport transport)
        {
            // A transport is required; without one GenerateAsync could not reach any endpoint.
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        }

        public async Task<string> GenerateAsync(SlideContent content, ScriptOptions opts, CancellationToken ct = default)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));

            // The builder decides the prompts and the token budget; this client only maps them to
            // the wire request.
            ChatPrompt prompt = ScriptPromptBuilder.Build(content, opts);
            var request = new ChatRequest
            {
                Messages = new List<ChatMessage>
                {
                    new ChatMessage { Role = "system", Content = prompt.System },
                    new ChatMessage { Role = "user", Content = prompt.User }
                },
                Temperature = 0.7, // natural spoken variation; the script is the product, not deterministic fields
                MaxTokens = prompt.MaxTokens
            };
            ChatResult response = await _transport.CompleteAsync(request, ct).ConfigureAwait(false);
            // A null response or null text becomes an empty script and does not throw.
            return (response?.Text ?? "").Trim();
        }

        /// <summary>
        /// Builds a client from a validated <see cref="ByomConfig"/>. Picks the auth (API key or
        /// SSO/OIDC bearer) and the protocol transport (OpenAI chat-completions).
        /// </summary>
        /// <example><code>
        /// var client = ByomAiScriptClient.FromConfig(ByomConfig.Current); // null config → throws
        /// string script = await client.GenerateAsync(content, opts);
        /// </code></example>
        /// <param name="cfg">The validated BYOM config (endpoint/protocol/model/auth).</param>
        /// <exception cref="ArgumentNullException"><paramref name="cfg"/> is null.</exception>
        /// <exception cref="NotSupportedException">The configured auth or protocol isn't implemented yet.</exception>
        public static ByomAiScriptClient FromConfig(ByomConfig cfg)
        {
            // Any unknown auth method or protocol throws in place of falling back, which matches
            // the fail-closed rule.
            if (cfg == null) throw new ArgumentNullException(nameof(cfg));

            IByomAuth auth;
            switch (cfg.AuthMethod)
            {
                case ByomAuthMethod.ApiKey:
                    auth = new ApiKeyAuth(cfg.ApiKey, cfg.ApiKeyHeaderName);
                    break;
                case ByomAuthMethod.Sso:
                    // Reads the signed-in user's current SSO session when the (async) chain needs a
                    // token — so a re-issued session is picked up without rebuilding the client.
                    auth = new OidcBearerAuth(() => Account.AuthSession.Current?.Sso, cfg.GatewayScopes);
                    break;
                default:
                    throw new NotSupportedException($"BYOM auth method '{cfg.AuthMethod}' is not implemented yet.");
            }

            IChatCompletionTransport transport;
            switch (cfg.Protocol)
            {
                case ByomProtocol.OpenAi:
                    transport = new OpenAiChatTransport(cfg.Endpoint, cfg.Model, auth);
                    break;
                default:
                    throw new NotSupportedException($"BYOM protocol '{cfg.Protocol}' is not implemented yet.");
            }

            return new ByomAiScriptClient(transport);
        }
    }

    // ---------------------------------------------------------------- auth

    /// <summary>API-key authenticated BYOM endpoint.</summary>
    public sealed class ApiKeyAuth : IByomAuth
    {
        private readonly string _value;
        private readonly string _headerName;

        /// <param name="value">The API key / bearer token value.</param>
        /// <param name="headerName">Header to carry it (null/empty → <c>Authorization: Bearer</c>).</param>
        public ApiKeyAuth(string value, string headerName = null)
        {
            _value = value;
            _headerName = headerName;
        }

        public Task ApplyAsync(HttpRequestMessage request, CancellationToken ct = default)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // A missing header name, or "Authorization" in any case, becomes a standard Bearer
            // header, and any other name carries the raw value.
            if (string.IsNullOrEmpty(_headerName) ||
                _headerName.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _value);
            }
            else
            {
                // Unvalidated add, so custom key formats are sent unchanged; if the header already
                // exists the value is added to it.
                request.Headers.TryAddWithoutValidation(_headerName, _value);
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// OAuth2 / OIDC bearer-token BYOM auth — forwards the signed-in user's SSO access token for the
    /// gateway scopes. The token source is injected so a test can substitute its own; by default it
    /// is the MSAL silent-renewal flow.
    /// </summary>
    /// <example><code>
    /// var auth = new OidcBearerAuth(() => AuthSession.Current?.Sso, cfg.GatewayScopes.ToList());
    /// await auth.ApplyAsync(request); // sets Authorization: Bearer &lt;sso_access_token&gt;
    /// </code></example>
    public sealed class OidcBearerAuth : IByomAuth
    {
        private readonly Func<Enterprise.SsoSessionInfo> _session;
        private readonly IReadOnlyList<string> _scopes;
        private readonly Func<Enterprise.SsoSessionInfo, IEnumerable<string>, CancellationToken, Task<string>> _acquire;

        /// <param name="session">The signed-in user's SSO session provider.</param>
        /// <param name="gatewayScopes">The gateway's API scope(s) — distinct from the app's sign-in
        /// scopes. Required.</param>
        /// <param name="acquire">Token source (defaults to the MSAL silent-renewal flow).</param>
        public OidcBearerAuth(Func<Enterprise.SsoSessionInfo> session,
            IReadOnlyList<string> gatewayScopes,
            Func<Enterprise.SsoSessionInfo, IEnumerable<string>, CancellationToken, Task<string>> acquire = null)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            // Scopes are checked here as well as in ByomConfig.IsValid, so an empty list fails
            // when the client is built and not at request time.
            if (gatewayScopes == null || gatewayScopes.Count == 0)
                throw new ArgumentException("A gateway scope is required for SSO auth.", nameof(gatewayScopes));
            _scopes = gatewayScopes;
            // By default uses SsoSignIn.AcquireSilentAsync, which throws
            // SsoReauthRequiredException when interaction is needed.
            _acquire = acquire ?? Enterprise.SsoSignIn.AcquireSilentAsync;
        }

        /// <summary>Acquires the signed-in user's token and sets Authorization.</summary>
        public async Task ApplyAsync(HttpRequestMessage request, CancellationToken ct = default)
        {
            if (request == null) throw new ArgumentNullException(nameof(request)); // before any I/O
            var token = await _acquire(_session(), _scopes, ct).ConfigureAwait(false);
            // A null or empty token is treated as reauth, so the request is never sent without
            // credentials.
            if (string.IsNullOrEmpty(token))
                throw new Enterprise.SsoReauthRequiredException(
                    "Couldn't get a token for your organization's AI gateway. Sign in again to use AI.");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }
}
