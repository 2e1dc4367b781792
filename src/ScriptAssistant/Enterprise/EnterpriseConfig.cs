using ScriptAssistant.Account;
using ScriptAssistant.Account.Auth;
using ScriptAssistant.Ai;

namespace ScriptAssistant.Enterprise;

/// <summary>
/// Merges the enterprise configuration sources into the final <see cref="ByomConfig"/> and <see cref="SsoClientConfig"/>
/// the apps use. The policy (registry) always wins field by field, falling back to the license (<see cref="VerifiedLicense"/>
/// <c>byom_*</c> claims) or the server's discovery response, falling back to defaults - so each admin channel works on its own
/// or combined. <see cref="SsoClientConfig.Sources"/> records exactly where each value came from, for diagnostics.
/// </summary>
internal static class EnterpriseConfig
{
    /// <summary>
    /// Source tags stored in ByomConfig.Sources and SsoClientConfig.Sources, so diagnostics can
    /// show where each value came from.
    /// </summary>
    internal const string FromRegistry = "registry";
    internal const string FromLicense = "license";
    internal const string FromDiscover = "server";
    internal const string FromDefault = "default";
    internal const string FromMachineFile = "byom.json";            // the LOCAL_MACHINE secret file

    // ----- BYOM -----------------------------------------------------------------------------------

    /// <param name="ssoScopes">The license's SSO scopes - used as the `byom:sso` Gateway scopes when SSO is the auth method.</param>
    /// <param name="applyMachineSecret">Loads the LOCAL_MACHINE secret file into the config (injected so this stays testable);
    /// defaults to <see cref="ByomConfig.ApplyMachineSecret"/>.</param>
    public static ByomConfig? ResolveByom(MachinePolicy? policy, VerifiedLicense? lic, IReadOnlyList<string>? ssoScopes,
        Action<ByomConfig>? applyMachineSecret = null)
    {
        // Only a license whose AiProvider is "byom" (any case) yields a config; no license or any
        // other provider gives null, and policy AI values are then never used.
        if (lic is null || !string.Equals(lic.AiProvider, "byom", StringComparison.OrdinalIgnoreCase)) return null;
        policy ??= MachinePolicy.None;
        // Only a Loaded policy contributes fields; NotPresent, RefusedInsecureAcl and Error
        // statuses all fall back to the license and defaults.
        var fromPolicy = policy.Status == PolicyStatus.Loaded;

        var c = new ByomConfig();
        // Endpoint: policy (registry, applied only when set and sane) over the license. A policy value that's present but invalid
        // is ignored here, the license flows through, and `Problems` still reports it.
        c.Endpoint = Pick(fromPolicy ? policy.AiEndpoint : null, lic.ByomEndpoint, c, nameof(ByomConfig.Endpoint));
        // Each field is decided separately: policy, then license, then default. A policy with only
        // AiProtocol still takes endpoint and model from the license.
        if (fromPolicy && policy.AiProtocol is { } protoPolicy) { c.Protocol = protoPolicy; c.Sources[nameof(ByomConfig.Protocol)] = FromRegistry; }
        else if (MachinePolicy.TryParseProtocol(lic.ByomProtocol, out var protoLic)) { c.Protocol = protoLic; c.Sources[nameof(ByomConfig.Protocol)] = FromLicense; }
        else { c.Protocol = ByomProtocol.OpenAi; c.Sources[nameof(ByomConfig.Protocol)] = FromDefault; }

        // Pick trims a license value and records "unset" when neither side has one; a null policy
        // value here may also mean it was present but invalid.
        c.Model = Pick(fromPolicy ? policy.AiModel : null, lic.ByomModel, c, nameof(ByomConfig.Model));

        if (fromPolicy && policy.AiAuthMethod is { } authPolicy) { c.AuthMethod = authPolicy; c.Sources[nameof(ByomConfig.AuthMethod)] = FromRegistry; }
        else if (MachinePolicy.TryParseAuthMethod(lic.ByomAuthMethod, out var authLic)) { c.AuthMethod = authLic; c.Sources[nameof(ByomConfig.AuthMethod)] = FromLicense; }
        else { c.AuthMethod = ByomAuthMethod.ApiKey; c.Sources[nameof(ByomConfig.AuthMethod)] = FromDefault; }

        // The auth method has to be settled before this branch because it decides whether a key
        // file is read at all. Sso and Iam never load the machine secret.
        if (c.AuthMethod == ByomAuthMethod.ApiKey)
        {
            // The API key is an enterprise credential: it comes from the LOCAL_MACHINE secret file only - never a per-user
            // secret - and the (non-secret) header name from policy/license. Overridable so the ACL check is testable.
            (applyMachineSecret ?? (cfg => cfg.ApplyMachineSecret()))(c);
            // Sources are tagged only when the secret loader actually set a value, so an empty or
            // missing file leaves these fields unrecorded.
            if (!string.IsNullOrEmpty(c.ApiKey)) c.Sources[nameof(ByomConfig.ApiKey)] = FromMachineFile;
            if (!string.IsNullOrEmpty(c.ApiKeyHeaderName)) c.Sources[nameof(ByomConfig.ApiKeyHeaderName)] = FromMachineFile;
            // A policy header name replaces whatever the secret file supplied, so this assignment
            // must stay after the secret load.
            if (fromPolicy && policy.AiApiKeyHeader is not null) { c.ApiKeyHeaderName = policy.AiApiKeyHeader; c.Sources[nameof(ByomConfig.ApiKeyHeaderName)] = FromRegistry; }
        }
        else if (c.AuthMethod == ByomAuthMethod.Sso)
        {
            // SSO has no key - the apps scope the API-resource leg of the id token (`byom:sso`) to the resource scope(s) the admin
            // allow-listed for the guardrail.
            var apiScopes = SsoScopes.ResourceScopes(ssoScopes);
            // An empty resource-scope list leaves GatewayScopes untouched and records no source
            // for it.
            if (apiScopes.Count > 0) { c.GatewayScopes = apiScopes; c.Sources[nameof(ByomConfig.GatewayScopes)] = "sso-scopes"; }
        }

        // An invalid AI policy still returns a config built from the usable fields; InvalidReason
        // carries every policy problem, including SSO ones, joined into one message.
        if (fromPolicy && policy.AiInvalid)
            c.InvalidReason = "the machine policy has invalid AI settings: " + string.Join(" ", policy.Problems);
        return c;
    }

