/*
 * Thrown when the hosted SIMS database versions differ from one another; it takes no arguments and
 * always carries the same fixed message.
 */
using System;

namespace SimsServiceHost.InternalServices.Exceptions
{
    internal class HostedSimsVersionsDoNotMatchException: Exception
    {
        public HostedSimsVersionsDoNotMatchException()
            :base("At least one of the Hosted SIMS versions does not match. Ensure all SIMS database versions are the same and try again.")
        {
        }
    }
}
