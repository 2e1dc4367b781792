namespace ScriptAssistant.Enterprise
{
    internal interface IPolicyKeySource
    {
        PolicyKeySnapshot Read();
    }

    public enum PolicyStatus
    {
        NotPresent = 0,
        Loaded = 1,
        RefusedInsecureAcl = 2,
        Error = 3,
    }

    public enum SsoProviderKind
    {
        Entra = 0,
        Oidc = 1,
    }
}
