using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Web.Mvc;
using CuttingEdge.Conditions;
using SimsServiceHost.Domain;
using SimsServiceHost.ManagementConsole.Web.Filters;
using SimsServiceHost.ManagementConsole.Web.Models;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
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
