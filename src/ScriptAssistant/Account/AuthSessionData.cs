using System;

namespace ScriptAssistant.Account
{
    /// <summary>
    /// The stored sign-in session: the licence token the account service issued and, for display,
    /// the claims read from it once it verified.
    /// </summary>
    public sealed class AuthSessionData
    {
        public string Email { get; set; }

        /// <summary>The signed licence token ("payload.signature") that <see cref="LicenseVerifier"/> checks.</summary>
        public string Token { get; set; }

        /// <summary>
        /// Plan, Status, TrialEndsUtc and TokenExpiryUtc are overwritten from the verified token by
        /// AuthSession.Use. Access decisions read the verified licence, never these copies.
        /// </summary>
        public string Plan { get; set; }

        /// <summary>"Trialing", "Active", "PastDue" or "Canceled".</summary>
        public string Status { get; set; }

        public DateTime? TrialEndsUtc { get; set; }

        public DateTime TokenExpiryUtc { get; set; }

        /// <summary>Set when the session was opened with single sign-on.</summary>
        public Enterprise.SsoSessionInfo Sso { get; set; }
    }
}
