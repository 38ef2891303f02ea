using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Xml;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.Constants;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services;
using SimsServiceHost.Domain.Helpers;
using SimsServiceHost.ManagementConsole.Web.Filters;
using SimsServiceHost.ManagementConsole.Web.Models.School;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    [AllowCrossSite]
    public class SchoolController : Controller
    {
        private const string UnableToConnect = "Unable to connect to database.";

        private readonly string _canNotConnectToDatabase = string.Format("{0} Please check your details are correct.", UnableToConnect);
        private readonly string _permissionsErrorMessage = string.Format("{0} The user account specified may not have correct permissions, these can be added using the add database permissions dropdown.", UnableToConnect);

        private static string settingsConfigPath = "\\Settings.xml";

        private readonly ISchoolService _schoolService;
        private readonly ISubServiceManager _subServiceManager;
        private readonly IDexPackageAutoInstaller _dexPackageAutoInstaller;

        public SchoolController(ISchoolService schoolService, ISubServiceManager subServiceManager)
        {
            Condition.Requires(schoolService, nameof(schoolService)).IsNotNull();
            Condition.Requires(subServiceManager, nameof(subServiceManager)).IsNotNull();

            _schoolService = schoolService;
            _subServiceManager = subServiceManager;
        }
        public SchoolController(ISchoolService schoolService, ISubServiceManager subServiceManager, IDexPackageAutoInstaller dexPackageAutoInstaller)
        {
            Condition.Requires(schoolService, nameof(schoolService)).IsNotNull();
            Condition.Requires(subServiceManager, nameof(subServiceManager)).IsNotNull();

            _schoolService = schoolService;
            _subServiceManager = subServiceManager;
            _dexPackageAutoInstaller = dexPackageAutoInstaller;
        }

        [HttpGet]
        public virtual ActionResult SchoolList()
        {
            var schools = _schoolService.GetSchools();

            return View(new SchoolsViewModel { ErrorNoSchools = !schools.Any() });
        }

        [HttpGet]
        public virtual JsonResult GetSchools()
        {
            var schools = _schoolService.GetSchools();
            foreach (var school in schools)
            {
                school.Password = "************";
            }

            return Json(new { IEnumerableResult = schools }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public virtual ActionResult ShowAddModal()
        {
            var viewModel = new ManageSchool { UseWindowsAuthentication = true, ValidationErrors = new List<ValidationError>() };

            return Json(viewModel);
        }

        [HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "None")]
        public virtual ActionResult ShowUpdateModal(Guid uid, bool status)
        {
            Condition.Requires(uid, nameof(uid)).IsNotEqualTo(Guid.Empty);

            var school = _schoolService.GetSingleSchool(uid);
            var updateSettings = _schoolService.GetDatabaseUpdateSettings(uid);

            var manageSchool = new ManageSchool
            {
                Uid = school.Uid,
                SchoolName = school.SchoolName,
                DatabaseName = school.DatabaseName,
                ServerName = school.ServerName,
                Username = school.Username,
                Password = string.IsNullOrEmpty(school.Password) ? school.Password : "************",
                ShowAdminAccountDetails = !status,
                UseWindowsAuthentication = school.Username == null,
                DatabaseUpdateUsername = updateSettings?.DatabaseUpdateUsername,
                DatabaseUpdatePassword = string.IsNullOrEmpty(updateSettings?.DatabaseUpdatePassword) ? updateSettings?.DatabaseUpdatePassword : "************",
                ValidationErrors = !status ? new List<ValidationError> { new ValidationError(_canNotConnectToDatabase) } : new List<ValidationError>()
            };

            return Json(manageSchool);
        }

        [HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "None")]
        public virtual ActionResult UpdateSchool(ManageSchool school)
        {
            Condition.Requires(school, nameof(school)).IsNotNull();

            if (!school.IsValid)
            {
                return Json(school);
            }

            if (school.UseWindowsAuthentication)
            {
                // We explicitly want to null these so that when we check if username equals null
                // when we use Windows authentication which is linked to the Username field.
                school.Username = null;
                school.Password = null;
            }

            var username = school.UseWindowsAuthentication ? ServiceHelper.ServiceAccount : school.Username;

            if (!string.IsNullOrEmpty(school.AdminUsername) && !string.IsNullOrEmpty(school.AdminPassword))
            {
                school.ValidationErrors = _schoolService.GrantPermission(school.ServerName, school.DatabaseName, windowsAuthentication: false,
                    adminUsername: school.AdminUsername, adminPassword: school.AdminPassword, username: username).Errors;

                if (school.ValidationErrors.Any())
                {
                    school.ShowAdminAccountDetails = true;
                    return Json(school);
                }
            }

            string passwordReset = school.Password; 
            if (school.Uid != Guid.Empty && school.Password == "************")
            {
                school.Password = _schoolService.GetSingleSchool(school.Uid).Password;
            }

            if (!_schoolService.CheckDatabaseConnection(school.ServerName, school.DatabaseName, school.UseWindowsAuthentication, username, school.Password))
            {
                school.ShowAdminAccountDetails = true;
                school.ValidationErrors = new List<ValidationError>
                {
                    new ValidationError(_permissionsErrorMessage)
                };
                if (passwordReset == "************")
                { 
                     school.Password= "************";
                }
                return Json(school);
            }

            string databaseUpdatePasswordReset = school.DatabaseUpdatePassword;
            if (school.Uid != Guid.Empty && school.DatabaseUpdatePassword == "************")
            {
                school.DatabaseUpdatePassword = _schoolService.GetDatabaseUpdateSettings(school.Uid)?.DatabaseUpdatePassword;
            }

            school.ValidationErrors = _schoolService.SetSchool(school.ToSchool()).Errors;
            school.DatabaseUpdatePassword = databaseUpdatePasswordReset;

            if (!school.ValidationErrors.Any() || (school.ValidationErrors.Any() && passwordReset == "************"))
            {
                school.Password = "************";
            }
            if (school.ValidationErrors.Count() <1)
            {
                string settingsPath = ConfigurationManager.AppSettings["dataStoreLocation"] + settingsConfigPath;
                XmlDocument xmldoc = new XmlDocument();
                if (System.IO.File.Exists(settingsPath))
                {
                    xmldoc.Load(settingsPath);
                    XmlNodeList schoolList = xmldoc.GetElementsByTagName(SettingsXmlConstants.Schools.SchoolElement);
                    if (schoolList.Count == 1)
                    {
                        UpdatePackageForNewSchool(true);
                        school.TotalSchoolCount = schoolList.Count;
                    }
                }
            }

            return Json(school);
        }

        private void UpdatePackageForNewSchool(bool IsSetnewSchool)
        {
            if (!_dexPackageAutoInstaller.CheckHostedServer())
            {
                _dexPackageAutoInstaller.AutoInstallAndUpdateDexPackage(null, IsSetnewSchool);
            }
        }

        [HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "None")]
        public virtual ActionResult ShowAddPermissionsModel(List<Guid> notConnectedSchoolIds)
        {
            if (notConnectedSchoolIds == null || !notConnectedSchoolIds.Any())
            {
                // We have to initialise this incase there are currently no schools in the database.
                notConnectedSchoolIds = new List<Guid>();
            }

            return View("AddPermissions",
                new AddPermissionsViewModel { NotConnectedSchoolsCount = notConnectedSchoolIds.Count, NotConnectedSchoolIds = notConnectedSchoolIds });
        }

        [HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "None")]
        public virtual JsonResult AddPermissions(string adminUsername, string adminPassword, List<Guid> notConnectedSchoolIds)
        {
            if (string.IsNullOrEmpty(adminUsername) || string.IsNullOrEmpty(adminPassword))
            {
                return Json(new { Errors = "Please specify the Username and Password.", Success = false, NumberOfSchoolsUpdated = 0 },
                    JsonRequestBehavior.AllowGet);
            }

            var validationResults = new ConcurrentBag<ValidationResult>();
            notConnectedSchoolIds = notConnectedSchoolIds ?? new List<Guid>();
            var total = notConnectedSchoolIds.Count();

            try
            {
                var tasks = new List<Task>();

                foreach (var uid in notConnectedSchoolIds)
                {
                    var school = _schoolService.GetSingleSchool(uid);

                    tasks.Add(Task.Factory.StartNew(() =>
                    {
                        validationResults.Add(_schoolService.GrantPermission(school.ServerName, school.DatabaseName, windowsAuthentication: false,
                            adminUsername: adminUsername, adminPassword: adminPassword, username: school.Username));
                    }));
                }

                Task.WaitAll(tasks.ToArray());
            }
            catch (Exception ex)
            {
                validationResults.Add(new ValidationResult(new List<ValidationError> { new ValidationError(ex.Message) }));
            }

            var numberOfSchoolsConnected = validationResults.Count(v => v.IsValid);

            var numberOfSchoolsNotConnected = total - numberOfSchoolsConnected;

            if (numberOfSchoolsConnected > 0)
            {
                _subServiceManager.SetRestartServicesFlag(restartServices: true);
            }

            var success = new
            {
                Errors = $"Granted permission to {numberOfSchoolsConnected} school{(numberOfSchoolsConnected == 1 ? string.Empty : "s")}. Schools failed: {numberOfSchoolsNotConnected}",
                Success = total - numberOfSchoolsConnected == 0,
                NumberOfSchoolsUpdated = numberOfSchoolsConnected
            };

            return Json(success, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "None")]
        public virtual ActionResult DeleteSchool(Guid uid)
        {
            Condition.Requires(uid, nameof(uid)).IsNotEqualTo(Guid.Empty);

            if (_schoolService.DeleteSchool(uid).IsValid)
            {
                ViewBag.Success = true;
            }

            return Content(string.Empty);
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "None")]
        public virtual JsonResult GetServicesForSchool(Guid uid)
        {
            Condition.Requires(uid, nameof(uid)).IsNotEqualTo(Guid.Empty);

            var subServices = _schoolService.GetServicesForSchool(uid);

            return Json(subServices, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "None")]
        public virtual JsonResult GetSchoolsForService(string fullyQualifiedName)
        {
            Condition.Requires(fullyQualifiedName, nameof(fullyQualifiedName)).IsNotNullOrEmpty();

            var schools = _schoolService.GetSchoolsForService(fullyQualifiedName);
            return Json(schools, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "None")]
        public virtual JsonResult GetStatusOfEachSchool(Guid uid)
        {
            Condition.Requires(uid, nameof(uid)).IsNotEqualTo(Guid.Empty);

            var connection = _schoolService.DoesSchoolConnect(uid);

            if (!connection)
            {
                var school = _schoolService.GetSingleSchool(uid);
                var schoolUsername = string.IsNullOrEmpty(school.Username) ? ServiceHelper.ServiceAccount : school.Username;

                if (_schoolService.GrantPermission(school.ServerName, school.DatabaseName, windowsAuthentication: true, adminUsername: null, 
                    adminPassword: null, username: schoolUsername).IsValid)
                {
                    connection = _schoolService.DoesSchoolConnect(uid);
                    if(connection)
                    {
                        _subServiceManager.SetRestartServicesFlag(restartServices: true);
                        return Json(new { SchoolUID = uid, Connection = true, ConnectionUpdated = true });
                    }
                }
              
            }
            return Json(new { SchoolUID = uid, Connection = connection, ConnectionUpdated = false });
        }

        [GeneratedCode("T4MVC", "2.0")]
        public const string NameConst = "School";

        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Area = "";

        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Name = "School";

        private static readonly ActionNamesClass s_actions = new ActionNamesClass();
        private static readonly ActionParamsClass_ShowUpdateModal s_params_ShowUpdateModal = new ActionParamsClass_ShowUpdateModal();
        private static readonly ActionParamsClass_UpdateSchool s_params_UpdateSchool = new ActionParamsClass_UpdateSchool();
        private static readonly ActionParamsClass_ShowAddPermissionsModel s_params_ShowAddPermissionsModel = new ActionParamsClass_ShowAddPermissionsModel();
        private static readonly ActionParamsClass_AddPermissions s_params_AddPermissions = new ActionParamsClass_AddPermissions();
        private static readonly ActionParamsClass_DeleteSchool s_params_DeleteSchool = new ActionParamsClass_DeleteSchool();
        private static readonly ActionParamsClass_GetServicesForSchool s_params_GetServicesForSchool = new ActionParamsClass_GetServicesForSchool();
        private static readonly ActionParamsClass_GetSchoolsForService s_params_GetSchoolsForService = new ActionParamsClass_GetSchoolsForService();
        private static readonly ActionParamsClass_GetStatusOfEachSchool s_params_GetStatusOfEachSchool = new ActionParamsClass_GetStatusOfEachSchool();
        private static readonly ViewsClass s_views = new ViewsClass();

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        protected SchoolController(T4MVC.Dummy d)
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
        public virtual ActionResult ShowUpdateModal()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.ShowUpdateModal, null);
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public virtual ActionResult UpdateSchool()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.UpdateSchool, null);
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public virtual ActionResult ShowAddPermissionsModel()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.ShowAddPermissionsModel, null);
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public virtual JsonResult AddPermissions()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.AddPermissions, null);
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public virtual ActionResult DeleteSchool()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.DeleteSchool, null);
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public virtual JsonResult GetServicesForSchool()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.GetServicesForSchool, null);
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public virtual JsonResult GetSchoolsForService()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.GetSchoolsForService, null);
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public virtual JsonResult GetStatusOfEachSchool()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.GetStatusOfEachSchool, null);
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public SchoolController Actions
        {
            get { return MVC.School; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionNamesClass ActionNames
        {
            get { return s_actions; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_ShowUpdateModal ShowUpdateModalParams
        {
            get { return s_params_ShowUpdateModal; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_UpdateSchool UpdateSchoolParams
        {
            get { return s_params_UpdateSchool; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_ShowAddPermissionsModel ShowAddPermissionsModelParams
        {
            get { return s_params_ShowAddPermissionsModel; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_AddPermissions AddPermissionsParams
        {
            get { return s_params_AddPermissions; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_DeleteSchool DeleteSchoolParams
        {
            get { return s_params_DeleteSchool; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_GetServicesForSchool GetServicesForSchoolParams
        {
            get { return s_params_GetServicesForSchool; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_GetSchoolsForService GetSchoolsForServiceParams
        {
            get { return s_params_GetSchoolsForService; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_GetStatusOfEachSchool GetStatusOfEachSchoolParams
        {
            get { return s_params_GetStatusOfEachSchool; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ViewsClass Views
        {
            get { return s_views; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionNamesClass
        {
            public readonly string SchoolList = "SchoolList";
            public readonly string GetSchools = "GetSchools";
            public readonly string ShowAddModal = "ShowAddModal";
            public readonly string ShowUpdateModal = "ShowUpdateModal";
            public readonly string UpdateSchool = "UpdateSchool";
            public readonly string ShowAddPermissionsModel = "ShowAddPermissionsModel";
            public readonly string AddPermissions = "AddPermissions";
            public readonly string DeleteSchool = "DeleteSchool";
            public readonly string GetServicesForSchool = "GetServicesForSchool";
            public readonly string GetSchoolsForService = "GetSchoolsForService";
            public readonly string GetStatusOfEachSchool = "GetStatusOfEachSchool";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionNameConstants
        {
            public const string SchoolList = "SchoolList";
            public const string GetSchools = "GetSchools";
            public const string ShowAddModal = "ShowAddModal";
            public const string ShowUpdateModal = "ShowUpdateModal";
            public const string UpdateSchool = "UpdateSchool";
            public const string ShowAddPermissionsModel = "ShowAddPermissionsModel";
            public const string AddPermissions = "AddPermissions";
            public const string DeleteSchool = "DeleteSchool";
            public const string GetServicesForSchool = "GetServicesForSchool";
            public const string GetSchoolsForService = "GetSchoolsForService";
            public const string GetStatusOfEachSchool = "GetStatusOfEachSchool";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_ShowUpdateModal
        {
            public readonly string uid = "uid";
            public readonly string status = "status";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_UpdateSchool
        {
            public readonly string school = "school";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_ShowAddPermissionsModel
        {
            public readonly string notConnectedSchoolIds = "notConnectedSchoolIds";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_AddPermissions
        {
            public readonly string adminUsername = "adminUsername";
            public readonly string adminPassword = "adminPassword";
            public readonly string notConnectedSchoolIds = "notConnectedSchoolIds";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_DeleteSchool
        {
            public readonly string uid = "uid";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_GetServicesForSchool
        {
            public readonly string uid = "uid";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_GetSchoolsForService
        {
            public readonly string fullyQualifiedName = "fullyQualifiedName";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_GetStatusOfEachSchool
        {
            public readonly string uid = "uid";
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

            public readonly string AddPermissions = "~/Views/School/AddPermissions.cshtml";
            public readonly string ManageSchool = "~/Views/School/ManageSchool.cshtml";
            public readonly string SchoolList = "~/Views/School/SchoolList.cshtml";

            public class _ViewNamesClass
            {
                public readonly string AddPermissions = "AddPermissions";
                public readonly string ManageSchool = "ManageSchool";
                public readonly string SchoolList = "SchoolList";
            }
        }
    }
}
