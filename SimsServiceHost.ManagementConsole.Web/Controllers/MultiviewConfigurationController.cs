using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Threading.Tasks;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.Services.Packages.Multiview;
using System.Web.Mvc;
using SimsServiceHost.ManagementConsole.Web.Models.Configuration.Multiview;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    public class MultiviewConfigurationController : Controller
    {
        private readonly IMultiviewConfigurationService _multiviewConfigurationService;

        [GeneratedCode("T4MVC", "2.0")]
        public const string NameConst = "MultiviewConfiguration";
        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Area = "";
        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Name = "MultiviewConfiguration";

        public MultiviewConfigurationController(IMultiviewConfigurationService multiviewConfigurationService)
        {
            _multiviewConfigurationService = multiviewConfigurationService;
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "None")]
        public virtual ActionResult LoadMultiview(Guid schoolId)
        {
            Condition.Requires(schoolId).IsNotEqualTo(Guid.Empty);
            var multiviewConnection = _multiviewConfigurationService.GetSims8Configuration(schoolId);
            var model = new ManageSIM8Connection
                            {
                                SchoolId = schoolId,
                                Sims7UserName = multiviewConnection == null ? string.Empty : multiviewConnection.Sims7UserName,
                                Sims7Password = multiviewConnection == null ? string.Empty : multiviewConnection.Sims7Password,
                                Sims8UserName = multiviewConnection == null ? string.Empty : multiviewConnection.Sims8UserName,
                                Sims8Password = multiviewConnection == null ? string.Empty : multiviewConnection.Sims8Password,
                                ConfigServerUrl = multiviewConnection == null ? string.Empty : multiviewConnection.ConfigServerUrl,
                                BatchSize = multiviewConnection == null ? 0 : multiviewConnection.BatchSize,
                                ScheduleTime = multiviewConnection == null? DateTime.Now : multiviewConnection.ScheduleTime,
                                SchoolIdentifier = multiviewConnection == null ? string.Empty : multiviewConnection.SchoolIdentifier,
                            };
            if (multiviewConnection != null)
            {
                SourceTransferMode typedSourceTransferMode;
                Enum.TryParse(multiviewConnection.SourceTransferMode, out typedSourceTransferMode);
                model.SourceTransferMode = typedSourceTransferMode;
                model.PersistSourceDataFilePath = multiviewConnection.SourceDataFilePath;
            }
            return View("Multiview", model);
        }

        [HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public virtual ActionResult ManageMultiviewConfiguration(ManageSIM8Connection model)
        {
            Condition.Requires(model).IsNotNull();
            if (ModelState.IsValid)
            {
                var result = _multiviewConfigurationService.SetSims8Configuration(model.SchoolId, model.ToSIMS8Connection());
                if (result.IsValid)
                {
                    ViewBag.Success = true;
                }
                else
                {
                    foreach (var error in result.Errors)
                    {
                        ModelState.AddModelError(string.Empty, error.Message);
                    }
                }
            }
            return View("Multiview", model);
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        protected MultiviewConfigurationController(T4MVC.Dummy dummy)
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
        public virtual ActionResult LoadMultiview()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.LoadMultiview, null);
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public virtual ActionResult ManageMultiviewConfiguration()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.ManageMultiviewConfiguration, null);
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public MultiviewConfigurationController Actions
        {
            get { return MVC.MultiviewConfiguration; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionNamesClass ActionNames
        {
            get { return s_actions; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_LoadMultiview LoadMultiviewParams
        {
            get { return s_params_LoadMultiview; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_ManageMultiviewConfiguration ManageMultiviewConfigurationParams
        {
            get { return s_params_ManageMultiviewConfiguration; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ViewsClass Views
        {
            get { return s_views; }
        }

        private static readonly ActionNamesClass s_actions = new ActionNamesClass();
        private static readonly ActionParamsClass_LoadMultiview s_params_LoadMultiview = new ActionParamsClass_LoadMultiview();
        private static readonly ActionParamsClass_ManageMultiviewConfiguration s_params_ManageMultiviewConfiguration = new ActionParamsClass_ManageMultiviewConfiguration();
        private static readonly ViewsClass s_views = new ViewsClass();

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionNamesClass
        {
            public readonly string LoadMultiview = "LoadMultiview";
            public readonly string ManageMultiviewConfiguration = "ManageMultiviewConfiguration";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionNameConstants
        {
            public const string LoadMultiview = "LoadMultiview";
            public const string ManageMultiviewConfiguration = "ManageMultiviewConfiguration";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_LoadMultiview
        {
            public readonly string schoolId = "schoolId";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_ManageMultiviewConfiguration
        {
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
                public readonly string Multiview = "Multiview";
            }

            public readonly string Multiview = "~/Views/MultiviewConfiguration/Multiview.cshtml";
        }
    }
}
