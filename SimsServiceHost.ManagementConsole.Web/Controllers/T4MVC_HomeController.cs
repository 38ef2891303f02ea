using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Web.Mvc;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.Extensions;
using SimsServiceHost.Domain;
using SimsServiceHost.ManagementConsole.Web.Models;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    [GeneratedCode("T4MVC", "2.0")]
    [DebuggerNonUserCode]
    public class T4MVC_HomeController : HomeController
    {
        public T4MVC_HomeController() : base(T4MVC.Dummy.Instance)
        {
        }

        [NonAction]
        public override ActionResult Index()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.Index, null);
        }

        [NonAction]
        public override ActionResult SettingsFileErrorPage()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.SettingsFileErrorPage, null);
        }

        [NonAction]
        public override ActionResult Error()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.Error, null);
        }

        [NonAction]
        public override ActionResult About()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.About, null);
        }

        [NonAction]
        public override JsonResult ServiceData(int page, int pageSize, string sortColumn, string sortOrder)
        {
            var callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.ServiceData, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "page", page);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "pageSize", pageSize);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "sortColumn", sortColumn);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "sortOrder", sortOrder);
            return callInfo;
        }

        [NonAction]
        public override JsonResult Start(string fqn)
        {
            var callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.Start, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "fqn", fqn);
            return callInfo;
        }

        [NonAction]
        public override JsonResult Stop(string fqn)
        {
            var callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.Stop, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "fqn", fqn);
            return callInfo;
        }

        [NonAction]
        public override JsonResult NumberOfAutoUpdates()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.NumberOfAutoUpdates, null);
        }

        [NonAction]
        public override JsonResult NumberOfAutoUpdateErrors()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.NumberOfAutoUpdateErrors, null);
        }

        [NonAction]
        public override JsonResult AssemblyVersion()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.AssemblyVersion, null);
        }

        [NonAction]
        public override JsonResult IsThereAPackageToInstall()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.IsThereAPackageToInstall, null);
        }

        [NonAction]
        public override JsonResult GetRestartServicesFlag()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.GetRestartServicesFlag, null);
        }

        [NonAction]
        public override JsonResult ApplyAllChanges()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.ApplyAllChanges, null);
        }

        [NonAction]
        public override JsonResult RestartService(string fullyQualifiedName)
        {
            var callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.RestartService, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "fullyQualifiedName", fullyQualifiedName);
            return callInfo;
        }
    }
}
