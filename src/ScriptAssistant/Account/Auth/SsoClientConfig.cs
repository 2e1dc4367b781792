using System;
using System.Collections.Generic;
using ScriptAssistant.Enterprise;

namespace ScriptAssistant.Account.Auth
{
    /// <summary>
    /// The single sign-on client configuration <see cref="EnterpriseConfig.ResolveSso"/> settles on and
    /// <see cref="SsoSignIn"/> signs in with. <see cref="Error"/> set means SSO can't be used.
    /// </summary>
    internal sealed class SsoClientConfig
    {
        public SsoProviderKind Provider { get; set; }

        public string Authority { get; set; }

        public string ClientId { get; set; }

        /// <summary>
        /// This must be non-null when Error is null, because SignInWithSsoAsync calls ToList on it.
        /// </summary>
        public IReadOnlyList<string> Scopes { get; set; }

        /// <summary>
        /// SignInWithSsoAsync returns this as the sign-in error before any browser sign-in.
        /// </summary>
        public string Error { get; set; }

        /// <summary>Where each value came from (registry, server, default...), for diagnostics.</summary>
        public Dictionary<string, string> Sources { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The authority as MSAL takes it.</summary>
        public string MsalAuthority => EnterpriseConfig.ToMsalAuthority(Authority, Provider);
    }
}
