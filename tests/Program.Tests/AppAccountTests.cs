/*
 * Checks the app's sign-in gate with a P-256 key made for the test run. Token writes a licence as
 * base64url JSON claims, a dot, then a base64url ECDSA signature, and Verified turns it into a
 * VerifiedLicense through LicenseVerifier and that key's public half. These licences feed
 * AuthSession's grant and tier rules, Entitlements, the two-step sign-in plan
 * (SignInPlanner.Initial, then Refine with the server's discovery answer) and EnterpriseConfig's
 * merge of policy, discovery and licence values. AuthSession keeps its licence in static state, so
 * tests that need a granted licence write its private field by reflection and clear it in finally.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using ScriptAssistant;
using ScriptAssistant.Account;
using ScriptAssistant.Ai;
using ScriptAssistant.Enterprise;

namespace Program.Tests;

/// <summary>
/// Tests here change process-wide state: AuthSession's static session and the account URL
/// environment variable. For that reason xUnit must not run this collection in parallel with other
/// collections.
/// </summary>
[CollectionDefinition("AppAccount", DisableParallelization = true)]
public class AppAccountCollection { }

/// <summary>The sign-in gate: licence tokens, the session, the sign-in plan, tiers and enterprise config.</summary>
[Collection("AppAccount")]
public class AppAccountTests
{
    /// <summary>
    /// Read once, so every token expiry and every Grants or TierOf call measures from the same
    /// instant. A default exp of Now plus seven days stays in the future however long the run
    /// takes.
    /// </summary>
    static readonly DateTime Now = DateTime.UtcNow;

    /// <summary>
    /// Made afresh for each test process, so tokens from Token verify only against TestKeySpki; the
    /// session, which checks with the app's own key, refuses them.
    /// </summary>
    static readonly ECDsa TestKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// The public half as DER SubjectPublicKeyInfo in standard padded base64, which is the form
    /// TryVerify's key argument takes here; only the token parts use the url-safe B64.
    /// </summary>
    static readonly string TestKeySpki = Convert.ToBase64String(TestKey.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// Base64url without padding: the bytes FB FF give "+/8=" in standard base64 and "-_8" here.
    /// </summary>
    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Email, plan, status and exp are always set. trialEnds, aiProvider and byom are added only
    /// when given, so a test can leave a claim out entirely. byom may be any object and is
    /// serialised as nested JSON.
    /// </summary>
    internal static string Token(string status = "Active", string plan = "Pro", DateTime? exp = null, DateTime? trialEnds = null, object byom = null, string aiProvider = null)
    {
        var claims = new Dictionary<string, object>
        {
            ["email"] = "ann@corp.example", ["plan"] = plan, ["status"] = status,
            ["exp"] = new DateTimeOffset(exp ?? Now.AddDays(7)).ToUnixTimeSeconds(),
        };
        if (trialEnds != null) claims["trialEnds"] = new DateTimeOffset(trialEnds.Value).ToUnixTimeSeconds();
        if (aiProvider != null) claims["aiProvider"] = aiProvider;
        if (byom != null) claims["byom"] = byom;
        var payload = JsonSerializer.SerializeToUtf8Bytes(claims);
        // The signature covers the exact UTF-8 payload bytes, not their base64 text, so changing
        // any claim while keeping this signature must fail verification.
        return B64(payload) + "." + B64(TestKey.SignData(payload, HashAlgorithmName.SHA256));
    }

    internal static VerifiedLicense Verified(string token)
    {
        // Asserting here stops the calling test at once on a token that fails, rather than passing
        // a null licence on.
        Assert.True(LicenseVerifier.TryVerify(token, TestKeySpki, out var license));
        return license;
    }

    [Fact]
    public void ATokenSignedWithTheKeyIsAcceptedATamperedOneIsNot()
    {
        var token = Token(plan: "Standard");
        var license = Verified(token);
        Assert.Equal("Standard", license.Plan);
        Assert.True(AuthSession.Grants(license, Now));

        // The same signature over a payload that now claims Pro.
        var forged = B64(JsonSerializer.SerializeToUtf8Bytes(new { email = "ann@corp.example", plan = "Pro", status = "Active", exp = new DateTimeOffset(Now.AddDays(7)).ToUnixTimeSeconds() }));
        // Substring from the first dot keeps the Standard token's ".signature" part, so only the
        // payload differs. TryVerify must return false and leave the out licence null.
        Assert.False(LicenseVerifier.TryVerify(forged + token.Substring(token.IndexOf('.')), TestKeySpki, out var none));
        Assert.Null(none);
        // A string with no dot and no signature part is refused with false rather than an
        // exception.
        Assert.False(LicenseVerifier.TryVerify("not-a-token", TestKeySpki, out _));
    }

    [Theory]
    [InlineData("Active", -1, null, false)]      // token expired
    [InlineData("PastDue", 7, null, false)]
    [InlineData("Canceled", 7, null, false)]
    [InlineData("Trialing", 7, -1, false)]       // trial over
    [InlineData("Trialing", 7, 3, true)]
    public void OnlyAnUnexpiredActiveOrTrialingLicenceGrantsAccess(string status, int expDays, int? trialDays, bool access)
    {
        // When trialDays is null, the trialEnds claim is left out. Traced: ("Trialing", 7, -1) has
        // exp a week ahead but trialEnds a day back, so no access; ("Trialing", 7, 3) grants.
        // PastDue and Canceled refuse even with a week left.
        var license = Verified(Token(status, exp: Now.AddDays(expDays), trialEnds: trialDays == null ? null : Now.AddDays(trialDays.Value)));
        Assert.Equal(access, AuthSession.Grants(license, Now));
    }

    [Fact]
    public void ASessionWithoutATokenTheAppsKeyVerifiesGivesNoAccess()
    {
        try
        {
            // Signed, but not with the key the app holds; the stored plan and status count for nothing.
            AuthSession.Use(new AuthSessionData { Email = "ann@corp.example", Token = Token(), Plan = "Pro", Status = "Active", TokenExpiryUtc = Now.AddDays(7) });
            // Being signed in needs only stored session data, while access needs a licence that
            // verifies. Here the email is set, yet there is no access, no tier and no feature,
            // whatever Plan and Status say.
            Assert.True(AuthSession.IsSignedIn);
            Assert.False(AuthSession.HasActiveAccess);
            Assert.Null(AuthSession.CurrentTier);
            Assert.False(Entitlements.Has(Feature.RehearsalTiming));
            // TrySet checks the token with the app's key too, so a token from the test key is
            // refused.
            Assert.False(AuthSession.TrySet(Token(), "ann@corp.example", null));
        }
        finally
        {
            // Reset in finally so no session reaches later tests in the collection; after it, both
            // flags read false.
            AuthSession.Use(null);
        }
        Assert.False(AuthSession.IsSignedIn);
        Assert.False(AuthSession.HasActiveAccess);
    }

    [Fact]
    public async Task APasswordSignInTheServiceRefusesLeavesNoSession()
    {
        int port;
        // Binding port 0 lets the OS pick a free loopback port. The probe is stopped so
        // HttpListener can bind the same number.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        using var service = new HttpListener();
        // HttpListener prefixes must end with a slash.
        service.Prefixes.Add($"http://127.0.0.1:{port}/");
        service.Start();
        // The account service's stand-in: it refuses every sign-in.
        _ = Task.Run(async () =>
        {
            // Serves exactly one request, the sign-in. It answers status 401 with a JSON body
            // whose error field the client must hand back as result.Error.
            var context = await service.GetContextAsync();
            context.Response.StatusCode = 401;
            await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new { error = "Wrong password." }));
            context.Response.Close();
        });
        // Saved so finally can restore it. If the variable was unset, before is null, and
        // SetEnvironmentVariable with null removes it again.
        var before = Environment.GetEnvironmentVariable("SCRIPTASSIST_ACCOUNT_URL");
        Environment.SetEnvironmentVariable("SCRIPTASSIST_ACCOUNT_URL", $"http://127.0.0.1:{port}");
        try
        {
            // The account service is pointed at the local listener through the variable just
            // before this call. A refused sign-in must give Success false and leave no session
            // behind.
            var result = await AccountApi.LoginAsync("ann@corp.example", "secret");
            Assert.False(result.Success);
            Assert.Equal("Wrong password.", result.Error);
            Assert.False(AuthSession.IsSignedIn);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SCRIPTASSIST_ACCOUNT_URL", before);
        }
    }

    [Fact]
    public void TheTierComesFromThePlanAndATrialIsPro()
    {
        // The Standard plan with Active status gives "Standard", and a Trialing licence on the
        // Standard plan gives "Pro". PastDue has no access, so its tier is null.
        Assert.Equal("Standard", AuthSession.TierOf(Verified(Token(plan: "Standard")), Now));
        Assert.Equal("Pro", AuthSession.TierOf(Verified(Token("Trialing", plan: "Standard")), Now));
        Assert.Null(AuthSession.TierOf(Verified(Token("PastDue")), Now));
    }

    [Theory]
    [InlineData("Standard", true, false, false)]
    [InlineData("Pro", true, true, true)]
    public void EntitlementsFollowTheTier(string plan, bool timing, bool aiScript, bool byom)
    {
        // The verified licence is put in place as AuthSession.Use would with the app's own key.
        var license = typeof(AuthSession).GetField("_license", BindingFlags.NonPublic | BindingFlags.Static)!;
        try
        {
            // Writes the verified test licence straight into AuthSession's private static field,
            // skipping the key check, so Entitlements reads its tier from it.
            license.SetValue(null, Verified(Token(plan: plan)));
            // Per the inline data, Standard grants RehearsalTiming and AiAnnotation only; Pro adds
            // AiScriptGen and BringYourOwnAi.
            Assert.Equal(timing, Entitlements.Has(Feature.RehearsalTiming));
            Assert.Equal(timing, Entitlements.Has(Feature.AiAnnotation));
            Assert.Equal(aiScript, Entitlements.Has(Feature.AiScriptGen));
            Assert.Equal(byom, Entitlements.Has(Feature.BringYourOwnAi));
        }
        finally
        {
            // Cleared even when an assertion fails, so the granted licence cannot reach another
            // test.
            license.SetValue(null, null);
        }
    }

    // ---- the sign-in plan

    static SignInSignals Signals(bool policySso = false, PolicyStatus policy = PolicyStatus.NotPresent, string email = null, bool sso = false) =>
        new SignInSignals { PolicyConfiguresSso = policySso, Policy = policy, RememberedEmail = email, RememberedSso = sso };

    [Fact]
    public void TheFirstSceneFollowsTheSignals()
    {
        // With nothing remembered and no policy, the plan opens on Welcome; a remembered email
        // alone opens the password Form.
        Assert.Equal(SignInView.Welcome, SignInPlanner.Initial(Signals()).View);
        Assert.Equal(SignInView.Form, SignInPlanner.Initial(Signals(email: "ann@corp.example")).View);

        // A remembered email together with remembered SSO opens the Company view, continuing as
        // that email, with no email prompt and no policy note.
        var remembered = SignInPlanner.Initial(Signals(email: "ann@corp.example", sso: true));
        Assert.Equal((SignInView.Company, "ann@corp.example", false, false), (remembered.View, remembered.ContinueAs, remembered.AskEmail, remembered.ShowPolicyNote));

        // A loaded policy that configures SSO also opens Company, but with no one to continue as
        // and no email prompt.
        var policy = SignInPlanner.Initial(Signals(policySso: true, policy: PolicyStatus.Loaded));
        Assert.Equal((SignInView.Company, null, false), (policy.View, policy.ContinueAs, policy.AskEmail));

        // A policy refused for an insecure ACL still opens Company, but asks for the email and
        // shows the policy note.
        var broken = SignInPlanner.Initial(Signals(policy: PolicyStatus.RefusedInsecureAcl));
        Assert.Equal((SignInView.Company, true, true), (broken.View, broken.AskEmail, broken.ShowPolicyNote));
    }

    [Fact]
    public void DiscoveryRefinesThePlan()
    {
        var enforced = new AccountApi.SsoDiscovery { SsoAvailable = true, Enforced = true };
        // Refine takes the initial plan, the same signals and the discovery result. With SSO
        // available and enforced, it keeps Company and removes both the password and the offer of
        // another way.
        var company = SignInPlanner.Refine(SignInPlanner.Initial(Signals(email: "a@b.example", sso: true)), Signals(email: "a@b.example", sso: true), enforced);
        Assert.Equal((SignInView.Company, false, false), (company.View, company.PasswordAllowed, company.OfferAnotherWay));

        var none = new AccountApi.SsoDiscovery { SsoAvailable = false };
        // Discovery that finds no SSO turns a Company plan back into the Form, without an SSO
        // button.
        var dropped = SignInPlanner.Refine(SignInPlanner.Initial(Signals(sso: true)), Signals(sso: true), none);
        Assert.Equal((SignInView.Form, false), (dropped.View, dropped.ShowSsoButton));

        // An enforced SSO domain found from the Form keeps the Form, but disallows the password
        // and shows the SSO button.
        var form = SignInPlanner.Refine(SignInPlanner.Initial(Signals(email: "a@b.example")), Signals(email: "a@b.example"), enforced);
        Assert.Equal((SignInView.Form, false, true), (form.View, form.PasswordAllowed, form.ShowSsoButton));

        // An Enforced flag without SSO available does not lock out passwords.
        var stray = SignInPlanner.Refine(SignInPlanner.Initial(Signals(email: "a@b.example")), Signals(email: "a@b.example"), new AccountApi.SsoDiscovery { Enforced = true });
        Assert.Equal((true, false), (stray.PasswordAllowed, stray.ShowSsoButton));

        var welcome = SignInPlanner.Initial(Signals());
        // Welcome comes back as the same instance, so Refine leaves it untouched whatever
        // discovery says.
        Assert.Same(welcome, SignInPlanner.Refine(welcome, Signals(), enforced));
    }

    // ---- enterprise configuration

    /// <summary>A loaded machine policy; the registry loader needs Windows security identifiers, so its fields are set directly.</summary>
    static MachinePolicy Policy(params (string name, object value)[] fields)
    {
        // Status is set to Loaded first, then each named property is set by reflection, non-public
        // setters included. A misspelt name yields a null PropertyInfo and throws.
        var policy = new MachinePolicy();
        typeof(MachinePolicy).GetProperty(nameof(MachinePolicy.Status))!.SetValue(policy, PolicyStatus.Loaded);
        foreach (var (name, value) in fields)
            typeof(MachinePolicy).GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.SetValue(policy, value);
        return policy;
    }

    const string ClientId = "6f1c2a4e-1111-4c2b-9d3e-0a1b2c3d4e5f";

    [Fact]
    public void SsoConfigTakesPolicyOverDiscoveryAndRefusesAConflict()
    {
        var discovery = new AccountApi.SsoDiscovery
        {
            SsoAvailable = true, Provider = "entra", Authority = "https://login.microsoftonline.com/contoso/v2.0/", ClientId = ClientId,
            Scopes = "openid profile api://gateway/Apigw.Auth",
        };
        // With an empty loaded policy, every value comes from discovery. The trailing /v2.0/
        // segment is dropped from the authority to give MsalAuthority, and the space-separated
        // scope string splits into three scopes.
        var fromServer = EnterpriseConfig.ResolveSso(Policy(), discovery);
        Assert.Null(fromServer.Error);
        Assert.Equal("https://login.microsoftonline.com/contoso", fromServer.MsalAuthority);
        Assert.Equal(new[] { "openid", "profile", "api://gateway/Apigw.Auth" }, fromServer.Scopes);
        Assert.Equal(EnterpriseConfig.FromDiscover, fromServer.Sources["ClientId"]);

        // A policy client id in braces and upper case is the same GUID as discovery's, so there is
        // no conflict and its source is the registry. Policy scopes replace discovery's rather
        // than adding to them.
        var scopes = Policy(("SsoScopes", (IReadOnlyList<string>)new List<string> { "openid", "email" }), ("SsoClientId", "{" + ClientId.ToUpperInvariant() + "}"));
        var merged = EnterpriseConfig.ResolveSso(scopes, discovery);
        Assert.Null(merged.Error);
        Assert.Equal(new[] { "openid", "email" }, merged.Scopes);
        Assert.Equal(EnterpriseConfig.FromRegistry, merged.Sources["ClientId"]);

        // A policy authority that differs from discovery's is refused with a mismatch error
        // instead of either value being picked.
        var conflict = EnterpriseConfig.ResolveSso(Policy(("SsoAuthority", "https://login.microsoftonline.com/fabrikam")), discovery);
        Assert.Contains("mismatch", conflict.Error);

        // When the loader has marked the SSO policy invalid, its problem text becomes the error.
        var invalid = EnterpriseConfig.ResolveSso(Policy(("SsoInvalid", true), ("Problems", (IReadOnlyList<string>)new[] { "SsoAuthority must be an absolute https URL." })), discovery);
        Assert.Contains("SsoAuthority must be", invalid.Error);

        // Client ids must parse as GUIDs. Below, a discovery answer without an authority is
        // refused as missing authority.
        var notGuid = EnterpriseConfig.ResolveSso(Policy(), new AccountApi.SsoDiscovery { Authority = "https://login.microsoftonline.com/contoso", ClientId = "my-app" });
        Assert.Contains("GUID", notGuid.Error);
        Assert.Contains("missing authority", EnterpriseConfig.ResolveSso(Policy(), new AccountApi.SsoDiscovery { ClientId = ClientId }).Error);
    }

    [Fact]
    public void ByomConfigComesFromTheLicenceWithPolicyWinning()
    {
        // A licence with no byom claim gives no BYOM config at all (null).
        Assert.Null(EnterpriseConfig.ResolveByom(Policy(), Verified(Token()), null));

        var license = Verified(Token(aiProvider: "byom", byom: new { endpoint = "https://ai.corp.example/v1", protocol = "azureopenai", model = "gpt-corp", authMethod = "apikey" }));
        // The policy endpoint wins over the licence's, while model and protocol come from the
        // licence ("azureopenai" maps to AzureOpenAi). The callback that sets the API key is
        // recorded as the machine-file source. With the api-key auth method and a key present, the
        // config is valid.
        var byKey = EnterpriseConfig.ResolveByom(Policy(("AiEndpoint", "https://gw.corp.example/v1")), license, null, c => c.ApiKey = "k");
        Assert.Equal(("https://gw.corp.example/v1", ByomProtocol.AzureOpenAi, "gpt-corp"), (byKey.Endpoint, byKey.Protocol, byKey.Model));
        Assert.Equal((EnterpriseConfig.FromRegistry, EnterpriseConfig.FromLicense, EnterpriseConfig.FromMachineFile),
            (byKey.Sources["Endpoint"], byKey.Sources["Model"], byKey.Sources["ApiKey"]));
        Assert.True(byKey.IsValid);
        // The same licence with a callback that sets no key is not valid.
        Assert.False(EnterpriseConfig.ResolveByom(Policy(), license, null, c => { }).IsValid); // no key on this machine

        // Policy switches the auth method to Sso. Of the given SSO scopes, only the gateway one is
        // kept as GatewayScopes (openid is dropped), and no API key is needed for the config to be
        // valid.
        var sso = EnterpriseConfig.ResolveByom(Policy(("AiAuthMethod", (ByomAuthMethod?)ByomAuthMethod.Sso)), license, new[] { "openid", "api://gateway/.default" });
        Assert.Equal(new[] { "api://gateway/.default" }, sso.GatewayScopes);
        Assert.True(sso.IsValid);

        // An invalid AI policy makes the whole config invalid, with the loader's problem text in
        // InvalidReason, even though the licence and key are fine.
        var broken = EnterpriseConfig.ResolveByom(Policy(("AiInvalid", true), ("Problems", (IReadOnlyList<string>)new[] { "AiEndpoint must be a string value (REG_SZ)." })), license, null, c => c.ApiKey = "k");
        Assert.False(broken.IsValid);
        Assert.Contains("AiEndpoint", broken.InvalidReason);
    }
}
