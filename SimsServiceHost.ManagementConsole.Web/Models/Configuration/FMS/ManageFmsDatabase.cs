/*
 * Two FMS view models: a school row for listing databases, and a database connection form. The
 * form converts itself into the FmsDatabase domain type.
 */
using System;
using System.ComponentModel.DataAnnotations;
using SimsServiceHost.Common.Services.Model.Packages.AgoraFmsClient;

namespace SimsServiceHost.ManagementConsole.Web.Models.Configuration.FMS
{
    public class ManageFmsDatabases
    {
        public Guid SchoolId { get; set; }

        public string SchoolName { get; set; }
    }

    /// <summary>
    /// Every field shown on the form is required. HasCertificateForEncryption is a plain field
    /// defaulting to false and is not passed on by ToFmsDatabase.
    /// </summary>
    public class ManageFmsDatabase
    {
        public System.Guid schoolId { get; set; }

        public System.Guid Id { get; set; }

        [Required]
        [Display(Name = "Name")]
        public string Name { get; set; }

        [Required]
        [Display(Name = "Server")]
        public string Server { get; set; }

        [Required]
        [Display(Name = "Username")]
        public string UserName { get; set; }

        [Required]
        [Display(Name = "Password")]
        public string Password { get; set; }
        public bool HasCertificateForEncryption = false;

        public FmsDatabase ToFmsDatabase()
        {
            // While Id is Guid.Empty, each call generates a new Guid, so two calls on the same
            // unsaved model return different identifiers.
            return new FmsDatabase(Id == Guid.Empty ? Guid.NewGuid() : Id, Name, Server, UserName, Password);
        }
    }
}
