namespace ScriptAssistant.Account
{
    /// <summary>The outcome of a sign-in: success, or the message to show.</summary>
    public sealed class AuthResult
    {
        public bool Success { get; set; }

        /// <summary>
        /// Set on every failing path. The UI reads it when Success is false.
        /// </summary>
        public string Error { get; set; }
    }
}
