using System;

namespace SimsServiceHost.Domain.Helpers
{
    /// <summary>
    /// Facts about the SIMS Services Manager service.
    /// </summary>
    public static class ServiceHelper
    {
        /// <summary>
        /// The account the service runs as (DOMAIN\user), the login it is granted on a school's SIMS database.
        /// </summary>
        public static string ServiceAccount
        {
            // Built from the current process's user, so it names the service account only when
            // this code runs inside the service.
            get { return string.Format("{0}\\{1}", Environment.UserDomainName, Environment.UserName); }
        }
    }
}
