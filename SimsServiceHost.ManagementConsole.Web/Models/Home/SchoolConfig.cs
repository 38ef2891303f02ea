/*
 * Plain data shapes: a node holding a list of schools, each with a Uid, a Type and a nested Config
 * of client credentials.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SimsServiceHost.ManagementConsole.Web.Models.Home
{
    public class SchoolNode
    {
        public List<SchoolConfig> Schools { get; set; }
    }

    public class SchoolConfig
    {
        public string Uid { get; set; }

        public SchoolConfigDetails Config { get; set; }

        public string Type { get; set; }
    }
    
    /// <summary>
    /// Holds the client id, secret and DexPassword for one school's Config entry, as plain strings.
    /// </summary>
    public class SchoolConfigDetails
    {
        public string ClientId { get; set; }

        public string Secret { get; set; }

        public string DexPassword { get; set; }
    }
}
