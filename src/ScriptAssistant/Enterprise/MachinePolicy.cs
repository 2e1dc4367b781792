using System.IO;
using System.Security.AccessControl;
using Microsoft.Win32;
using ScriptAssistant.Ai;
using Utilities;

namespace ScriptAssistant.Enterprise;

/// <summary>
/// The LOCAL_MACHINE enterprise policy, read from <c>HKLM\SOFTWARE\Policies\ScriptAssist</c> through the 64-bit registry view.
/// It carries the SSO identity (provider, authority, client ID, scopes) and the non-secret AI settings, and wins over the license
/// field by field (see <see cref="EnterpriseConfig"/>). The key is trusted only when its owner and every writer are SYSTEM,
/// Administrators or TrustedInstaller, so a user can't re-point the app to their own tenant, client ID or endpoint.
/// No key -> <see cref="None"/> and the license alone drives enterprise config. The API key is not stored here.
/// </summary>
public sealed class MachinePolicy
{
    /// <summary>
    /// Read through the 64-bit view only, so a 32-bit process doesn't land in WOW6432Node.
    /// </summary>
    internal const string KeyPath = @"SOFTWARE\Policies\ScriptAssist";

    /// <summary>
    /// Generic rights bits can appear in raw ACEs without being mapped to specific registry rights,
    /// so they are checked directly.
    /// </summary>
    private const RegistryRights GenericWrite = (RegistryRights)0x40000000;
    private const RegistryRights GenericAll   = (RegistryRights)0x10000000;

    // Rights that write or change the registry key's content or permissions - either explicitly or through an "All access"
    // style grant.
    private const RegistryRights WriteTypeRights = RegistryRights.SetValue | RegistryRights.CreateSubKey | RegistryRights.CreateLink
        | RegistryRights.Delete | RegistryRights.ChangePermissions | RegistryRights.TakeOwnership | GenericWrite | GenericAll;

