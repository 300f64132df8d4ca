using System;

namespace Obrotro.Health.Utilities
{
    /// <summary>
    /// Common generalized Exception class.
    /// </summary>
    public class GenericGalretiaHealthException : Exception
    {
        /// <summary>
        /// Thrown by these helpers for an unrecognized processor architecture and for a missing
        /// performance counter category; inside InitCounter it is caught and logged.
        /// </summary>
        public GenericGalretiaHealthException()
            : base()
        {
        }

        public GenericGalretiaHealthException(string message)
            : base(message)
        {
        }

        public GenericGalretiaHealthException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
