using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Web.Mvc;
using CuttingEdge.Conditions;
using SimsServiceHost.Domain;
using SimsServiceHost.ManagementConsole.Web.Models.Configuration.Multiview;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    [GeneratedCode("T4MVC", "2.0")]
    [DebuggerNonUserCode]
    public class T4MVC_MultiviewConfigurationController : MultiviewConfigurationController
    {
        public T4MVC_MultiviewConfigurationController() : base(T4MVC.Dummy.Instance)
        {
        }

        [NonAction]
        public override ActionResult LoadMultiview(Guid schoolId)
        {
            var callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.LoadMultiview, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "schoolId", schoolId);
            return callInfo;
        }

        [NonAction]
        public override ActionResult ManageMultiviewConfiguration(ManageSIM8Connection model)
        {
            var callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.ManageMultiviewConfiguration, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "model", model);
            return callInfo;
        }
    }
}
