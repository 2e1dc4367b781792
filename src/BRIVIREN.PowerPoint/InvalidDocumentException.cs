/*
 * Thrown when document parts are inconsistent, such as a dangling relationship id.
 */
using System;


namespace BRIVIREN.PowerPoint
{
    class InvalidDocumentException : Exception
    {
        public InvalidDocumentException(string message)
            : base(message)
        {
        }
    }
}
