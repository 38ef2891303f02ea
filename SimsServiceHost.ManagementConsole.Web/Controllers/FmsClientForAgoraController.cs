/*
 * An MVC controller for a management console that edits one school's FMS database connection
 * entries and its encryption certificate thumbprint. The configuration service handles storage and
 * validation, and the school service supplies the school name. GET actions build the
 * ManageDatabase and ManageCertificate view models, and the matching POST actions send edits back
 * through the service and re-render the same view. Two JSON actions supply paged grid rows. Every
 * GET action uses zero-duration, no-store output caching, so each request reads the current
 * configuration.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.Services.Packages.AgoraFmsClient;
using SimsServiceHost.Common.Services;
using SimsServiceHost.ManagementConsole.Web.Models.Configuration.FMS;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    public partial class FmsClientForAgoraController : Controller
    {
        private readonly IAgoraFmsConfigurationService _agoraFmsConfigurationService;
        private readonly ISchoolService _schoolService;

        public FmsClientForAgoraController(IAgoraFmsConfigurationService agoraFmsConfigurationService, ISchoolService schoolService)
        {
            Condition.Requires<IAgoraFmsConfigurationService>(agoraFmsConfigurationService, "agoraFmsClientConfigurationService")
                     .IsNotNull();
            _agoraFmsConfigurationService = agoraFmsConfigurationService;
            _schoolService = schoolService;
        }

        [HttpGet]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        public virtual ActionResult Index(Guid schoolId)
        {
            // CuttingEdge.Conditions throws an ArgumentException here for an empty school id,
            // before any service call is made.
            Condition.Requires(schoolId)
                     .IsNotEqualTo(Guid.Empty);

            var school = _schoolService.GetSingleSchool(schoolId);
            // Only the school's name is read, and the model carries no database list.
            return View(new ManageFmsDatabases { SchoolId = schoolId, SchoolName = school.SchoolName });
        }

        [HttpPost]
        public virtual ActionResult AgoraFmsDeleteDatabase(Guid schoolId, Guid id)
        {
            Condition.Requires(schoolId)
                     .IsNotEqualTo(Guid.Empty);
            Condition.Requires(id)
                     .IsNotEqualTo(Guid.Empty);

            _agoraFmsConfigurationService.DeleteFmsDatabase(schoolId, id);
            // The response body is empty, so the caller learns the outcome only from the response
            // status.
            return Content(string.Empty);
        }

        [HttpGet]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        public virtual ActionResult AgoraFmsAddDatabase(Guid schoolId)
        {
            Condition.Requires(schoolId)
                     .IsNotEqualTo(Guid.Empty);

            var encryptionCert = _agoraFmsConfigurationService.GetCertificateThumbPrint(schoolId);
            // With no thumbprint configured, an empty result is returned and no add form is shown.
            if (encryptionCert == string.Empty)
                return new EmptyResult();

            // Because of the check above, the encryption flag is true on this path. An Id of
            // Guid.Empty marks the form as a new entry, while the update form carries the existing
            // id.
            return View("ManageDatabase", new ManageFmsDatabase { schoolId = schoolId, Id = Guid.Empty, HasCertificateForEncryption = encryptionCert != string.Empty });
        }

        [HttpGet]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        public virtual ActionResult AgoraFmsUpdateDatabase(Guid schoolId, Guid id)
        {
            Condition.Requires(schoolId)
                     .IsNotEqualTo(Guid.Empty);
            Condition.Requires(id)
                     .IsNotEqualTo(Guid.Empty);

            var database = _agoraFmsConfigurationService.GetFmsDatabase(schoolId, id);
            // Unlike the add action, the update form is still shown when no thumbprint exists,
            // with the encryption flag set to false.
            var encryptionCert = _agoraFmsConfigurationService.GetCertificateThumbPrint(schoolId);
            return View("ManageDatabase", new ManageFmsDatabase
            {
                schoolId = schoolId,
                Id = id,
                Name = database.Name,
                Password = database.Password,
                Server = database.Server,
                UserName = database.Username,
                HasCertificateForEncryption = encryptionCert != string.Empty
            });
        }

        [HttpPost]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        public virtual ActionResult AgoraFmsManageDatabase(ManageFmsDatabase model)
        {
            Condition.Requires(model)
                     .IsNotNull();

            if (ModelState.IsValid)
            {
                // The service validates the entry and returns the result. Errors go under the
                // empty key, so they appear as model-level messages rather than against a field.
                var result = _agoraFmsConfigurationService.SetFmsDatabase(model.schoolId, model.ToFmsDatabase());
                if (result.IsValid)
                    ViewBag.AddedSuccessfully = true;
                else
                    foreach (var error in result.Errors)
                        ModelState.AddModelError(string.Empty, error.Message);
            }
            // The flag is set to true without querying the service again, so the re-rendered form
            // behaves as if a certificate exists.
            model.HasCertificateForEncryption = true;
            return View("ManageDatabase", model);
        }

        [HttpGet]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        public virtual JsonResult AgoraFmsGetDatabases(Guid schoolId, int page, int pageSize)
        {
            Condition.Requires(schoolId)
                     .IsNotEqualTo(Guid.Empty);
            Condition.Requires(page)
                     .IsGreaterOrEqual(0);
            // Page is zero-based, and any pageSize of 1 or less is rejected, so each page holds at
            // least two rows.
            Condition.Requires(pageSize)
                     .IsGreaterThan(1);

            var databases = _agoraFmsConfigurationService.GetFmsDatabases(schoolId).ToArray();
            // Rows are sorted by name before paging. For example, page 2 with pageSize 10 skips 20
            // rows and returns rows 21 to 30. TotalRows counts every row the service returned, not
            // just this page.
            var pagedDatabases = databases.OrderBy(x => x.Name).Skip(page * pageSize).Take(pageSize);
            return Json(new { Page = pagedDatabases, TotalRows = databases.Count() }, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        public virtual JsonResult AgoraFmsClientLicensedSimsInstallations(int page, int pageSize)
        {
            Condition.Requires(page)
                     .IsGreaterOrEqual(0);
            Condition.Requires(pageSize)
                     .IsGreaterThan(1);

            // Here the service does the paging and counting itself, rather than this controller
            // slicing an in-memory array.
            var pagingResult = _agoraFmsConfigurationService.GetLicensedFmsInstallations(page, pageSize);

            return Json(new { Page = pagingResult.Page, TotalRows = pagingResult.TotalRows }, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        public virtual ActionResult AgoraFmsGetCertificateThumbprint(Guid schoolId, bool hasBeenRedirected)
        {
            // This action does not validate the school id. The thumbprint, even if empty, goes
            // into the view together with the hasBeenRedirected flag.
            var thumbprint = _agoraFmsConfigurationService.GetCertificateThumbPrint(schoolId);
            return View("ManageCertificate", new ManageCertificate { CertificateThumbprint = thumbprint, Id = schoolId, HasBeenRedirected = hasBeenRedirected });
        }

        [HttpPost]
        [OutputCache(Duration = 0, VaryByParam = "*", NoStore = true)]
        public virtual ActionResult AgoraFmsManageCertificateThumbprint(ManageCertificate model)
        {
            Condition.Requires(model)
                     .IsNotNull();

            if (ModelState.IsValid)
            {
                // The service takes the thumbprint first and the school id second, which comes
                // from the model's Id.
                var result = _agoraFmsConfigurationService.SetCertificateThumbprint(model.CertificateThumbprint, model.Id);
                if (result.IsValid)
                    ViewBag.AddedSuccessfully = true;
                else
                    foreach (var error in result.Errors)
                        ModelState.AddModelError(string.Empty, error.Message);
            }
            // The posted model is re-rendered whether or not saving succeeded, so the entered
            // thumbprint stays visible next to any errors.
            return View("ManageCertificate", model);
        }
    }
}
