using ScriptAssistant.Documents.Ai;
using ScriptAssistant.Enterprise;

namespace ScriptAssistant.Ai
{
    /// <summary>
    /// The single app-side entry point for AI script generation — picks the client by configuration.
    /// </summary>
    /// <remarks>AI never silently reverts to a public endpoint under a BYOM config.</remarks>
    public static class AiScriptClientFactory
    {
        /// <summary>
        /// Returns the transport for this build/operator configuration. Priority: BYOM (explicit
        /// operator infrastructure) → direct-Azure single-user demo toggle (keys from env vars) →
        /// ScriptAssistAPI (hosted production). Never invents an endpoint.
        /// </summary>
        public static IAiScriptClient Create()
        {
            // The BYOM check comes first and returns on both branches, so the demo and hosted
            // paths are unreachable while a BYOM config exists.
            if (ByomConfig.Current != null)
            {
                // A BYOM config is honored only with the BYOM entitlement and a valid config.
                // Otherwise fail closed — do NOT fall through to the default/demo endpoint, so
                // stopping BYOM disables AI rather than resuming via the default service.
                if (Entitlements.HasByom() && ByomConfig.Current.IsValid)
                    return ByomAiScriptClient.FromConfig(ByomConfig.Current);
                // Built without a reason, so callers get the default message telling them to
                // contact IT.
                return new FailClosedAiScriptClient();
            }

            // Both the setting and all three environment variables are needed; otherwise this
            // drops through to the hosted service.
            if (Properties.Settings.Default.Ai_UseDirectAzureDemo && DirectAzureAiScriptClient.IsConfigured)
                return new DirectAzureAiScriptClient();

            // Production path.
            return new ScriptAssistApiClient();
        }

        /// <summary>True if an AI engine is configured for this build (a BYOM config counts even when it fails closed).</summary>
        public static bool IsUsable()
        {
            // Counts as usable even when Create would return the fail-closed client, so the status
            // describes a configured engine rather than hiding it.
            if (ByomConfig.Current != null) return true;
            // This is the same condition Create uses for the demo client.
            if (Properties.Settings.Default.Ai_UseDirectAzureDemo && DirectAzureAiScriptClient.IsConfigured)
                return true;
            // Create returns the hosted client even when it isn't configured, but this reports
            // false in that case.
            if (ScriptAssistApiClient.IsConfigured) return true;
            return false;
        }

        /// <summary>
        /// Human-readable description of the active AI engine, for the status indicator. The
        /// options dialog passes its unsaved direct-Azure toggle; otherwise the setting is read.
        /// </summary>
        public static string ActiveEngineDescription(bool? useDirectAzureDemo = null)
        {
            // This ordering has to stay in step with Create, or the status text will describe a
            // different engine than the one that runs.
            if (ByomConfig.Current != null)
                return Entitlements.HasByom() && ByomConfig.Current.IsValid
                    ? "Your organization's AI endpoint (BYOM) — generation stays within your network; no ScriptAssist-hosted AI is used."
                    : "Your organization's AI endpoint (BYOM) is configured but not usable — AI is disabled (fail-closed). Contact your IT administrator.";

            // The override lets the options dialog describe an unsaved toggle. The toggle alone
            // selects this branch, and the environment variables only change the wording.
            if (useDirectAzureDemo ?? Properties.Settings.Default.Ai_UseDirectAzureDemo)
                return DirectAzureAiScriptClient.IsConfigured
                    ? "Direct Azure OpenAI (demo) — using your SCRIPTASSIST_AZURE_OPENAI_* environment variables."
                    : "Direct Azure OpenAI (demo) is on, but the SCRIPTASSIST_AZURE_OPENAI_* environment variables aren't set — falling back to the offline sample generator.";

            // This is reached only with no BYOM config and the demo toggle off.
            if (ScriptAssistApiClient.IsConfigured)
                return "ScriptAssist AI service (production) — generation runs server-side under the BAA; no key on this device.";

            return "AI is unavailable — no ScriptAssist AI endpoint is configured in this build.";
        }
    }
}
