using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Web.Mvc;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    [GeneratedCode("T4MVC", "2.0")]
    [DebuggerNonUserCode]
    public class T4MVC_LogsController : LogsController
    {
        public T4MVC_LogsController() : base(T4MVC.Dummy.Instance)
        {
        }

        [NonAction]
        public override ActionResult Index()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.Index, null);
        }

        [NonAction]
        public override JsonResult GetLog(string logFileName, string logDate)
        {
            var callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.GetLog, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "logFileName", logFileName);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "logDate", logDate);
            return callInfo;
        }
    }
}
