/*
 * Wraps a single CassiniDev server per adapter instance and passes Start, Stop and NormalizeUrl
 * calls straight through to it.
 */
using System.Net;
using CassiniDev;

namespace SimsServiceHost.CassiniWebAdapter
{
    internal class CassiniWebAdapter : IWebServer
    {
        /// <summary>
        /// Created together with the adapter, so each adapter instance owns its own server.
        /// </summary>
        private readonly CassiniDevServer _webServer = new CassiniDevServer();

        #region IWebServer Members

        public void Start( string folder, int port, string rootPath, string hostName, bool external )
        {
            // External servers bind to IPAddress.Any, which accepts connections on every network
            // interface. Otherwise the overload without an address is used.
            if ( external )
            {
                _webServer.StartServer( folder, IPAddress.Any, port, rootPath, hostName );
                return;
            }

            _webServer.StartServer( folder, port, rootPath, hostName );
        }        

        public void Stop()
        {
            _webServer.StopServer();
        }

        public string NormalizeUrl( string url )
        {
            return _webServer.NormalizeUrl( url );
        }

        #endregion
    }
}
