/*
 * Converts one SIMS8Connection model to an XElement and back for Multiview settings.
 */
using System.Xml.Linq;
using SimsServiceHost.Common.Services.Model.Packages.Multiview;

namespace SimsServiceHost.Services.Packages.Multiview
{
    internal interface IMultiviewSettingSerialiser
    {
        XElement Serialise(SIMS8Connection sims8Connection);

        SIMS8Connection Deserialise(XElement serialisedData);
    }
}
