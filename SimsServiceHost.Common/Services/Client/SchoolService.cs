/*
 * Client for the school service. Each ISchoolService call is forwarded over a WCF named-pipe
 * channel through ServiceProxy. Every call builds its own channel factory, runs a lambda that
 * stores the remote result in a local variable, and then closes the factory, or aborts it on
 * failure and rethrows. No channel is reused between calls.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading.Tasks;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Model;

namespace SimsServiceHost.Common.Services.Client
{
    internal class SchoolService : ISchoolService
    {
        private readonly ServiceProxy<ISchoolService> _serviceProxy;

        public SchoolService(IConfigurationSettings configurationSettings)
        {
            Condition.Requires(configurationSettings, "configurationSettings").IsNotNull();

            // The address comes from the "schoolServiceBaseAddress" setting. A missing or
            // malformed value makes the Uri constructor throw, so construction fails.
            string uri = configurationSettings["schoolServiceBaseAddress"];

            _serviceProxy = new ServiceProxy<ISchoolService>(new Uri(uri));
        }

        SubServiceWithConnectionStatus ISchoolService.GetServicesForSchool(Guid uid)
        {
            SubServiceWithConnectionStatus schools = null;

            // The remote result is captured through the closure, because Execute returns nothing.
            Action<ISchoolService> action = x => { schools = x.GetServicesForSchool(uid); };

            _serviceProxy.Execute(action);

            return schools;
        }

        public IEnumerable<School> GetSchools()
        {
            IEnumerable<School> schools = null;

            Action<ISchoolService> action = x => { schools = x.GetSchools(); };

            _serviceProxy.Execute(action);

            return schools;
        }

        ValidationResult ISchoolService.SetSchool(School school)
        {
            ValidationResult validationResult = null;

            Action<ISchoolService> action = x => { validationResult = x.SetSchool(school); };

            _serviceProxy.Execute(action);

            return validationResult;
        }

        ValidationResult ISchoolService.DeleteSchool(Guid uid)
        {
            ValidationResult validationResult = null;

            Action<ISchoolService> action = x => { validationResult = x.DeleteSchool(uid); };

            _serviceProxy.Execute(action);

            return validationResult;
        }

        IEnumerable<School> ISchoolService.GetSchoolsForService(string fullyQualifiedName)
        {
            IEnumerable<School> schools = null;

            Action<ISchoolService> action = x => { schools = x.GetSchoolsForService(fullyQualifiedName); };

            _serviceProxy.Execute(action);

            return schools;
        }

        School ISchoolService.GetSingleSchool(Guid uid)
        {
            School school = null;

            Action<ISchoolService> action = x => { school = x.GetSingleSchool(uid); };

            _serviceProxy.Execute(action);

            return school;
        }

        bool ISchoolService.DoesSchoolConnect(Guid uid)
        {
            // An empty id returns false without contacting the service.
            if (uid == Guid.Empty)
                return false;

            bool doesConnect = false;
            Action<ISchoolService> action = x => { doesConnect = x.DoesSchoolConnect(uid); };

            _serviceProxy.Execute(action);

            return doesConnect;
        }

        public bool CheckDatabaseConnection(string serverName, string databaseName, bool isWindowsAuthentication, string username, string password)
        {
            bool doesConnect = false;
            Action<ISchoolService> action = x => { doesConnect = x.CheckDatabaseConnection(serverName, databaseName, isWindowsAuthentication, username, password); };

            _serviceProxy.Execute(action);

            return doesConnect;
        }

        DatabaseUpdateSettings ISchoolService.GetDatabaseUpdateSettings(Guid uid)
        {
            DatabaseUpdateSettings databaseUpdateSettings = null;

            Action<ISchoolService> action = x => { databaseUpdateSettings = x.GetDatabaseUpdateSettings(uid); };

            _serviceProxy.Execute(action);

            return databaseUpdateSettings;
        }
        public ValidationResult GrantPermission(string serverName, string databaseName, bool isWindowsAuthentication, string adminUserName, string adminPassword, string serviceAccount)
        {
            ValidationResult validationResult = null;

            Action<ISchoolService> action = x => { validationResult = x.GrantPermission(serverName, databaseName, isWindowsAuthentication, adminUserName, adminPassword, serviceAccount); };

            _serviceProxy.Execute(action);

            return validationResult;
        }
    }

    internal sealed class ServiceProxy<T>
    {
        /// <summary>
        /// Built once per proxy. Each Execute call creates a fresh ChannelFactory from this
        /// endpoint.
        /// </summary>
        private readonly ServiceEndpoint _endpoint;

        public ServiceProxy(Uri uri)
        {
            _endpoint = CreateEndpoint(uri);
        }

        public void Execute(Action<T> action)
        {
            Condition.Requires(action, "action").IsNotNull();

            var channelFactory = new ChannelFactory<T>(_endpoint);

            try
            {
                // Passed by ref because Open may replace the factory, and the Close or Abort below
                // must act on the factory that owns the open channel.
                T channel = Open(ref channelFactory);

                action(channel);

                channelFactory.Close();
            }
            catch (Exception)
            {
                // Abort releases the factory without the graceful close handshake, and the
                // original exception is rethrown to the caller.
                channelFactory.Abort();
                throw;
            }
        }

        // Mono's net.tcp listener can leave a new connection unaccepted until another one arrives, or drop it (reset):
        // an opening that stalls or fails (nothing has been sent yet) is given up and the connection made again.
        private T Open(ref ChannelFactory<T> channelFactory)
        {
            for (var attempt = 1; ; attempt++)
            {
                T channel = channelFactory.CreateChannel();
                var open = Task.Run(() => ((IClientChannel)channel).Open());
                // On attempts 1 to 4, the channel is used only if opening finished within 5
                // seconds without a fault. On attempt 5 no wait is made, and GetResult blocks
                // until the open ends, rethrowing its failure. In the worst case that is four
                // 5-second waits before the last try.
                if (attempt == 5 || ((IAsyncResult)open).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)) && !open.IsFaulted)
                {
                    open.GetAwaiter().GetResult();
                    return channel;
                }

                // The stalled or failed factory is discarded and a new one is built from the same
                // endpoint for the next attempt.
                channelFactory.Abort();
                channelFactory = new ChannelFactory<T>(_endpoint);
            }
        }

        private static ServiceEndpoint CreateEndpoint(Uri uri)
        {
            ContractDescription contract = CreateContract();
            // The named-pipe binding comes from BindingFactory. The endpoint combines it with the
            // contract for T and the given address.
            Binding binding = BindingFactory.CreateNetNamedPipeBinding();
            var endpointAddress = new EndpointAddress(uri);

            return new ServiceEndpoint(contract, binding, endpointAddress);
        }

        private static ContractDescription CreateContract()
        {
            ContractDescription cd = ContractDescription.GetContract(typeof(T));

            foreach (OperationDescription op in cd.Operations)
            {
                // Adds a data-contract serializer behavior to any operation that lacks one, so the
                // next line can always find it. Raising MaxItemsInObjectGraph to int.MaxValue
                // stops large result graphs from being rejected during serialization.
                if (op.Behaviors.Find<DataContractSerializerOperationBehavior>() == null)
                    op.Behaviors.Add(new DataContractSerializerOperationBehavior(op));
                op.Behaviors.Find<DataContractSerializerOperationBehavior>().MaxItemsInObjectGraph = int.MaxValue;
            }

            return cd;
        }
    }
}
