// Part of the CassiniDev stand-in: the object that lives in the site's ASP.NET AppDomain and runs
// each request through System.Web, and the request/response record passed between the domains.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Configuration;

namespace CassiniDev
{
    [Serializable]
    public class Exchange
    {
        public string Verb;
        public string RawUrl;
        public string Protocol;
        public string[][] Headers;
        public byte[] Body;
        public string LocalAddress;
        public int LocalPort;
        public string RemoteAddress;
        public int RemotePort;

        public int Status = 200;
        public string StatusDescription = "OK";
        public List<string[]> ResponseHeaders = new List<string[]>();
        public byte[] ResponseBody;
    }

    public class Host : MarshalByRefObject
    {
        public Host()
        {
            // ASP.NET on Windows creates the compilation tempDirectory the site names; Mono's does not.
            var compilation = (CompilationSection)WebConfigurationManager.GetSection("system.web/compilation");
            if (!string.IsNullOrEmpty(compilation.TempDirectory))
            {
                Directory.CreateDirectory(compilation.TempDirectory);
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public Exchange ProcessRequest(Exchange exchange)
        {
            var workerRequest = new WorkerRequest(exchange);
            HttpRuntime.ProcessRequest(workerRequest);
            workerRequest.Completed.WaitOne();
            return exchange;
        }
    }
}
