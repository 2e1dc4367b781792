/*
 * Exposes the source and destination presentations, and maps source content paths and ids to
 * destination values through separate high and low id mappings.
 */
using System.Collections.Generic;

namespace BRIVIREN.PowerPoint.Compilation;

internal interface IMergeStager
{
    PowerPointPresentation Source { get; }
    
    PowerPointPresentation Destination { get; }

    CIString GetDestinationContentPath(CIString sourceContentPath);

    uint GetDestinationHighId(uint id);

    uint GetDestinationLowId(uint id);

    IEnumerable<CIString> GetDestinationContentPaths();
}
