/*
 * Converts FMS database records to and from an FmsDatabases XML element, with usernames and
 * passwords encrypted on write and decrypted on read by the injected crypto provider. Serialise
 * writes one FmsDatabase element per record, with the id as a uid attribute and the other values
 * as child elements. Deserialise reads those elements back by name and rejects any record with a
 * missing part.
 */
using SimsService.Shared.SDK;
using SimsServiceHost.Common.Services.Model.Packages.AgoraFmsClient;
using SimsServiceHost.Services.Packages.AgoraFmsClient.Implementation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;
using CuttingEdge.Conditions;
using System.Xml.XPath;

namespace SimsServiceHost.Services.Packages.AgoraFmsClient.Implementation
{
    internal class FmsClientForAgoraFmsDatabasesSerialiser : IFmsClientForAgoraFmsDatabasesSerialiser
    {
        private readonly ICryptoProvider _cryptoProvider;

        /// <summary>
        /// Placeholders {0} to {4} take the required attribute and element names, and {5} takes the
        /// record element's name.
        /// </summary>
        public const string DeserializationExceptionMessage = "{0}, {1}, {2} ,{3}, {4} must all be present in {5}";

        public FmsClientForAgoraFmsDatabasesSerialiser(ICryptoProvider cryptoProvider)
        {
            Condition.Requires(cryptoProvider, "settingsCryptoProvider").IsNotNull();
            _cryptoProvider = cryptoProvider;
        }

        /// <summary>
        /// Returns null, not an empty element, for null or empty input. Because of this, callers
        /// delete the node instead of writing an empty list.
        /// </summary>
        public XElement Serialise(IEnumerable<FmsDatabase> fmsDataBases)
        {
            if (fmsDataBases == null || fmsDataBases.Any().Equals(false))
                return null;

            return new XElement("FmsDatabases",
                                fmsDataBases.Select(x =>
                                                    new XElement("FmsDatabase",
                                                                    new XAttribute("uid", x.Id),
                                                                    new XElement("DatabaseName", x.Name),
                                                                    new XElement("ServerName", x.Server),
                                                                    new XElement("Username", Encrypt(x.Username)),
                                                                    new XElement("Password", Encrypt(x.Password)))));
        }

        /// <summary>
        /// Only direct FmsDatabase children are read, and other elements are ignored. An element
        /// with no such children yields an empty list.
        /// </summary>
        public IEnumerable<FmsDatabase> Deserialise(XElement serialisedData)
        {
            Condition.Requires(serialisedData, "serialisedData").IsNotNull();

            var fmsDatabaseData = new List<FmsDatabase>();

            var databaseNodes = serialisedData.Elements("FmsDatabase");
            foreach (var databaseNode in databaseNodes)
            {
                var uid = databaseNode.Attribute("uid");
                var serverName = databaseNode.Element("ServerName");
                var databaseName = databaseNode.Element("DatabaseName");
                var userName = databaseNode.Element("Username");
                var password = databaseNode.Element("Password");

                // A single incomplete record fails the whole call with a SerializationException;
                // no partial list is returned.
                if (uid == null || serverName == null || databaseName == null || userName == null || password == null)
                {
                    throw new SerializationException(string.Format(DeserializationExceptionMessage,
                                                             "uid", "ServerName", "DatabaseName", "Username", "Password", "FmsDatabase"));
                }

                // Guid.Parse throws a FormatException for a malformed uid. The constructor takes
                // the database name before the server name, which is the reverse of the order the
                // elements are read in.
                var fmsDataBase = new FmsDatabase(Guid.Parse(uid.Value), databaseName.Value, serverName.Value, Decrypt(userName.Value), Decrypt(password.Value));
                fmsDatabaseData.Add(fmsDataBase);
            }

            return fmsDatabaseData;
        }

        /// <summary>
        /// Both helpers pass values straight to the provider, so the provider decides what happens
        /// with null or empty credentials.
        /// </summary>
        private string Encrypt(string value)
        {
            return _cryptoProvider.Encrypt(value);
        }

        private string Decrypt(string value)
        {
            return _cryptoProvider.Decrypt(value);
        }
    }
}
