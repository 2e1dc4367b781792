/*
 * Signs users in through the system browser, against Entra or any other OIDC provider, using MSAL
 * public clients, and later renews their access tokens silently from a persistent token cache on
 * disk. AppForAsync is the shared path: under a semaphore it builds one client per provider,
 * authority and client-id combination, keeps it in Apps, and registers its token cache with a
 * single MsalCacheHelper created on first use. SignInInteractiveAsync turns MSAL errors and
 * cancellation into SsoSignInResult values, while AcquireSilentResultAsync throws
 * SsoReauthRequiredException when the user has to sign in again. SignOutAsync removes every
 * account from every client opened so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using ScriptAssistant.Account.Auth;
using Utilities;

namespace ScriptAssistant.Enterprise
{
    /// <summary>
    /// Enterprise sign-in.
    /// Interactive browser sign-in (public client, no secret in the client) plus a persistent MSAL cache so
    /// the session renews silently with <see cref="AcquireSilentAsync"/>. Azure AD uses a standard
    /// authority; any other provider uses an OIDC authority.
    /// </summary>
    internal static class SsoSignIn
    {
        /// <summary>
        /// With the system browser, MSAL listens on a loopback port for this redirect, so the
        /// identity provider's app registration has to allow the same URI.
        /// </summary>
        internal const string RedirectUri = "http://localhost";
        private const string CacheFileName = "msal.cache";
        private static readonly string CacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALMEMEX Script Assistant");

        /// <summary>
        /// A count of one lets only a single caller at a time read or change Apps and _cacheHelper.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        private static readonly Dictionary<string, IPublicClientApplication> Apps =
            new Dictionary<string, IPublicClientApplication>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays null until the first AppForAsync call creates it; every client built afterwards
        /// registers with this same helper.
        /// </summary>
        private static MsalCacheHelper? _cacheHelper;

        /// <summary>MSAL refuses the reserved OIDC scopes, which every IdP returns implicitly.</summary>
        internal static List<string> MsalScopes(IEnumerable<string> scopes) =>
            (scopes ?? Enumerable.Empty<string>())
            .Where(s => !string.Equals(s, "openid", StringComparison.OrdinalIgnoreCase)
                     && !string.Equals(s, "profile", StringComparison.OrdinalIgnoreCase)
                     && !string.Equals(s, "offline_access", StringComparison.OrdinalIgnoreCase))
            .ToList();

        /// <summary>Builds the client with the authority flavour the provider needs.</summary>
        internal static IPublicClientApplication BuildApp(SsoClientConfig cfg)
        {
            // Only a client ID is supplied, with no secret, which is what makes this a public
            // client.
            var builder = PublicClientApplicationBuilder.Create(cfg.ClientId)
                .WithRedirectUri(RedirectUri);
            // Entra authorities are validated by MSAL; any other provider goes through the OIDC
            // authority API, which needs experimental features switched on.
            if (cfg.Provider == SsoProviderKind.Entra)
                builder = builder.WithAuthority(cfg.MsalAuthority, validateAuthority: true);
            else // Any other OIDC provider.
                builder = builder.WithExperimentalFeatures().WithOidcAuthority(cfg.MsalAuthority);
            return builder.Build();
        }

        private static async Task<IPublicClientApplication> AppForAsync(SsoClientConfig cfg)
        {
            // For example, provider Entra, authority A and client C give the key "Entra|A|C";
            // because the dictionary ignores case, configs that differ only in letter case share
            // one client.
            var key = cfg.Provider + "|" + cfg.MsalAuthority + "|" + cfg.ClientId;
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // A cached client is returned at once, so its token cache is never registered
                // twice.
                if (Apps.TryGetValue(key, out var existing)) return existing;
                var app = BuildApp(cfg);
                if (_cacheHelper == null)
                {
                    // The cache directory has to exist before the helper creates its file inside
                    // it.
                    Directory.CreateDirectory(CacheDirectory);
                    _cacheHelper = await MsalCacheHelper.CreateAsync(
                        new StorageCreationPropertiesBuilder(CacheFileName, CacheDirectory).Build())
                        .ConfigureAwait(false);
                }
                // One token cache shared across config keys — accounts persist on this machine.
                _cacheHelper.RegisterCache(app.UserTokenCache);
                // The client is stored only after its cache is registered, so a failure while
                // creating the helper leaves nothing cached and the next call tries again.
                Apps[key] = app;
                return app;
            }
            finally
            {
                // Releasing in finally keeps an exception from leaving the gate held, which would
                // hang every later sign-in, renewal and sign-out.
                Gate.Release();
            }
        }

        /// <summary>
        /// Interactive browser sign-in. <paramref name="loginHint"/> preselects the IdP account;
        /// blank shows the IdP's own picker.
        /// </summary>
        public static async Task<SsoSignInResult> SignInInteractiveAsync(
            SsoClientConfig cfg, string? loginHint, CancellationToken ct)
        {
            try
            {
                var app = await AppForAsync(cfg).ConfigureAwait(false);
                // MsalScopes strips openid, profile and offline_access, which MSAL rejects when
                // they are passed explicitly.
                var builder = app.AcquireTokenInteractive(MsalScopes(cfg.Scopes))
                    .WithUseEmbeddedWebView(false) // ALWAYS the system browser — never an embedded prompt
                    .WithSystemWebViewOptions(new SystemWebViewOptions
                    {
                        HtmlMessageSuccess = BrowserPage("You're signed in",
                            "You can close this tab and return to ScriptAssist."),
                        HtmlMessageError = BrowserPage("Sign-in didn't complete",
                            "Return to ScriptAssist and try again.")
                    });
                // A blank hint is skipped so the provider shows its own account picker.
                if (!string.IsNullOrWhiteSpace(loginHint))
                    builder = builder.WithLoginHint(loginHint.Trim());

                var result = await builder.ExecuteAsync(ct).ConfigureAwait(false);
                // A result without an ID token is reported as a failure instead of a signed-in
                // session.
                if (string.IsNullOrEmpty(result.IdToken))
                    return new SsoSignInResult { Error = "Your identity provider didn't return an ID token. Contact your IT administrator." };

                // AccountId keeps the MSAL home account identifier, which AcquireSilentResultAsync
                // later passes to GetAccountAsync to find the cached account.
                return new SsoSignInResult
                {
                    Success = true,
                    IdToken = result.IdToken,
                    Username = result.Account?.Username,
                    AccountId = result.Account?.HomeAccountId?.Identifier
                };
            }
            catch (MsalClientException ex) when (ex.ErrorCode == MsalError.AuthenticationCanceledError)
            {
                // A user closing the browser prompt and a cancelled token (handled below) both
                // give the same "canceled" message.
                return new SsoSignInResult { Error = "Sign-in was canceled." };
            }
            catch (MsalServiceException ex)
            {
                // This catch comes before the MsalException catch because MsalServiceException
                // derives from it, and C# requires the more specific catch first.
                Log(ex, "interactive sign-in (service)");
                return new SsoSignInResult
                {
                    Error = "Your identity provider refused the sign-in (" + ex.ErrorCode +
                            "). Contact your IT administrator."
                };
            }
            catch (MsalException ex)
            {
                Log(ex, "interactive sign-in");
                return new SsoSignInResult { Error = "Single sign-on failed (" + ex.ErrorCode + "). Please try again." };
            }
            catch (OperationCanceledException)
            {
                return new SsoSignInResult { Error = "Sign-in was canceled." };
            }
        }

        /// <returns>An access token for the given scopes.</returns>
        /// <exception cref="SsoReauthRequiredException">The user must sign in again.</exception>
        public static async Task<string?> AcquireSilentAsync(
            SsoSessionInfo session, IEnumerable<string> scopes, CancellationToken ct)
        {
            // Callers get only the access token; the full AuthenticationResult stays internal.
            var r = await AcquireSilentResultAsync(session, scopes, ct).ConfigureAwait(false);
            return r.AccessToken;
        }

        /// <summary>Silent token renewal; throws <see cref="SsoReauthRequiredException"/> when sign-in is required.</summary>
        internal static async Task<AuthenticationResult> AcquireSilentResultAsync(
            SsoSessionInfo session, IEnumerable<string> scopes, CancellationToken ct)
        {
            // A session without a client ID didn't come from single sign-on, so there is no client
            // whose cache could hold its tokens.
            if (session == null || string.IsNullOrEmpty(session.ClientId))
                throw new SsoReauthRequiredException("This session wasn't established with single sign-on. Sign in again.");

            var app = await AppForAsync(session.ToClientConfig()).ConfigureAwait(false);
            // An empty account ID skips the cache lookup and lands in the same re-sign-in
            // exception as an account that is no longer cached.
            var account = string.IsNullOrEmpty(session.AccountId)
                ? null
                : await app.GetAccountAsync(session.AccountId).ConfigureAwait(false);
            if (account == null)
                throw new SsoReauthRequiredException("Your company sign-in has ended. Sign in again to use AI.");

            try
            {
                // The scopes are passed as given, without MsalScopes; MsalUiRequiredException
                // becomes SsoReauthRequiredException, and any other MSAL exception propagates
                // unchanged.
                return await app.AcquireTokenSilent(scopes.ToList(), account)
                    .ExecuteAsync(ct).ConfigureAwait(false);
            }
            catch (MsalUiRequiredException ex)
            {
                Log(ex, "silent token (interaction required)");
                throw new SsoReauthRequiredException("Your company sign-in needs to be renewed. Sign in again to use AI.", ex);
            }
        }

        /// <summary>Removes all cached accounts (sign-out of the enterprise session).</summary>
        public static async Task SignOutAsync(SsoSessionInfo session)
        {
            // Open the app so its token cache is registered before its accounts are enumerated.
            if (session != null && !string.IsNullOrEmpty(session.ClientId))
            {
                // If opening the app fails, the error is logged and sign-out still goes on to
                // clear any clients that are already open.
                try { await AppForAsync(session.ToClientConfig()).ConfigureAwait(false); }
                catch (Exception ex) { Log(ex, "sign-out (open app)"); }
            }
            // The clients are copied while the gate is held, and the gate is released before the
            // awaits below, so sign-out never enumerates Apps while AppForAsync adds to it.
            await Gate.WaitAsync().ConfigureAwait(false);
            List<IPublicClientApplication> apps;
            try { apps = Apps.Values.ToList(); }
            finally { Gate.Release(); }
            foreach (var app in apps)
            {
                // A failure in one client is logged and the loop moves on to the next, so one
                // broken cache doesn't stop the others from being cleared.
                try
                {
                    var accounts = await app.GetAccountsAsync().ConfigureAwait(false);
                    foreach (var account in accounts)
                        await app.RemoveAsync(account).ConfigureAwait(false);
                }
                catch (Exception ex) { Log(ex, "sign-out"); }
            }
        }

        /// <summary>
        /// Builds the small page MSAL shows in the browser tab once the redirect completes.
        /// </summary>
        private static string BrowserPage(string heading, string text) =>
            "<!doctype html><meta charset=utf-8><title>ScriptAssist</title>" +
            "<body style=\"font-family:Segoe UI,system-ui,sans-serif;padding:48px;color:#23303b\">" +
            "<h2 style=\"color:#143C5C;margin:0 0 8px\">" + heading + "</h2><p>" + text + "</p></body>";

        private static void Log(Exception ex, string what)
        {
            // A failure while logging is swallowed so it can't replace the error that the caller
            // is already handling.
            try { Logger.Default.Write(ex, "SSO " + what); }
            catch { /* best effort */ }
        }
    }
}
