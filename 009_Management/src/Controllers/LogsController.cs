using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Web.Mvc;
using SimsServiceHost.ManagementConsole.Web.Controllers.Abstraction;
using SimsServiceHost.ManagementConsole.Web.Log;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    public partial class LogsController : ManagementConsoleControllerBase
    {
        public virtual ActionResult Index()
        {
            return View();
        }

        public virtual JsonResult GetLog(string logFileName, string logDate)
        {
            var date = (DateTimeOffset) DateTime.Now;
            if (!string.IsNullOrEmpty(logDate))
            {
                date = DateTimeOffset.Parse(logDate);
            }

            var log = LogService.GetLog(logFileName, date);

            if (log == null)
            {
                return Json(new { logContents = "" }, JsonRequestBehavior.AllowGet);
            }

            log.Body = WebUtility.HtmlEncode(log.Body);
            log.Body = log.Body.Replace("\r\n", "\n");
            log.Body = log.Body.Replace("\n", "<br>");

            var logContents = new StringBuilder();
            logContents.AppendFormat(@"<strong>{0:G} ({1} bytes)</strong><br><br>{2}", log.LastModificationDate, log.Length, log.Body);

            return Json(new { logContents = logContents.ToString() }, JsonRequestBehavior.AllowGet);
        }
    }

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
