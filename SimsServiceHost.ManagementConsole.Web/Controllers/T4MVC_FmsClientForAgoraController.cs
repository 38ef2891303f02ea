using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using CuttingEdge.Conditions;
using SimsServiceHost.Domain;
using SimsServiceHost.ManagementConsole.Web.Models;
using SimsServiceHost.ManagementConsole.Web.Models.Configuration.FMS;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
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
