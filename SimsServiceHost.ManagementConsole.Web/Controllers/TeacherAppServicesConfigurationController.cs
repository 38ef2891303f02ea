using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Web.Mvc;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.Services.Packages.TeacherApp;
using SimsServiceHost.ManagementConsole.Web.Models.Configuration.TeacherApp;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    public class TeacherAppServicesConfigurationController : Controller
    {
        private readonly ITeacherAppServicesConfigurationService _teacherAppServicesConfigurationService;

        public TeacherAppServicesConfigurationController(ITeacherAppServicesConfigurationService teacherAppServicesConfigurationService)
        {
            _teacherAppServicesConfigurationService = teacherAppServicesConfigurationService;
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        public virtual ActionResult Configure(Guid schoolId)
        {
            var actvationKey = _teacherAppServicesConfigurationService.GetActivationKey(schoolId);
            var clientActivationModel = new TeacherAppServicesConfigurationModel()
            {
                ActivationKey = actvationKey,
                SchoolId = schoolId
            };
            return View(clientActivationModel);
        }

        [HttpPost, OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public virtual ActionResult Configure(TeacherAppServicesConfigurationModel model)
        {
            Condition.Requires(model).IsNotNull();
            if (ModelState.IsValid)
            {
                ViewBag.AddedSuccessfully = true;
                _teacherAppServicesConfigurationService.SetActivationKey(model.SchoolId, model.ActivationKey.Trim());
                TempData.Add(@"SuccessMessage", @"Activation key saved.");
            }
            return View(model);
        }

        [GeneratedCode("T4MVC", "2.0")]
        public const string NameConst = "TeacherAppServicesConfiguration";

        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Area = "";

        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Name = "TeacherAppServicesConfiguration";

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        protected TeacherAppServicesConfigurationController(T4MVC.Dummy d)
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
        public virtual ActionResult Configure()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.Configure, null);
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public TeacherAppServicesConfigurationController Actions
        {
            get { return MVC.TeacherAppServicesConfiguration; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionNamesClass ActionNames
        {
            get { return s_actions; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_Configure ConfigureParams
        {
            get { return s_params_Configure; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ViewsClass Views
        {
            get { return s_views; }
        }

        private static readonly ActionNamesClass s_actions = new ActionNamesClass();
        private static readonly ActionParamsClass_Configure s_params_Configure = new ActionParamsClass_Configure();
        private static readonly ViewsClass s_views = new ViewsClass();

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionNamesClass
        {
            public readonly string Configure = "Configure";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionNameConstants
        {
            public const string Configure = "Configure";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_Configure
        {
            public readonly string schoolId = "schoolId";
            public readonly string model = "model";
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

            public class _ViewNamesClass
            {
                public readonly string Configure = "Configure";
            }

            public readonly string Configure = "~/Views/TeacherAppServicesConfiguration/Configure.cshtml";
        }
    }
}
