using SimsServiceHost.ManagementConsole.Web.Helpers;
using SimsServiceHost.ManagementConsole.Web.Models.Logs;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    public class LogsController : Controller
    {
        private readonly Common.Services.ISubServiceManager _subServiceManager;

        [GeneratedCode("T4MVC", "2.0")]
        public const string NameConst = "Logs";
        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Area = "";
        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Name = "Logs";

        public LogsController(Common.Services.ISubServiceManager subServiceManager)
        {
            _subServiceManager = subServiceManager;
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        public virtual ActionResult Index()
        {
            var fqnsWithDates = _subServiceManager.GetLogsForMenu();

            return View(new LogsViewModel { PackageFqnsWithDatesOfLogs = fqnsWithDates });
        }
        
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        public virtual JsonResult GetLog(string logFileName, string logDate)
        {
            var logLines = _subServiceManager.GetLog(logFileName, logDate);
            var encodedLogLines = logLines.Select(x => Server.HtmlEncode(x));

            return new MaxJsonResult {Data = encodedLogLines, MaxJsonLength = int.MaxValue, JsonRequestBehavior = JsonRequestBehavior.AllowGet};
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        protected LogsController(T4MVC.Dummy d)
        {
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        protected RedirectToRouteResult RedirectToAction(ActionResult result)
        {
            var callInfo = result.GetT4MVCResult();
            return RedirectToRoute(callInfo.RouteValueDictionary);
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        protected RedirectToRouteResult RedirectToAction(Task<ActionResult> taskResult)
        {
            return RedirectToAction(taskResult.Result);
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        protected RedirectToRouteResult RedirectToActionPermanent(ActionResult result)
        {
            var callInfo = result.GetT4MVCResult();
            return RedirectToRoutePermanent(callInfo.RouteValueDictionary);
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        protected RedirectToRouteResult RedirectToActionPermanent(Task<ActionResult> taskResult)
        {
            return RedirectToActionPermanent(taskResult.Result);
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public virtual JsonResult GetLog()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.GetLog, null);
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public LogsController Actions
        {
            get { return MVC.Logs; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionNamesClass ActionNames
        {
            get { return s_actions; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_GetLog GetLogParams
        {
            get { return s_params_GetLog; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ViewsClass Views
        {
            get { return s_views; }
        }

        private static readonly ActionNamesClass s_actions = new ActionNamesClass();
        private static readonly ActionParamsClass_GetLog s_params_GetLog = new ActionParamsClass_GetLog();
        private static readonly ViewsClass s_views = new ViewsClass();

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionNamesClass
        {
            public readonly string Index = "Index";
            public readonly string GetLog = "GetLog";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionNameConstants
        {
            public const string Index = "Index";
            public const string GetLog = "GetLog";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_GetLog
        {
            public readonly string logFileName = "logFileName";
            public readonly string logDate = "logDate";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ViewsClass
        {
            private static readonly _ViewNamesClass s_ViewNames = new _ViewNamesClass();

            public _ViewNamesClass ViewNames
            {
                get { return s_ViewNames; }
            }

            public readonly string Index = "~/Views/Logs/Index.cshtml";

            public class _ViewNamesClass
            {
                public readonly string Index = "Index";
            }
        }
    }
}
