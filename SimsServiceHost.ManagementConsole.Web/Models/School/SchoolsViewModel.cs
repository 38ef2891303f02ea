/*
 * View model with a single flag the schools page can use to show a no-schools error.
 */
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.Domain.Helpers;

namespace SimsServiceHost.ManagementConsole.Web.Models.School
{
    public class SchoolsViewModel
    {
        public bool ErrorNoSchools { get; set; }
    }

}
