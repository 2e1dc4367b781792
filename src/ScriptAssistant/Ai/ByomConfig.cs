using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json.Serialization;
using Utilities;

namespace ScriptAssistant.Ai
{
    /// <summary>
    /// Bring-your-own-model configuration: which endpoint, what protocol, what auth. Each resolved
    /// value is tagged with the authority that supplied it. Auth is independent of the endpoint:
    /// API key or SSO/OIDC bearer.
    /// </summary>
    public sealed class ByomConfig
    {
        /// <summary>Stamps each resolved value with the authority that supplied it.</summary>
        [JsonIgnore]
        public IDictionary<string, string> Sources { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The enums are read as names in JSON (for example "Sso"), not as numbers.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ByomProtocol Protocol { get; set; }

        public string Endpoint { get; set; }

        public string Model { get; set; }

        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ByomAuthMethod AuthMethod { get; set; }

        public string ApiKeyHeaderName { get; set; }

        /// <summary>
        /// Serialized with the rest, which is how ApplyMachineSecret reads it from byom.json.
        /// </summary>
        public string ApiKey { get; set; }

        /// <summary>OAuth2 scopes OIDC auth requests (e.g. <c>["api://app-gateway-id/.default"]</c>).</summary>
        [JsonIgnore]
        public IReadOnlyList<string> GatewayScopes { get; set; }

        [JsonIgnore]
        public string InvalidReason { get; set; }

        /// <summary>True only when the config is resolved and valid. Fail-closed: a <c>false</c> here
        /// means AI is unavailable (never a public fallback).</summary>
        public bool IsValid =>
            InvalidReason == null
            && !string.IsNullOrWhiteSpace(Endpoint)
            && !string.IsNullOrWhiteSpace(Model)
            && (AuthMethod != ByomAuthMethod.ApiKey || !string.IsNullOrWhiteSpace(ApiKey))
            // OIDC without a gateway scope can't be acquired against a real gateway — refuse here.
            && (AuthMethod != ByomAuthMethod.Sso || (GatewayScopes != null && GatewayScopes.Count > 0));

        public string Describe()
        {
            // A field with no recorded source is shown as "unset". The API key is never included
            // in the output.
            string Src(string field) => Sources.TryGetValue(field, out var s) ? s : "unset";
            string scopes = GatewayScopes == null ? "" : $", scopes={string.Join(" ", GatewayScopes)} ({Src("GatewayScopes")})";
            return $"endpoint={Endpoint} ({Src("Endpoint")}), protocol={Protocol} ({Src("Protocol")}), " +
                   $"model={Model} ({Src("Model")}), auth={AuthMethod} ({Src("AuthMethod")}){scopes}" +
                   (InvalidReason != null ? "; INVALID: " + InvalidReason : "");
        }

        /// <summary>Set once at startup (before the script pipeline runs); read-only thereafter.</summary>
        public static ByomConfig Current { get; set; }

        /// <summary>
        /// Merge the machine-wide secret tier (<c>%ProgramData%\ScriptAssist\byom.json</c>) over this
        /// config: the API key, and its header name when set. The API key is never logged.
        /// </summary>
        public void ApplyMachineSecret()
        {
            // Best-effort.
            try
            {
                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "ScriptAssist", "byom.json");
                // No machine file means the key keeps whatever value it already has.
                if (!File.Exists(path)) return;
                // The file must carry a restricted ACL before its key is used
                // (CommonApplicationData is accessible to Users by default).
                if (!IsAclRestricted(path))
                {
                    Utilities.Logger.Default.Write(
                        "BYOM machine config is readable by non-privileged accounts; refusing to load the " +
                        "API key. Restrict %ProgramData%\\ScriptAssist\\byom.json to SYSTEM + Administrators.");
                    return;
                }
                var machine = System.Text.Json.JsonSerializer.Deserialize<ByomConfig>(File.ReadAllText(path),
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (machine == null) return;
                // The machine value replaces the key outright, even when it is null. The header
                // name is replaced only when the machine file sets one.
                ApiKey = machine.ApiKey;
                if (!string.IsNullOrWhiteSpace(machine.ApiKeyHeaderName)) ApiKeyHeaderName = machine.ApiKeyHeaderName;
            }
            catch (Exception ex) { Utilities.Logger.Default.Write(ex, "Applying BYOM machine secret"); }
        }

        // True only when no Users/Authenticated-Users/Everyone/Interactive identity holds
        // allow-FileRead — the protected SDDL (D:PAI(A;;FA;;;SY)(A;;FA;;;BA)) passes, an inherited
        // BUILTIN\Users ACE fails.
        private static bool IsAclRestricted(string path)
        {
            try
            {
                var broad = new[]
                {
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    new SecurityIdentifier(WellKnownSidType.InteractiveSid, null)
                };
                foreach (FileSystemAccessRule rule in new FileInfo(path)
                    .GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    // Read is a composite flag, so any overlapping allow bit from a broad identity
                    // fails the check. Deny rules are ignored.
                    if (rule.AccessControlType == AccessControlType.Allow
                        && (rule.FileSystemRights & FileSystemRights.Read) != 0
                        && broad.Any(b => b.Equals(rule.IdentityReference)))
                        return false;
                }
                return true;
            }
            catch { return false; }
        }
    }
}
