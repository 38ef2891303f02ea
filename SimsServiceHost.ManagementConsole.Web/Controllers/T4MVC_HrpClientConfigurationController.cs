using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Web.Mvc;
using CuttingEdge.Conditions;
using SimsServiceHost.Domain;
using SimsServiceHost.ManagementConsole.Web.Models.Configuration.HrpClient;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    [GeneratedCode("T4MVC", "2.0")]
    [DebuggerNonUserCode]
    public class T4MVC_HrpClientConfigurationController : HrpClientConfigurationController
    {
        public T4MVC_HrpClientConfigurationController() : base(T4MVC.Dummy.Instance)
        {
        }

        [NonAction]
        public override ActionResult HrpClientForPartner(Guid schoolId)
        {
            var callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.HrpClientForPartner, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "schoolId", schoolId);
            return callInfo;
        }

        [NonAction]
        public override ActionResult ManageHrpClient(ManageHrpSetting model, string compoundTime)
        {
            var callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.ManageHrpClient, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "model", model);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "compoundTime", compoundTime);
            return callInfo;
        }
    }
}
