/*
 * Converts a collection of FmsDatabase models to one XElement and back again.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using SimsServiceHost.Common.Services.Model.Packages.AgoraFmsClient;

namespace SimsServiceHost.Services.Packages.AgoraFmsClient
{
    internal interface IFmsClientForAgoraFmsDatabasesSerialiser
    {
        XElement Serialise(IEnumerable<FmsDatabase> fmsDataBases);

        IEnumerable<FmsDatabase> Deserialise(XElement serialisedData);
    }
}
