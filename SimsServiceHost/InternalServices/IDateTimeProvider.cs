/*
 * Supplies the current date and time as a method call on an interface.
 */
using System;

namespace SimsServiceHost.InternalServices
{
    public interface IDateTimeProvider
    {
        DateTime Now();
    }
}
