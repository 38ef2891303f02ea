/*
 * Builds the WCF binding used for local service calls. On Windows it is a Transport-secured
 * named-pipe binding, and on any other platform it is a TCP binding with no security. Both raise
 * every size limit and reader quota to Int32.MaxValue and use a 120-second send timeout.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

namespace SimsServiceHost.Common.Services
{
    public static class BindingFactory
    {
        public static Binding CreateNetNamedPipeBinding()
        {
            var quotas = new XmlDictionaryReaderQuotas
            {
                MaxArrayLength = Int32.MaxValue,
                MaxBytesPerRead = Int32.MaxValue,
                MaxDepth = Int32.MaxValue,
                MaxNameTableCharCount = Int32.MaxValue,
                MaxStringContentLength = Int32.MaxValue
            };

            // Any platform other than Win32NT takes this branch, so callers there get a
            // NetTcpBinding despite the method's name.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return new NetTcpBinding(SecurityMode.None)
                {
                    MaxBufferPoolSize = Int32.MaxValue,
                    MaxBufferSize = Int32.MaxValue,
                    MaxReceivedMessageSize = Int32.MaxValue,
                    ReaderQuotas = quotas,
                    SendTimeout = TimeSpan.FromSeconds(120)
                };
            }

            return new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport)
            {
                MaxBufferPoolSize = Int32.MaxValue,
                MaxBufferSize = Int32.MaxValue,
                MaxReceivedMessageSize = Int32.MaxValue,
                ReaderQuotas = quotas,
                SendTimeout = TimeSpan.FromSeconds(120)
            };
        }
    }
}
