/*
 * Tells whether a relationship target is internal or external.
 */
namespace BRIVIREN.PowerPoint;

enum RelMode
{
    Internal,

    External
}
