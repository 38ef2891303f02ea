using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Web.Mvc;
using CuttingEdge.Conditions;
using SimsController.Backend.Library;
using SimsServiceHost.Common.Services.Packages.Updates;
using SimsServiceHost.Domain;
using SimsServiceHost.ManagementConsole.Web.Controllers.Abstraction;
using SimsServiceHost.ManagementConsole.Web.Filters;
using SimsServiceHost.ManagementConsole.Web.Log;
using SimsServiceHost.ManagementConsole.Web.Models;
using SimsServiceHost.ManagementConsole.Web.Models.Shared;
using SimsServiceHost.Utilities;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    [SetCachingHeaders]
    public partial class PackagesController : ManagementConsoleDatabaseControllerBase
    {
        public virtual ActionResult Manage()
        {
            return View();
        }

        public override JsonResult CheckForPackagesData(int page, int pageSize, string sortColumn, string sortOrder)
        {
            try
            {
                var state = Automation.GetService<IStateService>().State.ServicesAndPackages;
                var allServices = state.Values;

                var pagedQuery =
                    PageMapper.MapTo<IHostablePackage, object>(
                        s =>
                            new
                            {
                                Package = s.ToString(),
                                s.Version,
                                s.MinimumSimsVersion,
                                s.MaximumSimsVersion
                            },
                        allServices, page, pageSize,
                        sortColumn, sortOrder);
                return Json(new
                {
                    pagedQuery.Items,
                    pagedQuery.CurrentPage,
                    pagedQuery.PageSize,
                    pagedQuery.TotalItemsCount
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                Log.Logger.Error(e.Message);
                Log.Logger.Debug($"Cannot extract installed packages. Error message: {e.Message}. Inner exception: { e.InnerException}. Stack trace {e.StackTrace}.");
                return new JsonErrorResponse(@"Error: Cannot extract installed packages. " + GetTip());
            }
        }

        public virtual ActionResult ReleaseNotes(string versionQualifiedPackage)
        {
            Condition.Requires(versionQualifiedPackage).IsNotNullOrWhiteSpace();
            var text = string.Empty;
            try
            {
                text = Automation.GetService<IStateService>()
                    .TryToComputeUpdatableMessageDependingOnState(versionQualifiedPackage);
                text = text.Replace(Environment.NewLine, @"<br />");
                ViewBag.PackageName = versionQualifiedPackage;
            }
            catch (Exception e)
            {
                Log.Logger.Error(e.Message);
                Log.Logger.Debug($"Cannot display release notes of package. Error message: { e.Message}. Inner exception: { e.InnerException }. Stack trace { e.StackTrace }.");
                ViewBag.Error = $@"Error: {Messages.RetrievingPackageReleaseNotesErrorMessage} {GetTip()}";
            }
            return View(@"ReleaseNotes", (object)text);
        }

        public override JsonResult Install(string fqns)
        {
            Condition.Requires(FileUtilities.CaseSensitiveEquals(FileUtilities.AllVersionsForFullyQualifiedNamespaceHaveTheSameName(fqns), true));
            try
            {
                Automation.GetService<IStateService>().Install(fqns);
                SingletonAuditBuilder.GetInstance().WriteDescription(ClientUserId, "Install Package", fqns);
                return new JsonSuccessResponse(fqns);
            }
            catch (Exception e)
            {
                Log.Logger.Error(e.Message);
                Log.Logger.Debug($"Cannot install package(s). Error message: { e.Message }. Inner exception: { e.InnerException }. Stack trace {e.StackTrace}.");
                return new JsonErrorResponse(@"Error: Cannot install package(s) " + fqns + @". " + GetTip());
            }
        }

        public override JsonResult GetPackageCompatibilityOfSchoolSimsVersion(string fullyQualifiedName, string version, string minimumSimsVersion, string maximumSimsVersion)
        {
            var isCompatible = SchoolSimsVersionCompatibilityChecker.IsCompatible(out var schoolSimsVersion,
                out var failureReason, minimumSimsVersion, maximumSimsVersion);
            if (!isCompatible)
            {
                if (schoolSimsVersion != null)
                {
                    return Json(
                        $"This school's SIMS version is {schoolSimsVersion} and this is incompatible with version {version} of this package. Please contact your support provider for any assistance you may need.",
                        JsonRequestBehavior.AllowGet);
                }

                Log.Logger.Info(failureReason);
                return Json(
                    $"The school's SIMS version is incompatible with this version of this package. Please contact your support provider for any assistance you may need.",
                    JsonRequestBehavior.AllowGet);
            }
            return Json(string.Empty, JsonRequestBehavior.AllowGet);
        }

        public override JsonResult HasReadJsonFileSuccessfully()
        {
            var hasReadJsonFileSuccessfully = Automation.GetService<IPackageStorer>().HasReadJsonFileSuccessfully;
            if (!hasReadJsonFileSuccessfully)
            {
                SchoolSimsVersionCompatibilityChecker.LogIfFileExists();
            }

            return Json(hasReadJsonFileSuccessfully, JsonRequestBehavior.AllowGet);
        }

        public override RedirectToRouteResult Close()
        {
            SchoolSimsVersionCompatibilityChecker.DeleteIfFileExists();
            return RedirectToAction(MVC.Home.Index());
        }
    }

    [GeneratedCode("T4MVC", "2.0")]
    [DebuggerNonUserCode]
    public class T4MVC_PackagesController : PackagesController
    {
        public T4MVC_PackagesController() : base(T4MVC.Dummy.Instance)
        {
        }

        [NonAction]
        public override ActionResult Manage()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.Manage, null);
        }

        [NonAction]
        public override JsonResult CheckForPackagesData(int page, int pageSize, string sortColumn, string sortOrder)
        {
            var callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.CheckForPackagesData, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "page", page);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "pageSize", pageSize);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "sortColumn", sortColumn);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "sortOrder", sortOrder);
            return callInfo;
        }

        [NonAction]
        public override ActionResult ReleaseNotes(string versionQualifiedPackage)
        {
            var callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.ReleaseNotes, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "versionQualifiedPackage", versionQualifiedPackage);
            return callInfo;
        }

        [NonAction]
        public override JsonResult Install(string fqns)
        {
            var callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.Install, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "fqns", fqns);
            return callInfo;
        }

        [NonAction]
        public override JsonResult GetPackageCompatibilityOfSchoolSimsVersion(string fullyQualifiedName, string version, string minimumSimsVersion, string maximumSimsVersion)
        {
            var callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.GetPackageCompatibilityOfSchoolSimsVersion, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "fullyQualifiedName", fullyQualifiedName);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "version", version);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "minimumSimsVersion", minimumSimsVersion);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "maximumSimsVersion", maximumSimsVersion);
            return callInfo;
        }

        [NonAction]
        public override JsonResult HasReadJsonFileSuccessfully()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.HasReadJsonFileSuccessfully, null);
        }

        [NonAction]
        public override RedirectToRouteResult Close()
        {
            return new T4MVC_System_Web_Mvc_RedirectToRouteResult(Area, Name, ActionNames.Close, null);
        }
    }
}
