using System.Diagnostics;
using System.Windows;
using ScriptAssistant.Enterprise;

namespace ScriptAssistant.Account
{
    /// <summary>The answered half of "what does sign-in look like right now?": the settings and the
    /// remembered session that <see cref="SignInPlanner.Initial(SignInSignals)"/> reads, and that
    /// <see cref="SignInPlanner.Refine(SignInPlan, SignInSignals, AccountApi.SsoDiscovery)"/> refines
    /// with what the service is willing to say. <see cref="Gather"/> reads the world once.</summary>
    internal sealed class SignInSignals
    {
        public PolicyStatus Policy { get; set; }

        /// <summary>The loaded policy names an SSO way in (an authority, a client id, scopes or a
        /// provider choice), or carries an invalid SSO setting.</summary>
        public bool PolicyConfiguresSso { get; set; }

        /// <summary>The remembered session's email, trimmed; null when there is none.</summary>
        public string RememberedEmail { get; set; }

        public bool RememberedSso { get; set; }

        /// <summary>A machine policy refused for an insecure ACL, or one that failed to load.</summary>
        public bool PolicyBroken =>
            Policy == PolicyStatus.RefusedInsecureAcl || Policy == PolicyStatus.Error;

        public static SignInSignals Gather()
        {
            return From(MachinePolicy.Load(), AuthSession.Current);
        }

        // Split out so the claim filters are testable without disk I/O; a null policy counts as none.
        internal static SignInSignals From(MachinePolicy policy, AuthSessionData session)
        {
            // A null policy is read as MachinePolicy.None, so From never dereferences null.
            policy = policy ?? MachinePolicy.None;
            SignInSignals signals = new SignInSignals
            {
                Policy = policy.Status,
                PolicyConfiguresSso = policy.Status == PolicyStatus.Loaded
                    && (policy.SsoAuthority != null || policy.SsoClientId != null || policy.SsoScopes != null
                        || policy.SsoProvider.HasValue || policy.SsoInvalid),
            };
            // Whitespace-only emails count as no remembered session, so later checks only need to
            // test for null.
            signals.RememberedEmail = string.IsNullOrWhiteSpace(session?.Email) ? null : session.Email.Trim();
            // Any non-null Sso object marks the session as SSO, even when its email is empty.
            signals.RememberedSso = session?.Sso != null;
            return signals;
        }
    }

    /// <summary>Which scene the sign-in dialog shows.</summary>
    internal enum SignInView { Welcome, Company, Form, Waiting, PastDue }

    /// <summary>The sign-in dialog's plan, decided from data: <see cref="SignInPlanner.Initial"/> defines the
    /// starting scene and <see cref="SignInPlanner.Refine"/> adjusts it.</summary>
    internal sealed class SignInPlan
    {
        public SignInView View { get; set; }

        /// <summary>The remembered address behind the one-line "wrong account? use another" pivot.</summary>
        public string ContinueAs { get; set; }
        public bool AskEmail { get; set; }
        public bool ShowPolicyNote { get; set; }
        public bool ShowSsoButton { get; set; }
        public bool OfferAnotherWay { get; set; } = true;
        public bool PasswordAllowed { get; set; } = true;
    }

    /// <summary>Decides the sign-in plan from the gathered signals and, later, the service's SSO discovery.</summary>
    internal static class SignInPlanner
    {
        public static SignInPlan Initial(SignInSignals s)
        {
            // Company policy, a broken policy or a remembered SSO session all open on the company
            // scene, before the plain email check below.
            if (s.PolicyConfiguresSso || s.PolicyBroken || s.RememberedSso)
            {
                return new SignInPlan
                {
                    View = SignInView.Company,
                    ContinueAs = s.RememberedSso ? s.RememberedEmail : null,
                    AskEmail = !s.PolicyConfiguresSso && (!s.RememberedSso || s.RememberedEmail == null),
                    ShowPolicyNote = s.PolicyBroken,
                    ShowSsoButton = true,
                };
            }
            if (s.RememberedEmail != null)
                return new SignInPlan { View = SignInView.Form };
            return new SignInPlan { View = SignInView.Welcome };
        }

        public static SignInPlan Refine(SignInPlan plan, SignInSignals s, AccountApi.SsoDiscovery d)
        {
            // Without discovery, or on the welcome scene, the plan is returned unchanged.
            if (d == null || plan.View == SignInView.Welcome) return plan;
            // Enforcement counts only when SSO is also available, so a stray Enforced flag cannot
            // lock out password sign-in.
            bool enforced = d.SsoAvailable && d.Enforced;
            if (plan.View == SignInView.Company)
            {
                if (enforced)
                {
                    plan.OfferAnotherWay = false;
                    plan.PasswordAllowed = false;
                }
                else if (!d.SsoAvailable && !s.PolicyConfiguresSso && !s.PolicyBroken)
                {
                    plan.View = SignInView.Form;
                    plan.ShowSsoButton = false;
                }
                return plan;
            }
            // Outside the company scene, the SSO button stays visible if any source vouches for
            // SSO.
            plan.ShowSsoButton = d.SsoAvailable || s.PolicyConfiguresSso || s.PolicyBroken;
            plan.PasswordAllowed = !enforced;
            return plan;
        }
    }

    /// <summary>Tells the user a feature needs the Pro plan and offers to open the pricing page.</summary>
    internal static class UpgradePrompt
    {
        public static void ShowProFeature(string featureName)
        {
            MessageBoxResult answer = MessageBox.Show(
                featureName + " is part of the Pro plan. Upgrade to use it.\n\nOpen pricing in your browser?",
                "Upgrade to Pro", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (answer != MessageBoxResult.Yes) return;
            // Failure to launch a browser is swallowed; the prompt has already been shown and
            // nothing else depends on it.
            try
            {
                Process.Start(new ProcessStartInfo("https://app.example/pricing.html") { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }
}
