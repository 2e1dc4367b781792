/*
 * Gates features by the signed-in account tier: with no tier nothing is allowed, script generation
 * and bring-your-own-AI need "Pro", and every other feature is open to any tier.
 */
using System.Runtime.CompilerServices;
using ScriptAssistant.Ai;
using ScriptAssistant.Account;

namespace ScriptAssistant
{
    internal static class Entitlements
    {
        public static bool Has (Feature feature)
        {
            var tier = AuthSession.CurrentTier;
            if (tier == null) return false;

            return feature switch
            {
                Feature.AiAnnotation    => true,
                Feature.AiScriptGen     => tier == "Pro",
                Feature.BringYourOwnAi   => tier == "Pro",
                _ => true
            };

        }

        public static bool HasByom ()
        {
            // Also requires a current configuration that reports itself valid.
            if (!Has(Feature.AiScriptGen)) return false;

            var byom = ByomConfig.Current;
            return byom != null && byom.IsValid;
        }
    }
}
