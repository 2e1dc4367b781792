using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using ScriptAssistant.Account;

namespace ScriptAssistant
{
    /// <summary>
    /// The sign-in screen. Starts on a friendly welcome, moves to a simple
    /// company routine (Single sign-on routine), and takes a personal email/password form when that's
    /// the right tool — all driven by <see cref="SignInPlanner"/>. It shows a "waiting for your browser"
    /// screen while single sign-on runs.
    /// </summary>
    public partial class SignInWindow : Window
    {
        private const string PricingUrl = "https://app.example/pricing.html";

        private readonly SignInSignals _signals;
        private SignInPlan _plan;

        /// <summary>The email we last asked the server about, to avoid re-asking it for the same address.</summary>
        private string _discoveredFor;

        /// <summary>
        /// The in-flight single sign-on routine, cancellable on its own. Closing this window must not
        /// strand a spinning browser listener, and starting a second attempt supersedes the first.
        /// </summary>
        private CancellationTokenSource _ssoCts;

        /// <summary>
        /// Bumped for every single sign-on attempt. A callback from an attempt that's no longer current
        /// (the user cancelled, or started over) must do nothing, not flip the screen under them.
        /// </summary>
        private int _ssoAttempt;

        /// <summary>The email the current single sign-on attempt is for, so "Try again" can repeat it.</summary>
        private string _ssoEmail;

        /// <summary>
        /// The view we left, so a failed single sign-on attempt lands the person back on a usable screen
        /// rather than on an empty page. Fixed at the first attempt and left alone by retries.
        /// </summary>
        private SignInView _returnView = SignInView.Company;

        /// <summary>Test seam: the network-and-browser call the windows run. Defaults to the real one.</summary>
        internal Func<string, CancellationToken, Task<AuthResult>> SsoRunner { get; set; } =
            (email, ct) => AccountApi.SignInWithSsoAsync(email, ct);

        public SignInWindow() : this(SafeGather())
        {
        }

        /// <summary>Test seam: lets the decision logic run against fixed inputs instead of the machine it's on.</summary>
        internal SignInWindow(SignInSignals signals)
        {
            InitializeComponent();

            _signals = signals ?? new SignInSignals();
            _plan = SignInPlanner.Initial(_signals);

            // A signed-in user whose payment lapsed doesn't get a form — they get one job.
            if (AuthSession.IsSignedIn && !AuthSession.HasActiveAccess && AuthSession.IsPaymentPastDue)
                _plan.View = SignInView.PastDue;

            EmailBox.Text = _signals.RememberedEmail ?? string.Empty;

            Render();

            // Closing the window cancels any pending single sign-on so its result is never applied
            // to a closed window.
            Closed += (_, __) => CancelSso();

            Loaded += async (_, __) =>
            {
                FocusActivePanel();
                // Discovery runs after the first render so the window appears at once; a
                // remembered or continue-as address may then re-plan the view.
                await DiscoverAsync(_plan.ContinueAs ?? _signals.RememberedEmail);
            };
        }

        /// <summary>
        /// Any failure gathering machine signals falls back to empty signals, so the window still
        /// opens on the default plan.
        /// </summary>
        private static SignInSignals SafeGather()
        {
            try { return SignInSignals.Gather(); }
            catch { return new SignInSignals(); }
        }

        // ------------------------------------------------------------ views