    // Well-known trusted principals: the machine account (SYSTEM), the local Administrators group, and NT SERVICE\TrustedInstaller
    // (the identity a privileged installer/modifier or Windows Update can act through).
    private static readonly System.Security.Principal.SecurityIdentifier SidSystem = new(System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
    private static readonly System.Security.Principal.SecurityIdentifier SidAdmins = new(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly System.Security.Principal.SecurityIdentifier SidTrustedInstaller =
        new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

    // Value names under the policy key.
    internal const string V_SsoProvider = "SsoProvider";
    internal const string V_SsoAuthority = "SsoAuthority";
    internal const string V_SsoClientId  = "SsoClientId";
    internal const string V_SsoScopes    = "SsoScopes";
    internal const string V_AiEndpoint   = "AiEndpoint";
    internal const string V_AiProtocol   = "AiProtocol";
    internal const string V_AiModel      = "AiModel";
    internal const string V_AiAuthMethod = "AiAuthMethod";
    internal const string V_AiApiKeyHeader = "AiApiKeyHeader";  // REG_SZ header name (non-secret). The API key itself is NOT here.

    public PolicyStatus Status { get; private set; }

    // The AI channel is carried as DISCRETE scalars (not a bundle blob) - under the HKLM-wins merge (see EnterpriseConfig) each
    // field is sourced from HKLM when set there. Non-secret: the auth method is `apikey`, `sso` or `iam`.
    public SsoProviderKind?       SsoProvider  { get; private set; }
    public string?                SsoAuthority { get; private set; }
    public string?                SsoClientId  { get; private set; }
    public IReadOnlyList<string>? SsoScopes    { get; private set; }
    public string?                AiEndpoint   { get; private set; }
    public ByomProtocol?          AiProtocol   { get; private set; }
    public string?                AiModel      { get; private set; }
    public ByomAuthMethod?        AiAuthMethod { get; private set; }
    public string?                AiApiKeyHeader { get; private set; }

    /// <summary>
    /// The SSO channel has a malformed or unsafe value. Those HKLM fields must not become live SSO identity, so
    /// <see cref="EnterpriseConfig"/> refuses SSO while this is set.
    /// </summary>
    public bool SsoInvalid { get; private set; }
    /// <summary>
    /// The BYOM/AI channel (discrete HKLM ScriptAssist values) has a present but unusable value - <see cref="EnterpriseConfig"/>
    /// reports it as the customer-AI config's invalid reason. A failed ACL check sets nothing here because the policy is dropped
    /// before its contents are interpreted.
    /// </summary>
    public bool AiInvalid { get; private set; }
    /// <summary>What was wrong with the configuration - for a friendly support message.</summary>
    public IReadOnlyList<string> Problems { get; private set; } = Array.Empty<string>();

    /// <summary>No LOCAL_MACHINE configuration - the license (or defaults/discovery) apply alone.</summary>
    public static readonly MachinePolicy None = new() { Status = PolicyStatus.NotPresent };

    /// <summary>Reads and validates the real LOCAL_MACHINE configuration. Never throws - a malformed / unsafe value comes back as a non-<see cref="PolicyStatus.Loaded"/> status.</summary>
    public static MachinePolicy Load() => Load(new WindowsRegistryPolicySource());

    internal static MachinePolicy Load(IPolicyKeySource source)
    {
        PolicyKeySnapshot? snap;
        // Any read failure, for example access denied, becomes an Error status rather than an
        // exception, keeping Load from throwing.
        try { snap = source.Read(); }
        catch (Exception ex) { return Fail(PolicyStatus.Error, "Couldn't read HKLM\\SOFTWARE\\Policies\\ScriptAssist: " + ex.Message); }
        // A missing key returns the shared None instance, which has no problems and NotPresent
        // status.
        if (snap is null) return None;                          // key absent: the license alone applies

        // A bad actor with write access could authorise their own AI/Entra identity, so such a policy is ignored rather than trusted.
        if (CheckAcl(snap) is { } aclProblem) return Fail(PolicyStatus.RefusedInsecureAcl, aclProblem);

        // The ACL check has passed by this point, so the key's contents can be interpreted.
        var p = new MachinePolicy { Status = PolicyStatus.Loaded };
        var problems = new List<string>();
        var ssoInvalid = false;
        var aiInvalid = false;
        // Snapshots from the registry source use a case-insensitive dictionary, so value names
        // match regardless of case.
        var v = snap.Values ?? new Dictionary<string, object>();

        // SSO/Entra: a bad value is dropped and reported as a problem.
        var provider = ReadString(v, V_SsoProvider, problems, ref ssoInvalid);
        if (provider is not null)
        {
            if (TryParseProvider(provider, out var parsed)) p.SsoProvider = parsed;
            else Bad(problems, ref ssoInvalid, V_SsoProvider, "must be 'entra' or 'oidc'");
        }
        p.SsoAuthority = ReadString(v, V_SsoAuthority, problems, ref ssoInvalid);
        // A bad authority stays set on the policy but marks SSO invalid, and ResolveSso then
        // refuses the whole SSO config.
        if (p.SsoAuthority is not null && !IsHttpsUrl(p.SsoAuthority)) Bad(problems, ref ssoInvalid, V_SsoAuthority, "must be an absolute https URL");
        p.SsoClientId  = ReadString(v, V_SsoClientId, problems, ref ssoInvalid);
        // Present but the wrong type (e.g. a DWORD) isn't silently ignored - that would drop the admin's explicit scope list and
        // fall back to a default without a trace. Report it; absent or empty scopes mean "not set".
        if (v.TryGetValue(V_SsoScopes, out var rawScopes) && rawScopes is not null)
        {
            // Parse takes both a REG_SZ string and a REG_MULTI_SZ string array. Any other type
            // comes back as null and is reported.
            var parsed = ScriptAssistant.Enterprise.SsoScopes.Parse(rawScopes);
            if (parsed is null) Bad(problems, ref ssoInvalid, V_SsoScopes, "must be REG_SZ (space-separated) or REG_MULTI_SZ");
            else if (parsed.Count > 0) p.SsoScopes = parsed;
        }

        // AI/BYOM: discrete HKLM scalars. An absent value falls back through license -> default (not an error), but a
        // PRESENT-but-unusable one is recorded as a problem - a non-string value (e.g. a DWORD) OR a syntactically invalid string
        // (e.g. AiEndpoint "not-a-url") - and surfaces via EnterpriseConfig + the enterprise AI status reason.
        p.AiEndpoint = ReadString(v, V_AiEndpoint, problems, ref aiInvalid);
        // Unlike the SSO authority, an invalid endpoint here only marks AI invalid. ResolveByom
        // ignores this value while the policy is flagged invalid.
        if (p.AiEndpoint is not null && !IsAllowedEndpoint(p.AiEndpoint)) Bad(problems, ref aiInvalid, V_AiEndpoint, "must be an absolute https URL (http is allowed only for localhost)");
        var protocol = ReadString(v, V_AiProtocol, problems, ref aiInvalid);
        if (protocol is not null) { if (TryParseProtocol(protocol, out var parsed)) p.AiProtocol = parsed; else Bad(problems, ref aiInvalid, V_AiProtocol, "must be 'openai' or 'azureopenai'"); }
        p.AiModel    = ReadString(v, V_AiModel, problems, ref aiInvalid);
        var method   = ReadString(v, V_AiAuthMethod, problems, ref aiInvalid);
        if (method is not null) { if (TryParseAuthMethod(method, out var parsed)) p.AiAuthMethod = parsed; else Bad(problems, ref aiInvalid, V_AiAuthMethod, "must be 'apikey', 'sso' or 'iam'"); }
        p.AiApiKeyHeader = ReadString(v, V_AiApiKeyHeader, problems, ref aiInvalid);

        p.SsoInvalid = ssoInvalid; p.AiInvalid = aiInvalid; p.Problems = problems;
        return p;
    }

    private static MachinePolicy Fail(PolicyStatus status, string problem)
    {
        // Logging is best-effort; a logger failure must not break Load's promise never to throw.
        try { Logger.Default.Write("Machine policy ignored (" + status + "): " + problem); } catch { }
        return new MachinePolicy { Status = status, Problems = new[] { problem } };
    }

    private static void Bad(List<string> problems, ref bool flag, string name, string why) { flag = true; problems.Add(name + " " + why + "."); }

    // Accepts a REG_SZ (string). Present-but-wrong-type (e.g. a DWORD) is reported as a problem; an empty or whitespace-only string
    // is treated as absent (not an error), but a non-string is NEVER silently read as "" - that masked an admin misconfiguration.
    private static string? ReadString(IReadOnlyDictionary<string, object> v, string name, List<string> problems, ref bool flag)
    {
        if (!v.TryGetValue(name, out var o) || o is null) return null;
        // Whitespace-only counts as absent, and kept values are trimmed, so callers never see
        // padding.
        if (o is string s) return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        Bad(problems, ref flag, name, "must be a string value (REG_SZ)");
        return null;
    }

    /// <summary>Machine-written configuration trusts only SYSTEM, local Administrators, and TrustedInstaller as owner/writers.</summary>
    internal static bool IsPrivileged(System.Security.Principal.SecurityIdentifier? sid) =>
        sid is not null && (sid.Equals(SidSystem) || sid.Equals(SidAdmins) || sid.Equals(SidTrustedInstaller));

    // Returns null when the key's ACL is safe; otherwise a short, support-friendly reason (used as the `problem` in Fail()).
    // Pure (plain owner SID + access rules in, reason out) so it's unit-testable with synthetic rules, no registry needed.
    internal static string? CheckAcl(PolicyKeySnapshot snap)
    {
        // An unknown owner is refused, not assumed safe.
        if (snap.Owner is null) return "its owner could not be determined.";
        if (!IsPrivileged(snap.Owner)) return "it is owned by " + Describe(snap.Owner) + "; it must be owned by SYSTEM or Administrators.";
        foreach (var r in snap.Rules ?? Array.Empty<PolicyAclRule>())
        {
            // Deny rules are skipped because they only remove access, and inherit-only rules are
            // skipped because they don't apply to this key itself.
            if (r.Type != System.Security.AccessControl.AccessControlType.Allow || r.InheritOnly) continue;
            if ((r.Rights & WriteTypeRights) == 0) continue;            // only write-class rights matter
            // The first unprivileged writer found rejects the whole key, even if every other rule
            // is fine.
            if (!IsPrivileged(r.Identity)) return Describe(r.Identity) + " can modify it; only SYSTEM and Administrators may have write access.";
        }
        return null;
    }

    private static string Describe(System.Security.Principal.SecurityIdentifier? sid)
    {
        if (sid is null) return "an unknown identity";
        // SID-to-name translation can fail, for example for an orphaned SID, so the raw SID string
        // is used instead.
        try { return sid.Translate(typeof(System.Security.Principal.NTAccount)).Value + " (" + sid.Value + ")"; }
        catch { return sid.Value; }
    }

    private static bool IsHttpsUrl(string s) => System.Uri.TryCreate(s, System.UriKind.Absolute, out var u) && u.Scheme == System.Uri.UriSchemeHttps;

    /// <summary><c>https://</c> anywhere, or <c>http://</c> only to a loopback host (a local/dev gateway).</summary>
    internal static bool IsAllowedEndpoint(string s) =>
        System.Uri.TryCreate(s, System.UriKind.Absolute, out var u) &&
        (u.Scheme == System.Uri.UriSchemeHttps || (u.Scheme == System.Uri.UriSchemeHttp && u.IsLoopback));

    // ----- DTO parsing ---------------------------------------------------------------------------

    internal static bool TryParseProtocol(string? s, out ByomProtocol p)
    {
        // Unknown input returns false but still sets OpenAi, the same value ResolveByom uses as
        // its default.
        switch ((s ?? "").Trim().ToLowerInvariant()) { case "openai": p = ByomProtocol.OpenAi; return true; case "azureopenai": p = ByomProtocol.AzureOpenAi; return true; default: p = ByomProtocol.OpenAi; return false; }
    }
    internal static bool TryParseProvider(string? s, out SsoProviderKind k)
    {
        // Unknown input returns false and sets the out value to Entra.
        switch ((s ?? "").Trim().ToLowerInvariant()) { case "entra": k = SsoProviderKind.Entra; return true; case "oidc": k = SsoProviderKind.Oidc; return true; default: k = SsoProviderKind.Entra; return false; }
    }
    // Shared name->auth parse: the HKLM registry policy, discovery flows.
    internal static bool TryParseAuthMethod(string? s, out ByomAuthMethod m)
    {
        // Unknown input returns false and sets the out value to ApiKey.
        switch ((s ?? "").Trim().ToLowerInvariant()) { case "apikey": m = ByomAuthMethod.ApiKey; return true; case "sso": m = ByomAuthMethod.Sso; return true; case "iam": m = ByomAuthMethod.Iam; return true; default: m = ByomAuthMethod.ApiKey; return false; }
    }
}

/// <summary>One access rule of the policy key, reduced to what the ACL check needs.</summary>
internal sealed class PolicyAclRule
{
    public System.Security.Principal.SecurityIdentifier? Identity { get; set; }
    public RegistryRights Rights { get; set; }
    public System.Security.AccessControl.AccessControlType Type { get; set; }
    /// <summary>
    /// Inherit-only rules apply only to child keys, so the ACL check ignores them.
    /// </summary>
    public bool InheritOnly { get; set; }
}

/// <summary>The policy key's values, owner and access rules as read from the registry.</summary>
internal sealed class PolicyKeySnapshot
{
    public System.Security.Principal.SecurityIdentifier? Owner { get; set; }
    public IReadOnlyDictionary<string, object> Values { get; set; } = new Dictionary<string, object>();
    public IReadOnlyList<PolicyAclRule> Rules { get; set; } = Array.Empty<PolicyAclRule>();
}

/// <summary>Reads the policy key through the 64-bit registry view, whatever the process's bitness.</summary>
internal sealed class WindowsRegistryPolicySource : IPolicyKeySource
{
    private readonly RegistryHive _hive;
    private readonly string _path;

    public WindowsRegistryPolicySource() : this(RegistryHive.LocalMachine, MachinePolicy.KeyPath) { }

    internal WindowsRegistryPolicySource(RegistryHive hive, string path)
    {
        _hive = hive;
        _path = path;
    }

    public PolicyKeySnapshot? Read()
    {
        using var baseKey = RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(_path, false);
        if (key is null) return null;

        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in key.GetValueNames())
        {
            var kind = key.GetValueKind(name);
            // Environment names are kept unexpanded, so a REG_EXPAND_SZ value is read as its
            // literal text.
            var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // A non-string value is kept as its kind, so the reader reports it as the wrong type.
            values[name] = kind is RegistryValueKind.String or RegistryValueKind.ExpandString or RegistryValueKind.MultiString ? value! : kind;
        }

        var security = key.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
        // Inherited rules are included because inherited write access changes the key just as
        // well. Identities are asked for as SIDs so none need translating.
        var rules = security.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier))
            .Cast<RegistryAccessRule>()
            .Select(r => new PolicyAclRule
            {
                Identity = r.IdentityReference as System.Security.Principal.SecurityIdentifier,
                Rights = r.RegistryRights,
                Type = r.AccessControlType,
                InheritOnly = (r.PropagationFlags & PropagationFlags.InheritOnly) != 0,
            })
            .ToList();

        return new PolicyKeySnapshot
        {
            Values = values,
            Owner = security.GetOwner(typeof(System.Security.Principal.SecurityIdentifier)) as System.Security.Principal.SecurityIdentifier,
            Rules = rules,
        };
    }
}

/// <summary>Whether a LOCAL_MACHINE configuration is present and usable.</summary>
public enum PolicyStatus
{
    /// <summary>No such key present under LOCAL_MACHINE.</summary>
    NotPresent,
    /// <summary>Present and read.</summary>
    Loaded,
    /// <summary>Present but the key's ACL lets a non-admin account modify it (an attacker could authorise their own AI/SSO identity) - ignored.</summary>
    RefusedInsecureAcl,
    /// <summary>The policy key could not be read at all - e.g. the signed-in user lacks permission. The policy is not used.</summary>
    Error,
}
