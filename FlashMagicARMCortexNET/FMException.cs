/*
 * An exception that carries an Errors code next to its message, so callers can branch on the code
 * and still print both together.
 */
using System;

namespace FlashMagicARMCortexNET
{
    public class FMException : Exception
    {
        /// <summary>
        /// Stays ERROR_GENERIC only when the parameterless constructor is used; both other
        /// constructors overwrite it.
        /// </summary>
        public Errors Error = Errors.ERROR_GENERIC;
        public FMException()
        {
        }
        public FMException(Errors Error, string Message)
            : base(Message)
        {
            this.Error = Error;
        }
        public FMException(Errors Error) : base("Unknown error")
        {
            this.Error = Error;
        }

        /// <summary>
        /// Prints the message followed by the code in parentheses.
        /// </summary>
        public override string ToString() => string.Format("{0} ({1})", Message, Error);
    }
}
