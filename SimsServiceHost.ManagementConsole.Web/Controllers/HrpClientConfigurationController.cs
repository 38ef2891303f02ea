using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Web.Mvc;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.Services;
using SimsServiceHost.Common.Services.Packages.PartnerHrpClient;
using SimsServiceHost.ManagementConsole.Web.Models.Configuration.HrpClient;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    public class HrpClientConfigurationController : Controller
    {
        private readonly IHrpClientConfigurationService _hrpConfigurationService;
        private readonly ISchoolService _schoolService;

        [GeneratedCode("T4MVC", "2.0")]
        public const string NameConst = "HrpClientConfiguration";
        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Area = "";
        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Name = "HrpClientConfiguration";

        public HrpClientConfigurationController(
            IHrpClientConfigurationService hrpClientConfigurationService, ISchoolService schoolService)
        {
            _hrpConfigurationService = hrpClientConfigurationService;
            _schoolService = schoolService;
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        public virtual ActionResult HrpClientForPartner(Guid schoolId)
        {
            Condition.Requires(schoolId).IsNotEqualTo(Guid.Empty);

            var school = _schoolService.GetSingleSchool(schoolId);
            var partnerSetting = _hrpConfigurationService.GetHrpClientSettings(schoolId);
            var model = new ManageHrpSetting { SchoolId = schoolId, SchoolName = school.SchoolName };
            if (partnerSetting != null)
            {
                model.HrpSchoolIdentifier = partnerSetting.HrpSchoolIdentifier;
                model.RunAtHour = partnerSetting.RunAtHour;
                model.RunAtMinutes = partnerSetting.RunAtMinutes;
                model.CollectPayrollDataFromFms = partnerSetting.CollectPayrollDataFromFms;
                model.FmsServer = partnerSetting.FmsServer;
                model.FmsDatabase = partnerSetting.FmsDatabaseName;
                model.FmsUser = partnerSetting.FmsUsername;
                model.FmsPassword = "************";
                model.RunDataExchangeForSchool = partnerSetting.RunDataExchangeForSchool;
            }
            return View(model);
        }
        
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        public virtual ActionResult ManageHrpClient(ManageHrpSetting model, string compoundTime)
        {
            Condition.Requires(model).IsNotNull();
            if (ModelState.IsValid)
            {
                model.SetRunTime(compoundTime);

                if (model.FmsPassword == "************")
                {
                    var partnerSetting = _hrpConfigurationService.GetHrpClientSettings(model.SchoolId);
                    model.FmsPassword = partnerSetting.FmsPassword;
                }

                var result = _hrpConfigurationService.SetHrpClientSettings(model.SchoolId, model.ToHrpClientSetting());
                if (result.IsValid)
                {
                    ViewBag.AddedSuccessfully = true;
                }
                else
                {
                    foreach (var error in result.Errors)
                    {
                        ModelState.AddModelError(string.Empty, error.Message);
                    }
                }
            }

            return View(Views.ViewNames.HrpClientForPartner, model);
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        protected HrpClientConfigurationController(T4MVC.Dummy d)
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
        public virtual ActionResult HrpClientForPartner()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.HrpClientForPartner, null);
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public virtual ActionResult ManageHrpClient()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.ManageHrpClient, null);
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public HrpClientConfigurationController Actions
        {
            get { return MVC.HrpClientConfiguration; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionNamesClass ActionNames
        {
            get { return s_actions; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_HrpClientForPartner HrpClientForPartnerParams
        {
            get { return s_params_HrpClientForPartner; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_ManageHrpClient ManageHrpClientParams
        {
            get { return s_params_ManageHrpClient; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ViewsClass Views
        {
            get { return s_views; }
        }

        private static readonly ActionNamesClass s_actions = new ActionNamesClass();
        private static readonly ActionParamsClass_HrpClientForPartner s_params_HrpClientForPartner = new ActionParamsClass_HrpClientForPartner();
        private static readonly ActionParamsClass_ManageHrpClient s_params_ManageHrpClient = new ActionParamsClass_ManageHrpClient();
        private static readonly ViewsClass s_views = new ViewsClass();

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionNamesClass
        {
            public readonly string HrpClientForPartner = "HrpClientForPartner";
            public readonly string ManageHrpClient = "ManageHrpClient";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionNameConstants
        {
            public const string HrpClientForPartner = "HrpClientForPartner";
            public const string ManageHrpClient = "ManageHrpClient";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_HrpClientForPartner
        {
            public readonly string schoolId = "schoolId";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_ManageHrpClient
        {
            public readonly string model = "model";
            public readonly string compoundTime = "compoundTime";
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

            public readonly string HrpClientForPartner = "~/Views/HrpClientConfiguration/HrpClientForPartner.cshtml";

            public class _ViewNamesClass
            {
                public readonly string HrpClientForPartner = "HrpClientForPartner";
            }
        }
    }
}
