/*
 * Exception type that passes its message and inner exception straight to the base Exception.
 */
using System;

namespace SimsServiceHost.InternalServices.Exceptions
{
    internal class UninstallException : Exception
    {
        public UninstallException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
