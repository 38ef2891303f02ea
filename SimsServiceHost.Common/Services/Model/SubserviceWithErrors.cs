/*
 * Pairs a sub-service with the ValidationResult for it, both as public serialized fields.
 */
using SimsServiceHost.Common.Models;
using System.Runtime.Serialization;

namespace SimsServiceHost.Common.Services.Model
{
    [DataContract]
    public class SubserviceWithErrors
    {
        [DataMember]
        public SubService SubService;

        [DataMember]
        public ValidationResult ErrorResults;
    }
}