        private void Render()
        {
            WelcomePanel.Visibility = _plan.View == SignInView.Welcome ? Visibility.Visible : Visibility.Collapsed;
            CompanyPanel.Visibility = _plan.View == SignInView.Company ? Visibility.Visible : Visibility.Collapsed;
            SignInPanel.Visibility  = _plan.View == SignInView.Form    ? Visibility.Visible : Visibility.Collapsed;
            WaitingPanel.Visibility = _plan.View == SignInView.Waiting ? Visibility.Visible : Visibility.Collapsed;
            PastDuePanel.Visibility = _plan.View == SignInView.PastDue ? Visibility.Visible : Visibility.Collapsed;

            WaitingAnotherWayLink.Visibility = _plan.OfferAnotherWay ? Visibility.Visible : Visibility.Collapsed;

            Title = _plan.View == SignInView.Welcome
                ? "Welcome to ScriptAssist"
                : _plan.View == SignInView.PastDue
                    ? "Payment needed - ScriptAssist"
                    : "Sign in to ScriptAssist";

            ContinueAsText.Text = _plan.ContinueAs == null ? "" : $"Continue as {_plan.ContinueAs}";
            ContinueAsText.Visibility = _plan.ContinueAs == null ? Visibility.Collapsed : Visibility.Visible;
            CompanyEmailRow.Visibility = _plan.AskEmail ? Visibility.Visible : Visibility.Collapsed;
            PolicyNoteText.Visibility = _plan.ShowPolicyNote ? Visibility.Visible : Visibility.Collapsed;
            AnotherWayLink.Visibility = _plan.OfferAnotherWay ? Visibility.Visible : Visibility.Collapsed;
            SsoButton.Visibility = _plan.ShowSsoButton ? Visibility.Visible : Visibility.Collapsed;

            var passwordVisibility = _plan.PasswordAllowed ? Visibility.Visible : Visibility.Collapsed;
            PasswordLabel.Visibility = passwordVisibility;
            PasswordBox.Visibility = passwordVisibility;
            SignInButton.Visibility = passwordVisibility;
            ForgotLink.Visibility = passwordVisibility;
            NewHereLink.Visibility = passwordVisibility;

            // When password is gone, single sign-on is the way in, so it takes the primary button.
            SsoButton.Style = (Style)FindResource(_plan.PasswordAllowed ? "SecondaryButton" : "PrimaryButton");
        }

        /// <summary>
        /// Put the keyboard where the person needs it, because they're not coming back for the mouse.
        /// </summary>
        private void FocusActivePanel()
        {
            switch (_plan.View)
            {
                case SignInView.Company:
                    if (_plan.AskEmail) CompanyEmailBox.Focus(); else CompanySsoButton.Focus();
                    break;
                case SignInView.PastDue:
                    UpdatePaymentButton.Focus();
                    break;
                case SignInView.Form:
                    if (string.IsNullOrEmpty(EmailBox.Text)) EmailBox.Focus();
                    else if (_plan.PasswordAllowed) PasswordBox.Focus();
                    else SsoButton.Focus();
                    break;
                case SignInView.Waiting:
                    // Leave the focus alone.
                    break;
                default:
                    StartTrialButton.Focus();
                    break;
            }
        }

        private void ShowView(SignInView view)
        {
            _plan.View = view;
            Render();
            FocusActivePanel();
        }

        // ------------------------------------------------------------ planning

        /// <summary>
        /// Ask the server, from its own records, what kind of account this address belongs to, and
        /// re-plan if the answer changes what the window should do.
        /// </summary>
        private async Task DiscoverAsync(string email)
        {
            email = email?.Trim();
            // Skips blank input, text without "@", and the address last asked about, so leaving
            // the email box repeatedly does not repeat the request.
            if (string.IsNullOrEmpty(email) || !email.Contains("@") || email == _discoveredFor)
                return;

            // Recorded before the request, so a failed lookup is not retried for the same address.
            _discoveredFor = email;

            AccountApi.SsoDiscovery discovery;
            try { discovery = await AccountApi.DiscoverSsoAsync(email); }
            catch { return; } // Discovery is an optimization; the plan we have already works.

            // Only act on the email we asked about, and only if the person is still on that screen.
            if (_plan.View == SignInView.Form &&
                !string.Equals(EmailBox.Text?.Trim(), email, StringComparison.OrdinalIgnoreCase))
                return;

            var viewBefore = _plan.View;
            // The waiting panel belongs to a running sign-on; re-planning now would replace it
            // under the user.
            if (viewBefore == SignInView.Waiting) return; // Don't rip the screen away mid-flow.

            _plan = SignInPlanner.Refine(_plan, _signals, discovery);
            Render();

            // Focus only moves when the view changed, so a refinement that keeps the same view
            // does not yank the cursor out of a field being typed in.
            if (_plan.View != viewBefore)
                FocusActivePanel();
        }

        // ------------------------------------------------------------ actions

        private void StartTrial_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(PricingUrl);
        }

        private void ShowSignIn_Click(object sender, RoutedEventArgs e)
        {
            ShowView(SignInView.Form);
        }

        private void ShowWelcome_Click(object sender, RoutedEventArgs e)
        {
            ShowView(SignInView.Welcome);
        }

