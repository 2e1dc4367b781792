// The namespace the update files import; none of its helpers is called.
namespace ScriptAssistant.Helpers
{
}
