/*
 * Reads or writes any reference-type payload from or to a stream.
 */
using System.IO;

namespace SimsServiceHost.InternalServices
{
    internal interface ISerializer
    {
        T Deserialize<T>(Stream stream) where T : class;

        void Serialize<T>(Stream stream, T payload) where T : class;
    }
}
