/*
 * Asymmetric: Serialise returns a string, while Deserialise reads the key from an XElement.
 */
using System.Xml.Linq;

namespace SimsServiceHost.Services.Packages.TeacherAppServices
{
    internal interface ITeacherAppServicesConfigurationSerializer
    {
        string Serialise(string activationKey);

        string Deserialise(XElement serialisedData);
    }
}