    // ----- SSO ------------------------------------------------------------------------------------

    /// <summary>
    /// Merges machine policy with the authority's unauthenticated <c>GET /auth/sso-config</c> discovery response.
    /// Policy wins over discovery; code defaults are scopes only.
    /// </summary>
    public static SsoClientConfig ResolveSso(MachinePolicy? policy, AccountApi.SsoDiscovery? server)
    {
        // A null policy acts like an absent key, so discovery alone drives SSO.
        policy ??= MachinePolicy.None;
        var fromPolicy = policy.Status == PolicyStatus.Loaded;
        var c = new SsoClientConfig();

        // Any invalid SSO value rejects the whole SSO config rather than mixing good policy fields
        // with discovery. Invalid AI values alone do not block SSO.
        if (fromPolicy && policy.SsoInvalid)
        {
            c.Error = "Your computer's ScriptAssist sign-in policy is invalid: " + string.Join(" ", policy.Problems) + " Contact your IT administrator.";
            return c;
        }

        var regAuthority = fromPolicy ? policy.SsoAuthority : null;
        // Discovery strings are trimmed and blank ones become null, so a "" from the server counts
        // as not set.
        var srvAuthority = Blank(server?.Authority);
        var regClientId = fromPolicy ? policy.SsoClientId : null;
        var srvClientId = Blank(server?.ClientId);

        // Provider: explicit machine policy, otherwise the server's reported protocol, otherwise a conservative URL inference.
        if (fromPolicy && policy.SsoProvider is { } provPolicy) { c.Provider = provPolicy; c.Sources[nameof(SsoClientConfig.Provider)] = FromRegistry; }
        else if (MachinePolicy.TryParseProvider(server?.Provider, out var provServer)) { c.Provider = provServer; c.Sources[nameof(SsoClientConfig.Provider)] = FromDiscover; }
        else { c.Provider = InferProvider(regAuthority ?? srvAuthority); c.Sources[nameof(SsoClientConfig.Provider)] = "inferred"; }

        // Authority and client ID: policy over discovery; when both are set they must agree.
        if (regAuthority is not null && srvAuthority is not null && !SameAuthority(regAuthority, srvAuthority, c.Provider))
            return Mismatch(c, "authority", regAuthority, srvAuthority);
        // Client IDs that both parse as GUIDs are compared as GUIDs, so braces or letter case
        // don't cause a mismatch. Other IDs are compared trimmed and case-insensitively.
        if (regClientId is not null && srvClientId is not null && !SameClientId(regClientId, srvClientId))
            return Mismatch(c, "client ID", regClientId, srvClientId);

        // This is reached only when the two sources agree or one is missing, so policy winning
        // here can never hide a conflicting server value.
        c.Authority = regAuthority ?? srvAuthority;
        c.Sources[nameof(SsoClientConfig.Authority)] = regAuthority is not null ? FromRegistry
            : srvAuthority is not null ? FromDiscover : "unset";
        c.ClientId = regClientId ?? srvClientId;
        c.Sources[nameof(SsoClientConfig.ClientId)] = regClientId is not null ? FromRegistry
            : srvClientId is not null ? FromDiscover : "unset";

        // Scopes may always come from discovery; no scopes keeps the ordinary OIDC code defaults.
        if (fromPolicy && policy.SsoScopes is { Count: > 0 })
        {
            // Policy scopes apply only when non-empty; the loader already turns an empty list into
            // null.
            c.Scopes = policy.SsoScopes; c.Sources[nameof(SsoClientConfig.Scopes)] = FromRegistry;
        }
        else if (SsoScopes.Parse(Blank(server?.Scopes) ?? "") is { Count: > 0 } srvScopes)
        {
            c.Scopes = srvScopes; c.Sources[nameof(SsoClientConfig.Scopes)] = FromDiscover;
        }
        else { c.Scopes = SsoScopes.Defaults; c.Sources[nameof(SsoClientConfig.Scopes)] = FromDefault; }

        // Scopes always have a value by this point, but a missing authority or client ID still
        // leaves SSO unusable. When both are missing, only the authority is named.
        if (c.Authority is null || c.ClientId is null)
        {
            c.Error = "Single sign-on isn't fully configured for your organization (missing " + (c.Authority is null ? "authority" : "client ID") + "). Contact your IT administrator.";
            return c;
        }

        // Entra-only diagnostics: these checks do not make the same assumptions for generic providers.
        if (c.Provider == SsoProviderKind.Entra)
        {
            // Names the source of the client ID in the message so the admin knows where to fix it:
            // the registry, or otherwise the server account.
            var source = c.Sources[nameof(SsoClientConfig.ClientId)] == FromRegistry ? "this computer's policy" : "your organization's ScriptAssist account";
            // Entra client IDs must be GUIDs. Generic OIDC providers may use any string, so this
            // check runs only for Entra.
            if (!Guid.TryParse(c.ClientId, out _))
            {
                c.Error = $"The SSO client ID from {source} isn't valid for Microsoft Entra ID (it must be the app registration's Application (client) ID, a GUID). Contact your IT administrator.";
                return c;
            }
            if (SsoScopes.ValidateForEntra(c.Scopes) is { } reason)
            {
                c.Error = $"The SSO scope list ({c.Sources[nameof(SsoClientConfig.Scopes)]}) {reason}. Contact your IT administrator.";
                return c;
            }
        }
        return c;
    }

