using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Web.Mvc;

#pragma warning disable 1591, 3008, 3009, 612, 618, 649, 1057
namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
    public class T4MVC_SettingsController : SettingsController
    {
        public T4MVC_SettingsController() : base(T4MVC.Dummy.Instance) { }

        [NonAction]
        public override System.Web.Mvc.ActionResult Manage()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.Manage);
        }

        [NonAction]
        public override System.Web.Mvc.ActionResult BasicSettings(SimsServiceHost.ManagementConsole.Web.Models.Settings.ManageSettings settings, string compoundTime)
        {
            T4MVC_System_Web_Mvc_ActionResult callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.BasicSettings);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "settings", settings);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "compoundTime", compoundTime);
            return callInfo;
        }

        [NonAction]
        public override System.Web.Mvc.ActionResult ProxySettings(SimsServiceHost.ManagementConsole.Web.Models.Settings.ManageSettings settings)
        {
            T4MVC_System_Web_Mvc_ActionResult callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.ProxySettings);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "settings", settings);
            return callInfo;
        }

        [NonAction]
        public override System.Web.Mvc.ActionResult DatabaseUpdateSettings(SimsServiceHost.ManagementConsole.Web.Models.Settings.ManageSettings settings)
        {
            T4MVC_System_Web_Mvc_ActionResult callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.DatabaseUpdateSettings);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "settings", settings);
            return callInfo;
        }

        [NonAction]
        public override System.Web.Mvc.ActionResult Reset()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.Reset);
        }
    }
}

#pragma warning restore 1591, 3008, 3009, 612, 618, 649, 1057
