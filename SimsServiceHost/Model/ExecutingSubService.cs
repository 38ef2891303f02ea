/*
 * Holds an AppDomain together with the hosted service object associated with it.
 */
using System;
using SimsService.Shared.Implementation;

namespace SimsServiceHost.Model
{
    public class ExecutingSubService
    {
        public AppDomain ApplicationDomain { get; set; }
        public AbstractHostedService HostedService { get; set; }
    }
}
