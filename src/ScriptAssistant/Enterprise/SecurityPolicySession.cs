using System.Text.Json;
using ScriptAssistant.Account.Auth;

namespace ScriptAssistant.Enterprise;

/// <summary>Metadata for a machine-policy session.</summary>
public sealed class SsoSessionInfo
{
    /// <summary>
    /// These are the persisted session fields, and each JSON name follows its property name, so
    /// renaming a property drops that value from sessions already stored.
    /// </summary>
    [System.Text.Json.Serialization.JsonInclude]
    public string? Provider { get; set; }
    [System.Text.Json.Serialization.JsonInclude]
    public string? Authority { get; set; }
    [System.Text.Json.Serialization.JsonInclude]
    public string? ClientId { get; set; }
    [System.Text.Json.Serialization.JsonInclude]
    public List<string>? Scopes { get; set; }
    [System.Text.Json.Serialization.JsonInclude]
    public string? AccountId { get; set; }
    /// <summary>
    /// Provider text matches "Oidc" case-insensitively, and null, empty or any other text gives
    /// Entra. Null Scopes become an empty list, so callers never see a null scope list.
    /// </summary>
    internal SsoClientConfig ToClientConfig() => new()
    {
        Provider = string.Equals(Provider, SsoProviderKind.Oidc.ToString(), StringComparison.OrdinalIgnoreCase) ? SsoProviderKind.Oidc : SsoProviderKind.Entra,
        Authority = Authority, ClientId = ClientId, Scopes = Scopes ?? new()
    };
}

internal sealed class SsoSignInResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? IdToken { get; set; }
    public string? Username { get; set; }
    public string? AccountId { get; set; }
}

/// <summary>
/// Interactive and silent sign-in are blocked by a configuration that became unsafe. The carrier preserves the original
/// silent failure so an unexpected-UI block is never converted into token-cache interaction.
/// </summary>
public sealed class SsoReauthRequiredException : Exception
{
    public SsoReauthRequiredException(string message) : base(message) { }
    public SsoReauthRequiredException(string message, Exception inner) : base(message, inner) { }
}
