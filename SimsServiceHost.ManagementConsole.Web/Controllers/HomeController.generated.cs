namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Routing;
    using T4MVC;
    public partial class HomeController
    {
        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public virtual System.Web.Mvc.JsonResult ServiceData()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.ServiceData);
        }
        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public virtual System.Web.Mvc.JsonResult Start()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.Start);
        }
        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public virtual System.Web.Mvc.JsonResult Stop()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.Stop);
        }
        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public virtual System.Web.Mvc.JsonResult RestartService()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.RestartService);
        }
        
        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        protected HomeController(Dummy d) { }
        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        protected RedirectToRouteResult RedirectToAction(ActionResult result)
        {
            var callInfo = result.GetT4MVCResult();
            return RedirectToRoute(callInfo.RouteValueDictionary);
        }

        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        protected RedirectToRouteResult RedirectToAction(Task<ActionResult> taskResult)
        {
            return RedirectToAction(taskResult.Result);
        }

        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        protected RedirectToRouteResult RedirectToActionPermanent(ActionResult result)
        {
            var callInfo = result.GetT4MVCResult();
            return RedirectToRoutePermanent(callInfo.RouteValueDictionary);
        }

        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        protected RedirectToRouteResult RedirectToActionPermanent(Task<ActionResult> taskResult)
        {
            return RedirectToActionPermanent(taskResult.Result);
        }

        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        public HomeController Actions { get { return MVC.Home; } }
        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Area = "";
        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Name = "Home";
        [GeneratedCode("T4MVC", "2.0")]
        public const string NameConst = "Home";
        static readonly ActionNamesClass s_actions = new ActionNamesClass();
        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        public ActionNamesClass ActionNames { get { return s_actions; } }
        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        public class ActionNamesClass
        {
            public readonly string Index = "Index";
            public readonly string SettingsFileErrorPage = "SettingsFileErrorPage";
            public readonly string Error = "Error";
            public readonly string About = "About";
            public readonly string ServiceData = "ServiceData";
            public readonly string Start = "Start";
            public readonly string Stop = "Stop";
            public readonly string NumberOfAutoUpdates = "NumberOfAutoUpdates";
            public readonly string NumberOfAutoUpdateErrors = "NumberOfAutoUpdateErrors";
            public readonly string AssemblyVersion = "AssemblyVersion";
            public readonly string IsThereAPackageToInstall = "IsThereAPackageToInstall";
            public readonly string GetRestartServicesFlag = "GetRestartServicesFlag";
            public readonly string ApplyAllChanges = "ApplyAllChanges";
            public readonly string RestartService = "RestartService";
        }

        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        public class ActionNameConstants
        {
            public const string Index = "Index";
            public const string SettingsFileErrorPage = "SettingsFileErrorPage";
            public const string Error = "Error";
            public const string About = "About";
            public const string ServiceData = "ServiceData";
            public const string Start = "Start";
            public const string Stop = "Stop";
            public const string NumberOfAutoUpdates = "NumberOfAutoUpdates";
            public const string NumberOfAutoUpdateErrors = "NumberOfAutoUpdateErrors";
            public const string AssemblyVersion = "AssemblyVersion";
            public const string IsThereAPackageToInstall = "IsThereAPackageToInstall";
            public const string GetRestartServicesFlag = "GetRestartServicesFlag";
            public const string ApplyAllChanges = "ApplyAllChanges";
            public const string RestartService = "RestartService";
        }


        static readonly ActionParamsClass_ServiceData s_params_ServiceData = new ActionParamsClass_ServiceData();
        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        public ActionParamsClass_ServiceData ServiceDataParams { get { return s_params_ServiceData; } }
        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        public class ActionParamsClass_ServiceData
        {
            public readonly string page = "page";
            public readonly string pageSize = "pageSize";
            public readonly string sortColumn = "sortColumn";
            public readonly string sortOrder = "sortOrder";
        }
        static readonly ActionParamsClass_Start s_params_Start = new ActionParamsClass_Start();
        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        public ActionParamsClass_Start StartParams { get { return s_params_Start; } }
        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        public class ActionParamsClass_Start
        {
            public readonly string fqn = "fqn";
        }
        static readonly ActionParamsClass_Stop s_params_Stop = new ActionParamsClass_Stop();
        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        public ActionParamsClass_Stop StopParams { get { return s_params_Stop; } }
        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        public class ActionParamsClass_Stop
        {
            public readonly string fqn = "fqn";
        }
        static readonly ActionParamsClass_RestartService s_params_RestartService = new ActionParamsClass_RestartService();
        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        public ActionParamsClass_RestartService RestartServiceParams { get { return s_params_RestartService; } }
        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        public class ActionParamsClass_RestartService
        {
            public readonly string fullyQualifiedName = "fullyQualifiedName";
        }
        static readonly ViewsClass s_views = new ViewsClass();
        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        public ViewsClass Views { get { return s_views; } }
        [GeneratedCode("T4MVC", "2.0")] [DebuggerNonUserCode]
        public class ViewsClass
        {
            static readonly _ViewNamesClass s_ViewNames = new _ViewNamesClass();
            public _ViewNamesClass ViewNames { get { return s_ViewNames; } }
            public class _ViewNamesClass
            {
                public readonly string About = "About";
                public readonly string Error = "Error";
                public readonly string Index = "Index";
                public readonly string SettingsFileErrorPage = "SettingsFileErrorPage";
            }
            public readonly string About = "~/Views/Home/About.cshtml";
            public readonly string Error = "~/Views/Home/Error.cshtml";
            public readonly string Index = "~/Views/Home/Index.cshtml";
            public readonly string SettingsFileErrorPage = "~/Views/Home/SettingsFileErrorPage.cshtml";
        }
    }
}
