/*
 * Immutable validation message with optional names of the properties it concerns; serialization
 * works on the private fields.
 */
using System;
using System.Runtime.Serialization;

namespace SimsServiceHost.Common.Models
{
    [DataContract]
    public class ValidationError
    {
        [DataMember]
        private readonly string _message;
        [DataMember]
        private readonly string[] _properties;

        public ValidationError(string message)
            : this(message, null)
        {
        }

        public ValidationError(string message, string[] properties)
        {
            // Both null and empty messages throw ArgumentNullException; properties may be null,
            // which is what the one-argument constructor passes.
            if (string.IsNullOrEmpty(message)) throw new ArgumentNullException("message", "Message of validation error null or empty.");

            _message = message;
            _properties = properties;
        }

        public string[] Properties
        {
            get { return _properties; }
        }

        public string Message
        {
            get { return _message; }
        }
    }
}
