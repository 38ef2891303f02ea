using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Web.Mvc;

#pragma warning disable 1591, 3008, 3009, 612, 618, 649, 1057
namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
    public class T4MVC_TeacherAppServicesConfigurationController : TeacherAppServicesConfigurationController
    {
        public T4MVC_TeacherAppServicesConfigurationController() : base(T4MVC.Dummy.Instance) { }

        [NonAction]
        public override System.Web.Mvc.ActionResult Configure(System.Guid schoolId)
        {
            T4MVC_System_Web_Mvc_ActionResult callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.Configure);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "schoolId", schoolId);
            return callInfo;
        }

        [NonAction]
        public override System.Web.Mvc.ActionResult Configure(SimsServiceHost.ManagementConsole.Web.Models.Configuration.TeacherApp.TeacherAppServicesConfigurationModel model)
        {
            T4MVC_System_Web_Mvc_ActionResult callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.Configure);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "model", model);
            return callInfo;
        }
    }
}

#pragma warning restore 1591, 3008, 3009, 612, 618, 649, 1057
