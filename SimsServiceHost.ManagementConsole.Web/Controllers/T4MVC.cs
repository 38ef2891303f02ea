#region T4MVC

using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Web;
using System.Web.Routing;
using System.Web.Mvc;
using System.Web.Mvc.Ajax;
using System.Web.Mvc.Html;
using T4MVC;
#pragma warning disable 1591

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    [GeneratedCodeAttribute("T4MVC", "2.0"), DebuggerNonUserCodeAttribute()]
    public static class MVC
    {
        public static SimsServiceHost.ManagementConsole.Web.Controllers.FmsClientForAgoraController FmsClientForAgora = new SimsServiceHost.ManagementConsole.Web.Controllers.T4MVC_FmsClientForAgoraController();
        public static SimsServiceHost.ManagementConsole.Web.Controllers.HomeController Home = new SimsServiceHost.ManagementConsole.Web.Controllers.T4MVC_HomeController();
        public static SimsServiceHost.ManagementConsole.Web.Controllers.HrpClientConfigurationController HrpClientConfiguration = new SimsServiceHost.ManagementConsole.Web.Controllers.T4MVC_HrpClientConfigurationController();
        public static SimsServiceHost.ManagementConsole.Web.Controllers.LogsController Logs = new SimsServiceHost.ManagementConsole.Web.Controllers.T4MVC_LogsController();
        public static SimsServiceHost.ManagementConsole.Web.Controllers.MultiviewConfigurationController MultiviewConfiguration = new SimsServiceHost.ManagementConsole.Web.Controllers.T4MVC_MultiviewConfigurationController();
        public static SimsServiceHost.ManagementConsole.Web.Controllers.PackagesController Packages = new SimsServiceHost.ManagementConsole.Web.Controllers.T4MVC_PackagesController();
        public static SimsServiceHost.ManagementConsole.Web.Controllers.SchoolController School = new SimsServiceHost.ManagementConsole.Web.Controllers.T4MVC_SchoolController();
        public static SimsServiceHost.ManagementConsole.Web.Controllers.SettingsController Settings = new SimsServiceHost.ManagementConsole.Web.Controllers.T4MVC_SettingsController();
        public static SimsServiceHost.ManagementConsole.Web.Controllers.TeacherAppServicesConfigurationController TeacherAppServicesConfiguration = new SimsServiceHost.ManagementConsole.Web.Controllers.T4MVC_TeacherAppServicesConfigurationController();
        public static T4MVC.SharedController Shared = new T4MVC.SharedController();
    }
}

#endregion T4MVC
#pragma warning restore 1591

#region T4MVC

#pragma warning disable 1591, 3008, 3009
#pragma warning disable 168, 219, 414

    [GeneratedCodeAttribute("T4MVC", "2.0"), DebuggerNonUserCodeAttribute()]
    internal class T4MVC_System_Web_Mvc_JsonResult: System.Web.Mvc.JsonResult, IT4MVCActionResult {
        public T4MVC_System_Web_Mvc_JsonResult (string area, string controller, string action, string protocol = null) {
            this.InitMVCT4Result(area, controller, action, protocol);
        }

        public string Controller { get; set; }
        public string Action { get; set; }
        public string Protocol { get; set; }
        public System.Web.Routing.RouteValueDictionary RouteValueDictionary { get; set; }
    }

    [GeneratedCodeAttribute("T4MVC", "2.0"), DebuggerNonUserCodeAttribute()]
    internal class T4MVC_System_Web_Mvc_RedirectToRouteResult: System.Web.Mvc.RedirectToRouteResult, IT4MVCActionResult {
        public T4MVC_System_Web_Mvc_RedirectToRouteResult (string area, string controller, string action, string protocol = null): base((System.Web.Routing.RouteValueDictionary)null) {
            this.InitMVCT4Result(area, controller, action, protocol);
        }

        public string Controller { get; set; }
        public string Action { get; set; }
        public string Protocol { get; set; }
        public System.Web.Routing.RouteValueDictionary RouteValueDictionary { get; set; }
    }

#pragma warning restore 1591, 3008, 3009
#pragma warning restore 168, 219, 414

#endregion T4MVC
