/*
 * Checks a license token made of a base64url payload, a dot and a base64url ECDSA signature over
 * that payload using SHA-256, against an embedded SPKI public key. Only after the signature
 * verifies does it parse the payload JSON into a VerifiedLicense. The public TryVerify passes the
 * embedded key to the internal overload, which takes the key as an argument. Malformed base64, an
 * unusable key, a bad signature or unparseable JSON are all caught and returned as false with a
 * null license. A claim that is missing or of the wrong JSON type becomes null or false instead of
 * an error.
 */
using System;
using System.Text.Json;

namespace ScriptAssistant.Account
{
    /// <summary>Verified output of a token, plus its account metadata (AI provider, paidBefore) and
    /// the bring-your-own-model fields.</summary>
    internal sealed class VerifiedLicense
    {
        public string Email { get; set; }
        public string Plan { get; set; }
        public string Status { get; set; }
        public DateTime ExpiresUtc { get; set; }       // UTC
        public DateTime? TrialEndsUtc { get; set; }    // UTC, null if no trial clock
        public bool PaidBefore { get; set; }
        public string AiProvider { get; set; }
        public string ByomEndpoint { get; set; }       // null unless a BYOM endpoint was issued
        public string ByomProtocol { get; set; }
        public string ByomModel { get; set; }
        public string ByomAuthMethod { get; set; }
    }

    /// <summary>Verifies a license token's ES256 signature and claims with the baked-in public key.
    /// Pure .NET crypto (ECDsa); no network and no DPAPI here — testable anywhere asymmetric
    /// cryptography is available. A broken/empty token always yields false — never an exception.</summary>
    internal static class LicenseVerifier
    {
        // Baked-in public half of the token-signing key.
        private const string PublicKeySpkiB64 =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4lgWkbuoPiUgTg2XMnTOuLTAiNT4tNb6M3zBj/bGPhFRUepXRxqacnQ48vq+riXOaEPeQd4L9Lkm6C40oolQHQ==";

        public static bool TryVerify(string token, out VerifiedLicense license)
        {
            return TryVerify(token, EffectivePublicKeySpkiB64, out license);
        }

        private static string EffectivePublicKeySpkiB64 => PublicKeySpkiB64;

        internal static bool TryVerify(string token, string publicKeySpkiB64, out VerifiedLicense license)
        {
            license = null;
            if (string.IsNullOrEmpty(token)) return false;
            try
            {
                int dot = token.IndexOf('.');
                // Rejects a token with no dot, an empty payload (".abc") or an empty signature
                // ("abc."); only the first dot splits, so any later dot lands in the signature
                // text and makes its base64 decoding throw.
                if (dot <= 0 || dot >= token.Length - 1) return false;
                byte[] payload = FromB64Url(token.Substring(0, dot));
                byte[] signature = FromB64Url(token.Substring(dot + 1));

                using (var ecdsa = System.Security.Cryptography.ECDsa.Create())
                {
                    ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiB64), out _);
                    // The signature must be in the fixed-length r||s form that ECDsa.VerifyData
                    // expects by default, not DER.
                    if (!ecdsa.VerifyData(payload, signature, System.Security.Cryptography.HashAlgorithmName.SHA256))
                        return false;
                }

                // Claims are read only from payload bytes whose signature has already verified.
                using (JsonDocument doc = JsonDocument.Parse(payload))
                {
                    JsonElement root = doc.RootElement;
                    // If exp is missing, not a number or not a whole number, ExpiresUtc falls back
                    // to DateTime.MinValue, while TrialEndsUtc simply stays null.
                    license = new VerifiedLicense
                    {
                        Email = Str(root, "email"),
                        Plan = Str(root, "plan"),
                        Status = Str(root, "status"),
                        ExpiresUtc = Unix(root, "exp") ?? DateTime.MinValue,
                        TrialEndsUtc = Unix(root, "trialEnds"),
                        AiProvider = Str(root, "aiProvider"),
                        PaidBefore = Bool(root, "paidBefore"),
                    };
                    // The four BYOM fields are filled only when "byom" is a JSON object; otherwise
                    // all of them remain null.
                    if (root.TryGetProperty("byom", out JsonElement byom) && byom.ValueKind == JsonValueKind.Object)
                    {
                        license.ByomEndpoint = Str(byom, "endpoint");
                        license.ByomProtocol = Str(byom, "protocol");
                        license.ByomModel = Str(byom, "model");
                        license.ByomAuthMethod = Str(byom, "authMethod");
                    }
                }
                return true;
            }
            catch
            {
                // Clears any license already assigned, so a false result never comes with a
                // non-null license.
                license = null;
                return false;
            }
        }

        private static string Str(JsonElement e, string p) =>
            e.TryGetProperty(p, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>
        /// Only a JSON true counts; "true" as a string or the number 1 gives false.
        /// </summary>
        private static bool Bool(JsonElement e, string p) =>
            e.TryGetProperty(p, out JsonElement v) && v.ValueKind == JsonValueKind.True;

        private static DateTime? Unix(JsonElement e, string p)
        {
            if (!e.TryGetProperty(p, out JsonElement v) || v.ValueKind != JsonValueKind.Number) return null;
            // TryGetInt64 turns fractional or too-large numbers such as 1.5 into null; a value
            // outside FromUnixTimeSeconds' range throws and is caught by TryVerify's catch.
            if (!v.TryGetInt64(out long s)) return null;
            return DateTimeOffset.FromUnixTimeSeconds(s).UtcDateTime;
        }

        /// <summary>
        /// Maps base64url back to standard base64 and restores padding: a 6-character input has
        /// length % 4 == 2 and gets "==". A remainder of 1 gets no padding, and FromBase64String
        /// then throws.
        /// </summary>
        private static byte[] FromB64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }
    }
}
