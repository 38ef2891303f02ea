/*
 * Hosts six WCF services over named pipes, each built through the Unity container at a base
 * address read from configuration. Start chooses one binding for all of them. When authorised
 * Windows groups are configured, it uses a custom binding whose pipe transport carries an explicit
 * list of allowed SIDs; otherwise it uses the default named-pipe binding. The ACL binding swaps
 * the standard pipe transport element for a subclass that carries its SID list through clones and
 * pushes it into the built channel listener. Stop closes whichever hosts were created.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Unity;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.Services;
using SimsServiceHost.Common.Services.Packages.AgoraFmsClient;
using SimsServiceHost.Common.Services.Packages.Multiview;
using SimsServiceHost.Common.Services.Packages.PartnerHrpClient;
using SimsServiceHost.Common.Services.Packages.TeacherApp;
using SimsServiceHost.Services;
using SimsServiceHost.Services.Implementation;
using SimsServiceHost.Services.Packages.AgoraFmsClient.Implementation;
using SimsServiceHost.Services.Packages.Multiview;
using SimsServiceHost.Services.Packages.PartnerHrpClient.Implementation;
using SimsServiceHost.Services.Packages.TeacherAppServices.Implementation;
using SimsService.Shared.SDK;

namespace SimsServiceHost.ServiceHosting
{
    /// <summary>
    /// Named-pipe binding with transport security whose pipe listener admits only listed SIDs; the
    /// current process account is always on the list.
    /// </summary>
    internal class AclSecuredNamedPipeBinding : CustomBinding
    {
        public AclSecuredNamedPipeBinding()
        {
            var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
            // Every element of the standard binding is kept in order and only the pipe transport
            // is replaced, so encoding and security stay those of NetNamedPipeBinding.
            foreach (var element in binding.CreateBindingElements())
            {
                var transport = element as NamedPipeTransportBindingElement;
                Elements.Add(transport != null ? new AclSecuredNamedPipeTransportBindingElement(transport) : element);
            }
            AddUserOrGroup(WindowsIdentity.GetCurrent().User);
        }

        /// <summary>
        /// Adds the SID to the list held by the transport element, skipping one already present;
        /// Find locates that element, which the constructor always inserts.
        /// </summary>
        public void AddUserOrGroup(SecurityIdentifier sid)
        {
            var list = Elements.Find<AclSecuredNamedPipeTransportBindingElement>().AllowedUsers;
            if (!list.Contains(sid))
            {
                list.Add(sid);
            }
        }
    }

    public class AclSecuredNamedPipeTransportBindingElement : NamedPipeTransportBindingElement
    {
        /// <summary>
        /// Allowed SIDs. A plain pipe transport passed to the constructor leaves this list empty,
        /// while a copy of this type gets its own list with the same entries.
        /// </summary>
        private readonly List<SecurityIdentifier> _allowedUsers = new List<SecurityIdentifier>();

        public AclSecuredNamedPipeTransportBindingElement(NamedPipeTransportBindingElement inner)
            : base(inner)
        {
            if (inner is AclSecuredNamedPipeTransportBindingElement)
            {
                _allowedUsers = new List<SecurityIdentifier>(((AclSecuredNamedPipeTransportBindingElement)inner)._allowedUsers);
            }
        }

        /// <summary>
        /// Clone goes through the copy constructor, so each clone keeps the allowed SIDs instead of
        /// starting with an empty list.
        /// </summary>
        public override BindingElement Clone()
        {
            return new AclSecuredNamedPipeTransportBindingElement(this);
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            // The listener gets a reference to this element's own list, not a copy.
            var channelListener = base.BuildChannelListener<TChannel>(context);
            // the listener's allowed users are only reachable through reflection
            channelListener.GetType().GetProperty("AllowedUsers", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(channelListener, _allowedUsers, null);
            return channelListener;
        }

        /// <summary>
        /// Returns the live list, which AddUserOrGroup mutates in place.
        /// </summary>
        internal List<SecurityIdentifier> AllowedUsers
        {
            get { return _allowedUsers; }
        }
    }

    internal class ManagementServiceHost : IManagementServiceHost
    {
        private readonly IUnityContainer _container;
        private readonly IConfigurationSettings _configurationSettings;
        private readonly ILogger _logger;
        /// <summary>
        /// Created by Start and null until then, which is what the checks in Stop rely on.
        /// </summary>
        private ServiceHost _serviceHost;
        private ServiceHost _agoraFmsClientConfigurationServiceHost;
        private ServiceHost _partnerHrpClientConfigurationServiceHost;
        private ServiceHost _teacherAppServicesConfigurationServiceHost;
        private ServiceHost _schoolServiceHost;
        private ServiceHost _multiviewConfigurationServiceHost;

        public ManagementServiceHost(IUnityContainer container, IConfigurationSettings configurationSettings, ILogger logger)
        {
            _container = container;
            _configurationSettings = configurationSettings;
            _logger = logger;
        }

        public void Start()
        {
            // Each host takes its base address from a different settings key; a malformed value
            // makes the Uri constructor throw before any host is opened.
            var addresses = new[] { new Uri(_configurationSettings["serviceBaseAddress"]) };
            _serviceHost = new UnityServiceHost(_container, typeof(SubServiceManager), addresses);
            _agoraFmsClientConfigurationServiceHost = new UnityServiceHost(_container, typeof(AgoraFmsConfigurationService), new[] { new Uri(_configurationSettings["agoraFmsClientServiceBaseAddress"]) });
            _partnerHrpClientConfigurationServiceHost = new UnityServiceHost(_container, typeof(HrpClientConfigurationService), new[] { new Uri(_configurationSettings["partnerHrpClientServiceBaseAddress"]) });
            _teacherAppServicesConfigurationServiceHost = new UnityServiceHost(_container, typeof(TeacherAppServicesConfigurationService), new[] { new Uri(_configurationSettings["teacherAppClientServiceBaseAddress"]) });
            _schoolServiceHost = new UnityServiceHost(_container, typeof(SchoolService), new[] { new Uri(_configurationSettings["schoolServiceBaseAddress"]) });
            _multiviewConfigurationServiceHost = new UnityServiceHost(_container, typeof(MultiviewConfigurationService), new[] { new Uri(_configurationSettings["csrAgentServiceBaseAddress"]) });
         
            Binding binding;
            string authorisedGroups = _configurationSettings["serviceAuthorisedGroups"];
            // A blank or whitespace-only setting selects the default pipe binding with no extra
            // SID list.
            if (!string.IsNullOrWhiteSpace(authorisedGroups))
            {
                var securedBinding = new AclSecuredNamedPipeBinding();
                // Names are split on commas without trimming, so "Staff,Admins" resolves two
                // groups, while "Staff, Admins" looks up " Admins" with its leading space.
                foreach (var groupName in authorisedGroups.Split(','))
                {
                    try
                    {
                        // A name Windows cannot map is logged and skipped, so the service still
                        // opens for the current account and every group that did resolve; other
                        // exception types from Translate are not caught here.
                        var sid = (SecurityIdentifier)new NTAccount(groupName).Translate(typeof(SecurityIdentifier));
                        securedBinding.AddUserOrGroup(sid);
                    }
                    catch (IdentityNotMappedException)
                    {
                        _logger.Warning(string.Format("Unable to resolve Windows group {0}, access rights not granted to service.", groupName));
                    }
                }
                binding = securedBinding;
            }
            else
            {
                binding = BindingFactory.CreateNetNamedPipeBinding();
            }
            

            // The single binding instance serves all six endpoints, and the empty relative address
            // puts each endpoint at its host's base address.
            _serviceHost.AddServiceEndpoint(typeof(ISubServiceManager), binding, string.Empty);
            _agoraFmsClientConfigurationServiceHost.AddServiceEndpoint(typeof(IAgoraFmsConfigurationService), binding, string.Empty);
            _partnerHrpClientConfigurationServiceHost.AddServiceEndpoint(typeof(IHrpClientConfigurationService), binding, string.Empty);
            _teacherAppServicesConfigurationServiceHost.AddServiceEndpoint(typeof(ITeacherAppServicesConfigurationService), binding, string.Empty);
            _schoolServiceHost.AddServiceEndpoint(typeof(ISchoolService), binding, string.Empty);
            _multiviewConfigurationServiceHost.AddServiceEndpoint(typeof(IMultiviewConfigurationService), binding, string.Empty);

            // Hosts open one after another; if one throws, those already opened stay open and the
            // rest are never opened.
            _serviceHost.Open();
            _agoraFmsClientConfigurationServiceHost.Open();
            _teacherAppServicesConfigurationServiceHost.Open();
            _partnerHrpClientConfigurationServiceHost.Open();
            _schoolServiceHost.Open();
            _multiviewConfigurationServiceHost.Open();
        }

        public void Stop()
        {
            // Each host is closed only if it was created, so Stop can run before Start; hosts
            // close in the same order they were opened.
            if (_serviceHost != null)
            {
                _serviceHost.Close();
            }

            if (_agoraFmsClientConfigurationServiceHost != null)
            {
                _agoraFmsClientConfigurationServiceHost.Close();
            }

            if (_teacherAppServicesConfigurationServiceHost != null)
            {
                _teacherAppServicesConfigurationServiceHost.Close();
            }

            if (_partnerHrpClientConfigurationServiceHost != null)
            {
                _partnerHrpClientConfigurationServiceHost.Close();
            }

            if (_schoolServiceHost != null)
            {
                _schoolServiceHost.Close();
            }
            if (_multiviewConfigurationServiceHost != null)
            {
                _multiviewConfigurationServiceHost.Close();
            }
        }
    }
}
