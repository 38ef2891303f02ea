/*
 * Pairs a sub-service status with the ValidationResult gathered for it, as public serialized
 * fields.
 */
using SimsServiceHost.Common.Enums;
using SimsServiceHost.Common.Models;
using System.Runtime.Serialization;

namespace SimsServiceHost.Common.Services.Model
{
    [DataContract]
    public class SubServiceStatusWithErrors
    {
        [DataMember]
        public SubServiceStatus SubServiceStatus;

        [DataMember]
        public ValidationResult ErrorResults;
    }
}
