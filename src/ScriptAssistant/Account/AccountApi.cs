/*
 * Calls the account service over one shared HttpClient with web JSON settings. Password and SSO
 * sign-in each post to the service and pass the answer to AcceptAsync, which reads the body
 * through ReadAsync and stores the session only when AuthSession.TrySet verifies the token.
 * Connection failures and timeouts in sign-in become error results with a plain message, logged
 * through Unreachable, but a cancellation the caller asked for still propagates. RefreshAsync
 * reuses the stored token as a bearer credential and keeps the session's email and SSO details.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ScriptAssistant.Enterprise;
using Utilities;

namespace ScriptAssistant.Account
{
    /// <summary>
    /// The ScriptAssist account service: sign-in by password or single sign-on, SSO discovery and the
    /// session refresh. Every sign-in ends in a licence token that <see cref="AuthSession"/> verifies
    /// before it counts. The service sits at the app's own host; SCRIPTASSIST_ACCOUNT_URL points it elsewhere.
    /// </summary>
    internal static class AccountApi
    {
        private const string DefaultBaseAddress = "https://app.example";

        /// <summary>
        /// Requests here pass no token of their own, except in SSO sign-in, so the 30-second limit
        /// bounds them and surfaces as TaskCanceledException, which the callers catch.
        /// </summary>
        internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Web defaults give camelCase names and case-insensitive reading, so a "token" field fills
        /// Token.
        /// </summary>
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>What the service says about an address's organization: whether it signs in with SSO, and how.</summary>
        internal sealed class SsoDiscovery
        {
            public bool SsoAvailable { get; set; }
            public bool Enforced { get; set; }
            public string Provider { get; set; }
            public string Authority { get; set; }
            public string ClientId { get; set; }
            public string Scopes { get; set; }
        }

        /// <summary>The service's answer to a sign-in or refresh.</summary>
        private sealed class TokenResponse
        {
            public string Token { get; set; }
            public string Email { get; set; }
            public string Error { get; set; }
        }

        internal static string BaseAddress
        {
            get
            {
                var configured = Environment.GetEnvironmentVariable("SCRIPTASSIST_ACCOUNT_URL");
                // The variable is read on every access. The trailing '/' is trimmed so paths
                // starting with '/' join without a doubled slash.
                return (string.IsNullOrWhiteSpace(configured) ? DefaultBaseAddress : configured.Trim()).TrimEnd('/');
            }
        }

        /// <summary>The unauthenticated <c>GET /auth/sso-config</c> for an email address.</summary>
        public static async Task<SsoDiscovery> DiscoverSsoAsync(string email, CancellationToken ct = default)
        {
            // Escaping keeps characters such as '+' from being read as a space in the query string
            // ('+' becomes %2B).
            var url = BaseAddress + "/auth/sso-config?email=" + Uri.EscapeDataString(email);
            using (var response = await Http.GetAsync(url, ct).ConfigureAwait(false))
            {
                // A non-success status throws HttpRequestException, which SignInWithSsoAsync logs
                // before carrying on without discovery.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<SsoDiscovery>(Json, ct).ConfigureAwait(false);
            }
        }

        public static async Task<AuthResult> LoginAsync(string email, string password)
        {
            try
            {
                using (var response = await Http.PostAsJsonAsync(BaseAddress + "/auth/login", new { email, password }, Json))
                {
                    // A 401 is handled before AcceptAsync so a wrong password gets a clear
                    // fallback message instead of the generic one with the status code.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        return new AuthResult { Error = (await ReadAsync(response))?.Error ?? "That email and password don't match an account." };
                    return await AcceptAsync(response, email, null);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // No token is passed, so a TaskCanceledException here can only be the client's
                // timeout.
                return Unreachable(ex);
            }
        }

        /// <summary>
        /// Single sign-on: the organization's identity provider (from machine policy and the service's
        /// discovery) signs the person in through the browser, and the service exchanges the ID token for
        /// a licence token. A null email leaves the provider to pick the account.
        /// </summary>
        public static async Task<AuthResult> SignInWithSsoAsync(string email, CancellationToken ct)
        {
            SsoDiscovery discovery = null;
            if (!string.IsNullOrEmpty(email))
            {
                // Discovery failing is not fatal: ResolveSso then gets null and works from machine
                // policy. The filter lets a caller's own cancellation through.
                try { discovery = await DiscoverSsoAsync(email, ct); }
                catch (Exception ex) when (ex is HttpRequestException || ex is JsonException || ex is TaskCanceledException && !ct.IsCancellationRequested)
                {
                    Logger.Default.Write(ex, "SSO discovery");
                }
            }

            var cfg = EnterpriseConfig.ResolveSso(MachinePolicy.Load(), discovery);
            // A configuration error stops before the interactive sign-in starts.
            if (cfg.Error != null) return new AuthResult { Error = cfg.Error };

            var signIn = await SsoSignIn.SignInInteractiveAsync(cfg, email, ct);
            if (!signIn.Success) return new AuthResult { Error = signIn.Error };

            // These details are stored with the session so RefreshAsync can hand them back to
            // TrySet unchanged.
            var sso = new SsoSessionInfo
            {
                Provider = cfg.Provider.ToString(),
                Authority = cfg.Authority,
                ClientId = cfg.ClientId,
                Scopes = cfg.Scopes.ToList(),
                AccountId = signIn.AccountId,
            };
            try
            {
                using (var response = await Http.PostAsJsonAsync(BaseAddress + "/auth/sso",
                    new { idToken = signIn.IdToken, authority = cfg.Authority, clientId = cfg.ClientId }, Json, ct))
                {
                    // The provider's username is preferred, since the typed email may be null.
                    return await AcceptAsync(response, signIn.Username ?? email, sso);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                // Reached only for network failures or a timeout; cancellation by ct escapes the
                // filter and propagates.
                return Unreachable(ex);
            }
        }

        /// <summary>
        /// Asks the service for a fresh licence token for the current session (new plan, status, expiry).
        /// True when the service was reached.
        /// </summary>
        public static async Task<bool> RefreshAsync()
        {
            var session = AuthSession.Current;
            // Without a stored token no request is made, and false reports it like an unreachable
            // service.
            if (string.IsNullOrEmpty(session?.Token)) return false;
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, BaseAddress + "/auth/refresh"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
                    using (var response = await Http.SendAsync(request))
                    {
                        // A non-success answer leaves the current session as it was yet still
                        // returns true, because the service was reached.
                        if (response.IsSuccessStatusCode)
                            AuthSession.TrySet((await ReadAsync(response))?.Token, session.Email, session.Sso);
                        return true;
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                Logger.Default.Write(ex, "Account refresh");
                return false;
            }
        }

        private static async Task<AuthResult> AcceptAsync(HttpResponseMessage response, string email, SsoSessionInfo sso)
        {
            var body = await ReadAsync(response);
            if (!response.IsSuccessStatusCode)
                return new AuthResult { Error = body?.Error ?? $"Sign-in failed ({(int)response.StatusCode}). Please try again." };
            // A token that fails verification is never stored. The service's email wins over the
            // one typed in.
            if (!AuthSession.TrySet(body?.Token, body?.Email ?? email, sso))
                return new AuthResult { Error = "The sign-in answer couldn't be verified. Please try again, or contact support." };
            return new AuthResult { Success = true };
        }

        private static async Task<TokenResponse> ReadAsync(HttpResponseMessage response)
        {
            // A body that is not JSON, or has a content type the reader rejects, gives null, so
            // callers fall back to their fixed messages.
            try { return await response.Content.ReadFromJsonAsync<TokenResponse>(Json); }
            catch (Exception ex) when (ex is JsonException || ex is NotSupportedException) { return null; }
        }

        private static AuthResult Unreachable(Exception ex)
        {
            // The exception goes to the log only; the person sees a generic message.
            Logger.Default.Write(ex, "Account service");
            return new AuthResult { Error = "We couldn't reach the server just now. Check your connection and try again." };
        }
    }
}
