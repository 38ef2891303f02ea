/*
 * Exception for a hosted XML file that cannot be read, passing the caller's own message through
 * unchanged.
 */
using System;

namespace SimsServiceHost.InternalServices.Exceptions
{
    public class MalformedHostedXmlFileException: Exception
    {
        public MalformedHostedXmlFileException(string message)
            : base(message)
        {
        }
    }
}