    /// <summary>Conservative provider hint for a known Entra endpoint; any other authority is treated as generic OIDC.</summary>
    internal static SsoProviderKind InferProvider(string? authority)
    {
        // A missing or unparseable authority falls back to Entra, the same default as the parse
        // helpers, not to Oidc.
        if (!Uri.TryCreate(authority ?? "", UriKind.Absolute, out var origin)) return SsoProviderKind.Entra;
        var host = origin.Host.ToLowerInvariant();
        // Exact host matches for the public, US government and two China clouds, plus any CIAM
        // subdomain; everything else is treated as generic OIDC.
        var entra = host is "login.microsoftonline.com" or "login.microsoftonline.us" or "login.chinacloudapi.cn"
            or "login.partner.microsoftonline.cn" || host.EndsWith(".ciamlogin.com");
        return entra ? SsoProviderKind.Entra : SsoProviderKind.Oidc;
    }
    // Compare two authorities the way MSAL sees them (MSAL strips a trailing /v2.0 for an Entra v2 endpoint) - case-insensitively.
    // We compare on the URL (not the hostname alone) because one org's app registration works on both login.microsoftonline.com
    // and a regional Azure Government/China host, so the hostname can match while the registration really differs.
    internal static bool SameAuthority(string a, string b, SsoProviderKind provider) =>
        string.Equals(ToMsalAuthority(a, provider), ToMsalAuthority(b, provider), StringComparison.OrdinalIgnoreCase);

    /// <summary>The authority as MSAL will use it: an Entra value gets its v2.0 suffix (and trailing slash) stripped.</summary>
    internal static string? ToMsalAuthority(string? authority, SsoProviderKind provider)
    {
        if (authority is null) return null;
        var a = authority.Trim().TrimEnd('/');
        if (provider == SsoProviderKind.Entra && a.EndsWith("/v2.0", StringComparison.OrdinalIgnoreCase)) a = a[..^"/v2.0".Length];
        return a;
    }
    private static bool SameClientId(string a, string b) =>
        Guid.TryParse(a, out var ga) && Guid.TryParse(b, out var gb) ? ga == gb : string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    private static SsoClientConfig Mismatch(SsoClientConfig cfg, string what, string registry, string server)
    {
        cfg.Error = $"SSO configuration mismatch: this computer's policy sets the {what} to '{registry}', but your " +
                    $"organization's ScriptAssist account expects '{server}'. Contact your IT administrator.";
        return cfg;
    }

    private static string? Pick(string? registry, string? license, ByomConfig cfg, string field)
    {
        // A non-null policy value always wins. The loader already trimmed it and dropped blanks,
        // so it is not run through Blank again.
        if (registry is not null) { cfg.Sources[field] = FromRegistry; return registry; }
        var lic = Blank(license);
        cfg.Sources[field] = lic is not null ? FromLicense : "unset";
        return lic;
    }

    // Missing or whitespace-only becomes null; any other value is trimmed.
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
