using System;

namespace BRIVIREN.StdIOControl
{
    /// <summary>
    /// Error raised by the channel when the process exited during execution of a command.
    /// </summary>
    public class SubProcessDiedException : Exception
    {
        /// <summary>
        /// Constructor, takes a string dump of std errors.
        /// </summary>
        /// <param name="stdError">std errors as a string</param>
        public SubProcessDiedException( string stdError ) : base( $"The sub-process responsible for handling the request died with messages: [{stdError}]" )
        {
            // Kept separately so callers can read the raw error output without parsing the
            // message.
            StdError = stdError;
        }

        /// <summary>
        /// The std errors that triggered this exception
        /// </summary>
        public string StdError { get; }
    }
}
