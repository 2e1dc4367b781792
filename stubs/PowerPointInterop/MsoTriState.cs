// Stand-in for Microsoft.Office.Core (office.dll): the members the thumbnail worker calls.
namespace Microsoft.Office.Core
{
    /// <summary>
    /// Office also has msoTrue (-1).
    /// </summary>
    public enum MsoTriState
    {
        msoTriStateMixed = -2,
        msoFalse = 0,
    }
}
