using System;

namespace ScriptAssistant.Annotations
{
    /// <summary>
    /// Marks a method that raises PropertyChanged for the property named by its string parameter;
    /// read by code-analysis tools only.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
