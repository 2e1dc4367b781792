using BRIVIREN.PowerPoint.Rich;
using System;
using System.Threading.Tasks;
using System.Windows;
using Utilities;

namespace ScriptAssistant.Documents
{
    public enum DocumentListType 
    {
        Unordered,
        Ordered,
        IndentedOnly
    }

    /// <summary>
    /// Implementations are disposable and own their underlying document until disposed.
    /// </summary>
    public interface IScriptContainer : IDisposable
    {
        void Save(string path);

        Task<PresentationScript> ReadScript();

        Task WriteScript(PresentationScript script);
    }

    // Used only to help with testing UI stuff where we don't want to create a real Document
    public interface IScriptContainerFactory
    {
        /// <summary>
        /// Create starts a new empty container; Open loads one from a path.
        /// </summary>
        IScriptContainer Create();

        IScriptContainer Open(string path);
    }
}