        private async void CompanySso_Click(object sender, RoutedEventArgs e)
        {
            var email = _plan.ContinueAs;

            if (_plan.AskEmail)
            {
                email = CompanyEmailBox.Text?.Trim();
                if (string.IsNullOrEmpty(email) || !email.Contains("@"))
                {
                    ShowMessage("Enter your work email first.");
                    return;
                }
            }

            await RunSsoAsync(email);
        }

        private void CompanyEmail_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the work email box starts the same path as the button, including its email
            // check.
            if (e.Key == Key.Enter) CompanySso_Click(sender, e);
        }

        private void AnotherWay_Click(object sender, RoutedEventArgs e)
        {
            ShowView(SignInView.Form);
        }

        private async void Email_LostFocus(object sender, RoutedEventArgs e)
        {
            await DiscoverAsync(EmailBox.Text);
        }

        private void Email_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;

            // With a password allowed, Enter in the email box does nothing, leaving the user to
            // move on to the password; otherwise Enter starts single sign-on.
            if (_plan.PasswordAllowed) return;
            Sso_Click(sender, e);
        }

        private async void Sso_Click(object sender, RoutedEventArgs e)
        {
            var email = EmailBox.Text?.Trim();
            // An empty email is allowed only when policy configures single sign-on; RunSsoAsync
            // then hands null to the runner.
            if (string.IsNullOrEmpty(email) && !_signals.PolicyConfiguresSso)
            {
                ShowMessage("Enter your work email first.");
                return;
            }

            await RunSsoAsync(email);
        }

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            var email = EmailBox.Text?.Trim();
            var password = PasswordBox.Password;
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                ShowMessage("Enter your email and password.");
                return;
            }

            SetBusy(true);
            // The form stays disabled for the duration of the request so a second click or Enter
            // cannot start a parallel login.
            var result = await AccountApi.LoginAsync(email, password);
            SetBusy(false);
            Complete(result);
        }

        private void Password_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) SignIn_Click(sender, e);
        }

        /// <summary>
        /// Run one single sign-on routine entirely on the waiting panel. The previous attempt, if any,
        /// is abandoned: its caller must not be allowed to overwrite this one.
        /// </summary>
        private async Task RunSsoAsync(string email)
        {
            // Cancels and disposes the previous source first, so the older attempt's token fires
            // and its late result is discarded by the attempt check below.
            CancelSso();

            var cts = _ssoCts = new CancellationTokenSource();
            // Captured before awaiting so the check after the await compares against the value
            // this attempt started with; any later bump marks it stale.
            var attempt = ++_ssoAttempt;
            _ssoEmail = email;

            // Only remember a real screen to return to. "Try again" re-runs from the waiting panel,
            // and capturing that would strand the next retry with nowhere to put itself.
            if (_plan.View != SignInView.Waiting)
                _returnView = _plan.View;

            HideMessages();

            // The whole point: the browser handoff is one continuous screen, not a page-hop.
            _plan.View = SignInView.Waiting;
            Render();

            AuthResult result;
            try
            {
                // Blank or whitespace email is passed as null, leaving the runner to pick the
                // account itself, as with a policy-configured sign-on.
                result = await SsoRunner(string.IsNullOrWhiteSpace(email) ? null : email, cts.Token);
            }
            catch (Exception ex)
            {
                result = new AuthResult { Success = false, Error = "Single sign-on failed: " + ex.Message };
            }

            // Someone cancelled or started again while we were waiting. Leave the screen alone.
            if (attempt != _ssoAttempt) return;

            // The source is already cancelled-free here: a superseded attempt returned above, so
            // only the current attempt disposes its own source and CancelSso never sees it again.
            _ssoCts = null;
            cts.Dispose();

            // Success alone is not enough: a signed-in account without active access falls through
            // to Complete, which shows the past-due panel or the no-subscription message.
            if (result.Success && AuthSession.HasActiveAccess)
            {
                // When no email was typed, fill in the address the identity provider signed the
                // person in with, so it is there for the next sign-in.
                if (string.IsNullOrEmpty(email))
                    EmailBox.Text = AuthSession.Current?.Email ?? "";
                Complete(result);
                return;
            }

            // A failed or accessless result returns to the screen the first attempt left from,
            // never to Waiting, so Complete's message has a visible panel to land in.
            _plan.View = _returnView;
            Render();
            // Focus is moved only when this window is active, so a browser finishing in front does
            // not have focus pulled back here.
            if (IsActive) FocusActivePanel();
            Complete(result);
        }

        /// <summary>
        /// Cancel a pending single sign-on routine. Bumping the attempt is what stops its eventual result
        /// being applied, so this is what makes the routine cancellable rather than merely abortable.
        /// </summary>
        private void CancelSso()
        {
            if (_ssoCts == null) return;

            // Bumping before cancelling means the cancelled attempt's result, arriving after its
            // awaited call unwinds, is ignored.
            _ssoAttempt++;
            // The source may already be disposed if the attempt finished meanwhile; cancelling it
            // then throws, which is ignored so the disposal and reset below still run.
            try { _ssoCts.Cancel(); } catch (ObjectDisposedException) { }
            _ssoCts.Dispose();
            _ssoCts = null;
        }

        private async void TryAgain_Click(object sender, RoutedEventArgs e)
        {
            // Repeats with the last attempt's email; the return view is not changed because the
            // current view is Waiting.
            await RunSsoAsync(_ssoEmail);
        }

        private void WaitingAnotherWay_Click(object sender, RoutedEventArgs e)
        {
            CancelSso();
            ShowView(SignInView.Form);
        }

        private void Complete(AuthResult result)
        {
            if (!result.Success)
            {
                ShowMessage(result.Error ?? "Sign-in failed.");
                return;
            }

            // Closing with DialogResult true is the only success exit; an account that signs in
            // but is past due is routed to the payment panel instead.
            if (AuthSession.HasActiveAccess) DialogResult = true;
            else if (AuthSession.IsPaymentPastDue) ShowView(SignInView.PastDue);
            else ShowMessage("This account doesn't have an active subscription. Start a free trial or subscribe, then sign in again.");
        }

        private void SetBusy(bool busy)
        {
            SignInButton.IsEnabled = !busy;
            SsoButton.IsEnabled = !busy;
            EmailBox.IsEnabled = !busy;
            PasswordBox.IsEnabled = !busy;
            SignInButton.Content = busy ? "Signing in…" : "Sign in";
        }

        private void ShowMessage(string msg)
        {
            // The company screen has its own place for a note.
            var target = _plan.View == SignInView.Company ? CompanyMessageText : MessageText;
            target.Text = msg;
            target.Visibility = Visibility.Visible;
        }

        private void HideMessages()
        {
            MessageText.Visibility = Visibility.Collapsed;
            CompanyMessageText.Visibility = Visibility.Collapsed;
        }

        private async void UpdatePayment_Click(object sender, RoutedEventArgs e)
        {
            HidePastDueMessage();
            await AccountPortal.OpenAsync();
        }

        private async void PastDueRecheck_Click(object sender, RoutedEventArgs e)
        {
            HidePastDueMessage();
            SetPastDueBusy(true);

            var reached = false;
            try { reached = await AccountApi.RefreshAsync(); }
            catch { reached = false; }

            SetPastDueBusy(false);

            // Access is checked even when the refresh failed, since the session state may already
            // hold active access.
            if (AuthSession.HasActiveAccess)
            {
                DialogResult = true;
                return;
            }

            ShowPastDueMessage(reached
                ? "We still see a payment problem. It can take a minute after you update your card — try again shortly."
                : "We couldn't reach the server just now. Check your connection and try again.");
        }

        private void PastDueSignOut_Click(object sender, RoutedEventArgs e)
        {
            AuthSession.Clear();
            HidePastDueMessage();
            // After sign-out the plan is rebuilt from the original signals, dropping anything
            // discovery refined, so the next sign-in starts fresh.
            _plan = SignInPlanner.Initial(_signals);
            ShowView(_plan.View);
        }

        private void SetPastDueBusy(bool busy)
        {
            UpdatePaymentButton.IsEnabled = !busy;
        }

        private void ShowPastDueMessage(string msg)
        {
            PastDueMessageText.Text = msg;
            PastDueMessageText.Visibility = Visibility.Visible;
        }

        private void HidePastDueMessage()
        {
            PastDueMessageText.Visibility = Visibility.Collapsed;
        }

        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            OpenUrl(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        private static void OpenUrl(string url)
        {
            // Shell execute hands the URL to the system's default browser.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { /* Non-fatal: the person can reach the page themselves. */ }
        }
    }
}
