/*
 * Lets a Unity container build WCF service instances. When added as a contract behavior,
 * ApplyDispatchBehavior makes this object the dispatch runtime's instance provider. WCF then calls
 * GetInstance for each new instance context, and GetInstance resolves the service type recorded in
 * the host description from the container. The other behavior hooks and ReleaseInstance do
 * nothing.
 */
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using CuttingEdge.Conditions;
using Unity;

namespace SimsServiceHost.ServiceHosting
{
    internal class UnityInstanceProvider : IInstanceProvider, IContractBehavior
    {
        private readonly IUnityContainer _container;

        public UnityInstanceProvider(IUnityContainer container)
        {
            Condition.Requires(container).IsNotNull();

            _container = container;
        }

        /// <summary>
        /// The message is ignored, so both overloads resolve instances the same way.
        /// </summary>
        public object GetInstance(System.ServiceModel.InstanceContext instanceContext, System.ServiceModel.Channels.Message message)
        {
            return GetInstance(instanceContext);
        }

        public object GetInstance(System.ServiceModel.InstanceContext instanceContext)
        {
            // The type comes from the host description, not from the contract, so every contract
            // of the service resolves to the concrete service class.
            var serviceType = instanceContext.Host.Description.ServiceType;

            // Let the container provide the service instance
            return _container.Resolve(serviceType);
        }

        public void ReleaseInstance(System.ServiceModel.InstanceContext instanceContext, object instance)
        { }

        public void AddBindingParameters(ContractDescription contractDescription, ServiceEndpoint endpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
        {}

        public void ApplyClientBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        { }

        public void ApplyDispatchBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, DispatchRuntime dispatchRuntime)
        {
            dispatchRuntime.InstanceProvider = this;
        }

        public void Validate(ContractDescription contractDescription, ServiceEndpoint endpoint)
        {}
    }
}
