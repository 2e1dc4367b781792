/*
 * A merge step: MergeInto takes the stager and returns an Action.
 */
using System;

namespace BRIVIREN.PowerPoint.Compilation;

interface IMergeEntry
{
    Action MergeInto(IMergeStager tracker);
}
