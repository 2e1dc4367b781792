using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using ScriptAssistant.Ai;
using ScriptAssistant.Enterprise;
using Utilities;

namespace ScriptAssistant.Account
{
    /// <summary>
    /// The signed-in session, kept between runs in the user's profile (DPAPI-protected). Access rests only on
    /// the licence token: it must verify against the baked-in key and must not have expired; the plan and
    /// status inside it decide the tier.
    /// </summary>
    internal static class AuthSession
    {
        /// <summary>
        /// Encrypted with the CurrentUser DPAPI scope, so another Windows account can't unprotect
        /// it. Load then logs the failure and leaves nobody signed in.
        /// </summary>
        private static readonly string SessionFile = Path.Combine(CommonFiles.Folder, "session.dat");

        /// <summary>The verified claims of the current token; null when there is none or it didn't verify.</summary>
        private static VerifiedLicense _license;

        public static AuthSessionData Current { get; private set; }

        public static bool IsSignedIn => !string.IsNullOrEmpty(Current?.Token);

        /// <summary>
        /// Re-evaluated against the clock on every read, so expiry takes effect without a reload.
        /// </summary>
        public static bool HasActiveAccess => Grants(_license, DateTime.UtcNow);

        /// <summary>
        /// PastDue grants no access under Grants, yet the person stays signed in, so this lets the
        /// UI explain why.
        /// </summary>
        public static bool IsPaymentPastDue => IsSignedIn && _license?.Status == "PastDue";

        /// <summary>The tier the session is entitled to; null = no access. A trial is Pro.</summary>
        public static string CurrentTier => TierOf(_license, DateTime.UtcNow);

        /// <summary>Reads the stored session. A missing or unreadable store leaves nobody signed in.</summary>
        public static void Load()
        {
            AuthSessionData data = null;
            try
            {
                if (File.Exists(SessionFile))
                {
                    var json = ProtectedData.Unprotect(File.ReadAllBytes(SessionFile), null, DataProtectionScope.CurrentUser);
                    data = JsonSerializer.Deserialize<AuthSessionData>(json);
                }
            }
            catch (Exception ex)
            {
                Logger.Default.Write(ex, "Loading the stored session");
            }
            // This runs even when data is null, which clears the current session and the BYOM
            // config. Claims stored in the file are not trusted: Use verifies the token again.
            Use(data);
        }

        /// <summary>
        /// Opens a session with a token from the account service and stores it; false, and nothing changed,
        /// when the token doesn't verify.
        /// </summary>
        internal static bool TrySet(string token, string email, SsoSessionInfo sso)
        {
            // The token is verified before anything changes, so a bad token leaves the existing
            // session in place.
            if (!LicenseVerifier.TryVerify(token, out var license)) return false;
            var data = new AuthSessionData { Token = token, Email = license.Email ?? email, Sso = sso };
            Use(data);
            Store(data);
            return true;
        }

        /// <summary>Signs out: forgets the session here and on disk, and the single sign-on accounts.</summary>
        public static void Clear()
        {
            var sso = Current?.Sso;
            Use(null);
            Store(null);
            if (sso != null)
            {
                // The local session is already gone at this point. The sign-out runs on the thread
                // pool and is waited on for at most 10 seconds. A fault arrives as an
                // AggregateException from Wait and is only logged.
                try { Task.Run(() => SsoSignIn.SignOutAsync(sso)).Wait(TimeSpan.FromSeconds(10)); }
                catch (Exception ex) { Logger.Default.Write(ex, "SSO sign-out"); }
            }
        }

        /// <summary>
        /// Makes <paramref name="data"/> the current session. Its token is verified here; the claims it carries
        /// replace the stored copies, and the organization's AI configuration is resolved from them.
        /// </summary>
        internal static void Use(AuthSessionData data)
        {
            Current = data;
            _license = data != null && LicenseVerifier.TryVerify(data.Token, out var license) ? license : null;
            // The config is reset before the check, so a missing or unverified token never keeps
            // an earlier organization's BYOM config.
            ByomConfig.Current = null;
            if (_license == null) return;

            // Claims from the verified token overwrite the stored copies, so an edited Plan or
            // Status in the file has no effect.
            data.Plan = _license.Plan;
            data.Status = _license.Status;
            data.TrialEndsUtc = _license.TrialEndsUtc;
            data.TokenExpiryUtc = _license.ExpiresUtc;
            ByomConfig.Current = EnterpriseConfig.ResolveByom(MachinePolicy.Load(), _license, data.Sso?.Scopes);
        }

        /// <summary>
        /// The licence rule: a verified licence that hasn't expired, active or in a trial that hasn't ended.
        /// </summary>
        internal static bool Grants(VerifiedLicense license, DateTime nowUtc)
        {
            // A token whose expiry equals now counts as expired.
            if (license == null || license.ExpiresUtc <= nowUtc) return false;
            switch (license.Status)
            {
                case "Active":
                    return true;
                case "Trialing":
                    // A trial with no end date lasts until the token expires. With TrialEndsUtc at
                    // 10:00 and now at 10:00, access is refused.
                    return license.TrialEndsUtc == null || license.TrialEndsUtc > nowUtc;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A trial is always "Pro" whatever its Plan; otherwise the token's plan string is used as
        /// it stands.
        /// </summary>
        internal static string TierOf(VerifiedLicense license, DateTime nowUtc) =>
            !Grants(license, nowUtc) ? null : license.Status == "Trialing" ? "Pro" : license.Plan;

        private static void Store(AuthSessionData data)
        {
            try
            {
                if (data == null)
                {
                    // Deleting a file that doesn't exist does not throw.
                    File.Delete(SessionFile);
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(SessionFile));
                var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(data), null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(SessionFile, bytes);
            }
            catch (Exception ex)
            {
                Logger.Default.Write(ex, "Storing the session");
            }
        }
    }
}
