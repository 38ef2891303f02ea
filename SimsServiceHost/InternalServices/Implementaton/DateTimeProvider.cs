/*
 * Returns the local current time behind an interface, so callers can substitute their own clock.
 */
using System;
namespace SimsServiceHost.InternalServices.Implementaton
{
    internal class DateTimeProvider: IDateTimeProvider
    {
        DateTime IDateTimeProvider.Now()
        {
            return DateTime.Now;
        }
    }
}
