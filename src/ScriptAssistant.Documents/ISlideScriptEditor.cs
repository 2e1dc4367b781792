/*
 * Names the parts of a slide script and an async contract for editing one slide's script.
 */
using System.Threading.Tasks;

namespace ScriptAssistant.Documents
{
    public enum ScriptPart
    {
        Header,
        Image,
        BodyText,
    }

    public interface ISlideScriptEditor
    {
        Task Edit(PresentationScript presScript, int slideIndex);
    }
}
