using System;

namespace ScriptAssistant.Annotations
{
    /// <summary>
    /// Marks a method that raises PropertyChanged for the property named by its string parameter
    /// (the caller's name when omitted); read by code-analysis tools only.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
        public NotifyPropertyChangedInvocatorAttribute() { }

        public NotifyPropertyChangedInvocatorAttribute(string parameterName)
        {
            ParameterName = parameterName;
        }

        public string ParameterName { get; private set; }
    }
}
