using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Web.Mvc;

#pragma warning disable 1591, 3008, 3009, 612, 618, 649, 1057
namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
    public class T4MVC_SchoolController : SchoolController
    {
        public T4MVC_SchoolController() : base(T4MVC.Dummy.Instance) { }

        [NonAction]
        public override System.Web.Mvc.ActionResult SchoolList()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.SchoolList);
        }

        [NonAction]
        public override System.Web.Mvc.JsonResult GetSchools()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.GetSchools);
        }

        [NonAction]
        public override System.Web.Mvc.ActionResult ShowAddModal()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.ShowAddModal);
        }

        [NonAction]
        public override System.Web.Mvc.ActionResult ShowUpdateModal(System.Guid uid, bool status)
        {
            T4MVC_System_Web_Mvc_ActionResult callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.ShowUpdateModal);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "uid", uid);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "status", status);
            return callInfo;
        }

        [NonAction]
        public override System.Web.Mvc.ActionResult UpdateSchool(SimsServiceHost.ManagementConsole.Web.Models.School.ManageSchool school)
        {
            T4MVC_System_Web_Mvc_ActionResult callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.UpdateSchool);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "school", school);
            return callInfo;
        }

        [NonAction]
        public override System.Web.Mvc.ActionResult ShowAddPermissionsModel(System.Collections.Generic.List<System.Guid> notConnectedSchoolIds)
        {
            T4MVC_System_Web_Mvc_ActionResult callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.ShowAddPermissionsModel);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "notConnectedSchoolIds", notConnectedSchoolIds);
            return callInfo;
        }

        [NonAction]
        public override System.Web.Mvc.JsonResult AddPermissions(string adminUsername, string adminPassword, System.Collections.Generic.List<System.Guid> notConnectedSchoolIds)
        {
            T4MVC_System_Web_Mvc_JsonResult callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.AddPermissions);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "adminUsername", adminUsername);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "adminPassword", adminPassword);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "notConnectedSchoolIds", notConnectedSchoolIds);
            return callInfo;
        }

        [NonAction]
        public override System.Web.Mvc.ActionResult DeleteSchool(System.Guid uid)
        {
            T4MVC_System_Web_Mvc_ActionResult callInfo = new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.DeleteSchool);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "uid", uid);
            return callInfo;
        }

        [NonAction]
        public override System.Web.Mvc.JsonResult GetServicesForSchool(System.Guid uid)
        {
            T4MVC_System_Web_Mvc_JsonResult callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.GetServicesForSchool);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "uid", uid);
            return callInfo;
        }

        [NonAction]
        public override System.Web.Mvc.JsonResult GetSchoolsForService(string fullyQualifiedName)
        {
            T4MVC_System_Web_Mvc_JsonResult callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.GetSchoolsForService);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "fullyQualifiedName", fullyQualifiedName);
            return callInfo;
        }

        [NonAction]
        public override System.Web.Mvc.JsonResult GetStatusOfEachSchool(System.Guid uid)
        {
            T4MVC_System_Web_Mvc_JsonResult callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.GetStatusOfEachSchool);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "uid", uid);
            return callInfo;
        }
    }
}

#pragma warning restore 1591, 3008, 3009, 612, 618, 649, 1057
