/*
 * Holds a certificate thumbprint and a list of FMS database entries as one settings shape.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using SimsService.Package.Configuration.Models;
using SimsService.Package.Configuration.Models.JsonConverters;

internal class AgoraClientsForFmsConfig
{
    public string CertificateThumbprint { get; set; }
    
    public List<Database> FmsDatabases { get; set; }
}
