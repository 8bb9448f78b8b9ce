/*
 * Event arguments that carry an exception to handlers when an exception is reached.
 */
using System;

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    public class ExceptionReachedEventArgs : EventArgs
    {
        /// <summary>
        /// Read back through ExceptionDetails; it is set only in the constructor.
        /// </summary>
        private Exception _exception;

        //Can be used to pass exception information
        public ExceptionReachedEventArgs(Exception exception)
        {
            _exception = exception;
        }
        public Exception ExceptionDetails
        {
            get { return _exception; }
        }
    }

}
