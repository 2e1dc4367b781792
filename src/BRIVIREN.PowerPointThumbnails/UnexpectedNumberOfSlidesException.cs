/*
 * Thrown when the number of rendered images differs from the number of slide targets given.
 */
namespace BRIVIREN.PowerPointThumbnails
{
    public class UnexpectedNumberOfSlidesException : Exception
    {
        public UnexpectedNumberOfSlidesException(int expected, int found) 
            : base($"Expected {expected} slides but got {found} after exporting.")
        {

        }
    }
}
