/*
 * Immutable data contract holding one FMS database's id, name, server and login, exposed through
 * read-only properties.
 */
using System;
using System.Runtime.Serialization;

namespace SimsServiceHost.Common.Services.Model.Packages.AgoraFmsClient
{
    [DataContract]
    public class FmsDatabase
    {
        /// <summary>
        /// The DataMember attributes sit on the private fields. Serialization therefore reads and
        /// writes these fields directly, and the read-only properties stay out of the contract.
        /// </summary>
        [DataMember]
        readonly Guid _id;

        [DataMember]
        readonly string _name;

        [DataMember]
        readonly string _server;

        [DataMember]
        readonly string _username;

        [DataMember]
        readonly string _password;

        public FmsDatabase(Guid id, string name, string server, string username, string password)
        {
            _id = id;
            _name = name;
            _server = server;
            _username = username;
            _password = password;
        }

        public Guid Id { get { return _id; } }
        public string Name { get { return _name; } }
        public string Server { get { return _server; } }
        public string Username { get { return _username; } }
        public string Password { get { return _password; } }
    }
}
