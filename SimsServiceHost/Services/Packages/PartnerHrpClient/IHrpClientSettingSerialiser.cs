using System.Xml.Linq;
using SimsServiceHost.Common.Services.Model.Packages.PartnerHrpClient;

namespace SimsServiceHost.Services.Packages.PartnerHrpClient
{
    /// <summary>
    /// Factory for methods used for constructing, storing and retrieving <see cref="HrpClientSetting"/> 
    /// </summary>
    internal interface IHrpClientSettingSerialiser
    {
        /// <summary>
        /// Serialise and Deserialise must use the same element names so that a setting round-trips.
        /// </summary>
        XElement Serialise(HrpClientSetting hrpClientSetting);

        HrpClientSetting Deserialise(XElement serialisedData);
    }
}
