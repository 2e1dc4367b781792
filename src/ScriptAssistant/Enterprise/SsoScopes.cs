using ScriptAssistant.Account;

namespace ScriptAssistant.Enterprise;

/// <summary>
/// Parsing + validation of a ScriptAssistant SSO scope list, shared by <see cref="EnterpriseConfig"/> and
/// <see cref="MachinePolicy"/> so the two can't drift.
/// </summary>
public static class SsoScopes
{
    // The defaults are the OIDC protocol scopes only.
    public static IReadOnlyList<string> Defaults => Oidc; // openid profile email offline_access; resource scopes are explicit
    private const string DefaultResource = "https://graph.microsoft.com";

    /// <summary>The OpenID Connect protocol portion of a received token — universal across every provider.</summary>
    public static readonly IReadOnlyList<string> Oidc = new[] { "openid", "profile", "email", "offline_access" };
    public static bool IsOidc(string scope) => Oidc.Contains(scope, StringComparer.OrdinalIgnoreCase);

    /// <summary>Splits a scope spec into individual entries (space/tab/newline separated; a spec may also be a sequence).</summary>
    public static List<string>? Parse(object? raw)
    {
        // A string array is tested before the general sequence case. Any other type gives null,
        // meaning the registry type was wrong.
        IEnumerable<string> chunks = raw switch { string s => new[] { s }, string[] a => a, IEnumerable<string> e => e, _ => null! };
        if (chunks is null) return null; // wrong registry type - caller reports it, so the admin's list isn't silently dropped
        var acc = new List<string>();
        foreach (var chunk in chunks)
            foreach (var t in (chunk ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                if (!acc.Contains(t, StringComparer.OrdinalIgnoreCase)) acc.Add(t);
        return acc;
    }

    /// <summary>The resource a ScriptAssistant API scope POINTS AT - everything before its LAST slash (<c>…/Apigw.Auth</c> → <c>…</c>).</summary>
    public static string ResourceOf(string scope)
    {
        var i = scope.LastIndexOf('/');
        return i <= 0 ? DefaultResource : scope.Substring(0, i);
    }

    /// <summary>The resource-scoped entries of a spec: everything that is not part of the OIDC protocol.</summary>
    public static List<string> ResourceScopes(IEnumerable<string>? scopes) => (scopes ?? Enumerable.Empty<string>()).Where(s => !IsOidc(s)).ToList();

    /// <summary>
    /// Why this scope list cannot be acquired together against an Entra tenant, or null when it can.
    /// A token request may name only ONE resource, and Entra will not mix a <c>/.default</c> scope with individual scopes
    /// of the same resource.
    /// </summary>
    public static string? ValidateForEntra(IReadOnlyList<string>? scopes)
    {
        var resourceScopes = ResourceScopes(scopes);
        var destinations = resourceScopes.Select(ResourceOf).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (destinations.Count > 1)
            return "may name only one resource besides the OpenID Connect scopes (found: " + string.Join(", ", destinations) + ")";
        // A /.default scope may only appear alone. Since the check above already left just one
        // resource, any second scope here belongs to that same resource.
        if (resourceScopes.Count > 1 && resourceScopes.Any(s => s.EndsWith("/.default", StringComparison.OrdinalIgnoreCase)))
            return "can't combine a resource's /.default scope with its individual scopes";
        return null;
    }
}
