/*
 * Builds a WCF service host that resolves its service instances from the given Unity container,
 * for each contract the service type implements.
 */
using System;
using System.ServiceModel;
using CuttingEdge.Conditions;
using Unity;

namespace SimsServiceHost.ServiceHosting
{
    internal class UnityServiceHost : ServiceHost
    {
        public UnityServiceHost(IUnityContainer container, Type serviceType, params Uri[] baseAddresses) : base(serviceType, baseAddresses)
        {
            Condition.Requires(container).IsNotNull();

            // The base constructor has already filled ImplementedContracts from the service type.
            foreach (var contractDescription in ImplementedContracts.Values)
            {
                contractDescription.Behaviors.Add(new UnityInstanceProvider(container));
            }
        }
    }
}
