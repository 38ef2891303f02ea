using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.Services.Packages.Configuration.JsonHelpers;
using SimsServiceHost.Domain;
using SimsServiceHost.ManagementConsole.Web.Controllers.Abstraction;
using SimsServiceHost.ManagementConsole.Web.Log;
using SimsServiceHost.ManagementConsole.Web.Models;
using SimsServiceHost.ManagementConsole.Web.Models.Configuration.FMS;
using SimsServiceHost.ManagementConsole.Web.Models.Shared;
using SimsServiceHost.ManagementConsole.Web.Services;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    public partial class FmsClientForAgoraController : ManagementConsoleDatabaseControllerBase
    {
        public virtual ActionResult Index(Guid schoolId)
        {
            EnsureARootStateServiceHost();
            var school = Repository.GetById<School>(schoolId);
            ViewBag.SchoolName = school.Name;
            return View();
        }

        public virtual ActionResult AgoraFmsDeleteDatabase(Guid schoolId, Guid id)
        {
            Logger.Info($"Attempting to delete Agora Fms database of identifier: {id}.");
            var result = FileManagementSystemDatabaseService.DeleteDatabase(schoolId, id);
            return null != result ?
                new HttpStatusCodeResult(HttpStatusCode.Conflict, result) : new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        public virtual ActionResult AgoraFmsAddDatabase(Guid schoolId)
        {
            var vm = new ManageFmsDatabase()
            {
                IsUpdate = false,
                SchoolIdentifier = schoolId
            };
            return View("AgoraFmsManageDatabase", vm);
        }

        public virtual ActionResult AgoraFmsUpdateDatabase(Guid schoolId, Guid id)
        {
            FileManagementSystemDatabase fileManagementSystemDatabase =
                FileManagementSystemDatabaseService.GetDatabaseDetails(schoolId, id);

            if (fileManagementSystemDatabase == null)
            {
                return RedirectToAction(MVC.FmsClientForAgora.Index(schoolId));
            }

            ManageFmsDatabase vm = PopulateViewModelFromDatabase(fileManagementSystemDatabase, false);
            return View("AgoraFmsManageDatabase", vm);
        }

        public virtual ActionResult AgoraFmsManageDatabase(ManageFmsDatabase model)
        {
            Condition.Requires(model).IsNotNull();

            if (null != model.Code && !AssertCodeIsUnique(model.Code, model.SchoolIdentifier))
            {
                ModelState.AddModelError(
                    $"{ViewData.TemplateInfo.GetFullHtmlFieldName(Reflector.GetMemberName<ManageFmsDatabase>(x => x.Code))}{ViewData.ModelMetadata.PropertyName}",
                    "Sorry, but that code is already in use");
            }

            if (ModelState.IsValid)
            {
                if (model.IsUpdate)
                {
                    FileManagementSystemDatabaseService.UpdateDatabase(model);
                }
                else
                {
                    FileManagementSystemDatabaseService.AddDatabase(model);
                }

                return RedirectToAction(MVC.FmsClientForAgora.Index(model.SchoolIdentifier));
            }

            return View(model);
        }

        public virtual JsonResult AgoraFmsGetDatabases(Guid schoolId, int page, int pageSize)
        {
            var allDatabases = FileManagementSystemDatabaseService.GetAllDatabases(schoolId);
            var paged = PageMapper.MapTo<FileManagementSystemDatabase, object>(
                value => new
                {
                    id = value.Id,
                    displayName = value.DisplayName,
                    hrpFmsUrl = value.HrpFmsUrl,
                    hrpFmsPort = value.HrpFmsPort,
                    usesSsl = value.UsesSsl,
                    accountName = value.AccountName,
                    code = value.Code
                }, allDatabases, page, pageSize, null, null);
            return Json(new
            {
                paged.Items,
                paged.CurrentPage,
                paged.PageSize,
                paged.TotalItemsCount
            }, JsonRequestBehavior.AllowGet);
        }

        public virtual JsonResult AgoraFmsClientLicensedSimsInstallations(int page, int pageSize)
        {
            var licensedSimsInstallations = FileManagementSystemDatabaseService.GetAllLicensedSimsInstallations();
            var paged = PageMapper.MapTo<LicensedSim, object>(licensedSimsInstallations
                    .Select(licensedSim => new
                    {
                        agdbChanged = licensedSim.AgdbChanged ? "Yes" : "No",
                        assessmentoChanged = licensedSim.AssessmentChanged ? "Yes" : "No",
                        studentoChanged = licensedSim.StudentChanged ? "Yes" : "No",
                        school = licensedSim.NameOfSchool,
                        localAuthorityId = licensedSim.LocalAuthorityId,
                        dfeSchoolNumber = licensedSim.DfeNumber,
                        ukprn = licensedSim.UkPrn
                    }), page,
                pageSize, null, null, true);
            return Json(new
            {
                paged.Items,
                paged.CurrentPage,
                paged.PageSize,
                paged.TotalItemsCount
            }, JsonRequestBehavior.AllowGet);
        }

        public virtual ActionResult AgoraFmsGetCertificateThumbprint(Guid schoolId, bool hasBeenRedirected)
        {
            var thumbprint = FileManagementSystemDatabaseService.GetFmsClientCertificateThumbprint(schoolId);

            if (string.IsNullOrEmpty(thumbprint))
            {
                return RedirectToAction(MVC.FmsClientForAgora.Index(schoolId));
            }

            var manageFmsCertificate = new ManageCertificate()
            {
                CertificateThumbprint = thumbprint,
                HasBeenRedirected = hasBeenRedirected,
                SchoolIdentifier = schoolId
            };
            return View(manageFmsCertificate);
        }

        public virtual ActionResult AgoraFmsManageCertificateThumbprint(ManageCertificate model)
        {
            if (ModelState.IsValid)
            {
                FileManagementSystemDatabaseService.StoreFmsClientCertificateThumbprint(model.SchoolIdentifier,
                    model.CertificateThumbprint);

                if (!model.HasBeenRedirected)
                {
                    TempData.Add(@"SuccessMessage", @"Certificate thumbprint has been updated.");
                }

                return RedirectToAction(MVC.FmsClientForAgora.Index(model.SchoolIdentifier));
            }
            return View(model);
        }
    }

    [GeneratedCode("T4MVC", "2.0")]
    [DebuggerNonUserCode]
    public class T4MVC_FmsClientForAgoraController : FmsClientForAgoraController
    {
        public T4MVC_FmsClientForAgoraController() : base(T4MVC.Dummy.Instance)
        {
        }

        [NonAction]
        public override ActionResult Index(Guid schoolId)
        {
            var callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.Index, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "schoolId", schoolId);
            return callInfo;
        }

        [NonAction]
        public override ActionResult AgoraFmsDeleteDatabase(Guid schoolId, Guid id)
        {
            var callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.AgoraFmsDeleteDatabase, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "schoolId", schoolId);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "id", id);
            return callInfo;
        }

        [NonAction]
        public override ActionResult AgoraFmsAddDatabase(Guid schoolId)
        {
            var callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.AgoraFmsAddDatabase, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "schoolId", schoolId);
            return callInfo;
        }

        [NonAction]
        public override ActionResult AgoraFmsUpdateDatabase(Guid schoolId, Guid id)
        {
            var callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.AgoraFmsUpdateDatabase, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "schoolId", schoolId);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "id", id);
            return callInfo;
        }

        [NonAction]
        public override ActionResult AgoraFmsManageDatabase(ManageFmsDatabase model)
        {
            var callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.AgoraFmsManageDatabase, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "model", model);
            return callInfo;
        }

        [NonAction]
        public override JsonResult AgoraFmsGetDatabases(Guid schoolId, int page, int pageSize)
        {
            var callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.AgoraFmsGetDatabases, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "schoolId", schoolId);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "page", page);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "pageSize", pageSize);
            return callInfo;
        }

        [NonAction]
        public override JsonResult AgoraFmsClientLicensedSimsInstallations(int page, int pageSize)
        {
            var callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.AgoraFmsClientLicensedSimsInstallations, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "page", page);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "pageSize", pageSize);
            return callInfo;
        }

        [NonAction]
        public override ActionResult AgoraFmsGetCertificateThumbprint(Guid schoolId, bool hasBeenRedirected)
        {
            var callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.AgoraFmsGetCertificateThumbprint, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "schoolId", schoolId);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "hasBeenRedirected", hasBeenRedirected);
            return callInfo;
        }

        [NonAction]
        public override ActionResult AgoraFmsManageCertificateThumbprint(ManageCertificate model)
        {
            var callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.AgoraFmsManageCertificateThumbprint, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "model", model);
            return callInfo;
        }
    }
}
