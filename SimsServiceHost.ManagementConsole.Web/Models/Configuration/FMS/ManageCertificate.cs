/*
 * Form model that carries one certificate thumbprint, plus an Id and a redirect flag, for the FMS
 * configuration pages.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SimsServiceHost.ManagementConsole.Web.Models.Configuration.FMS
{
    public class ManageCertificate
    {
        public bool HasBeenRedirected { get; set; }

        public System.Guid Id { get; set; }

        /// <summary>
        /// The regex accepts exactly 40 hexadecimal characters in either case, with no spaces or
        /// separators.
        /// </summary>
        [Required]      
        [RegularExpression("^[a-fA-F0-9]{40}$", ErrorMessage = "Must be 40 characters long and can only contain letters 'a' to 'f' and numbers.")]
        [Display(Name = "Certificate Thumbprint")]
        public string CertificateThumbprint { get; set; }
    }
}
