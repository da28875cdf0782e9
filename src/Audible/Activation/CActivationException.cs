using System;

namespace Audible.Activation
{
    public class CActivationException : Exception 
    {
        /// <summary>
        /// The message is the server's error text, because getActivationError returns it unchanged
        /// when it has no mapped message.
        /// </summary>
        internal CActivationException(string error):base(error) { }
    }
}
