/*
 * Describes a server's package index: its package list, its server version and its last
 * modification time, which Modifed sets to the local current time.
 */
using System;
using System.Collections.Generic;
using SimsServiceHost.Packages.Models;

namespace SimsServiceHost.Model
{
    public class ServerIndex
    {
        public IList<PackageInfo> Packages { get; set; }

        public SimsServiceHost.Common.Version ServerVersion { get; set; }

        public DateTime ModifiedOn { get; set; }

        public void Modifed()
        {
            ModifiedOn = DateTime.Now;
        }
    }
}
