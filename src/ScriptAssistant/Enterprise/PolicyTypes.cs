/*
 * Declares the contract for reading a policy key snapshot and the two SSO provider kinds.
 */
namespace ScriptAssistant.Enterprise
{
    internal interface IPolicyKeySource
    {
        PolicyKeySnapshot Read();
    }

    public enum SsoProviderKind
    {
        Entra = 0,
        Oidc = 1,
    }
}
