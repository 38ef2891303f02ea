/*
 * HomeController serves the management console's home page and the JSON endpoints that page calls
 * to list, start, stop and restart sub-services and to read update and restart status, all through
 * ISubServiceManager. Index checks the settings file first and sends the user to the school list
 * when no schools exist. Otherwise it makes sure one background loop is running that reports
 * installed services and configured schools to telemetry every 12 hours. The loop is kept in a
 * static field, so every controller instance in the app domain shares it. State-changing actions
 * are POST-only with anti-forgery validation, and every JSON endpoint turns off output caching.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using CuttingEdge.Conditions;
using Newtonsoft.Json;
using SimsServiceHost.Common;
using SimsServiceHost.Common.Enums;
using SimsServiceHost.Common.Services;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.ManagementConsole.Web.Filters;
using SimsServiceHost.ManagementConsole.Web.Models.Home;
using SimsServiceHost.ManagementConsole.Web.Telementry;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    [AllowCrossSite]
    public partial class HomeController : Controller
    {
        private readonly ISubServiceManager _subServiceManager;
        private readonly ISchoolService _schoolService;
        private readonly ITelemetryService _telemetryService;
        /// <summary>
        /// Appended to the dataStoreLocation app setting by plain string concatenation, so the
        /// leading backslash supplies the separator; a setting of C:\Data gives
        /// C:\Data\SimsDataService.Package.Configuration.json.
        /// </summary>
        public static string schoolConfigPath = "\\SimsDataService.Package.Configuration.json";
        /// <summary>
        /// Static because MVC creates a controller per request; this field is what lets Index tell
        /// whether a loop is already running.
        /// </summary>
        private static Task _telemetryLoop;

        public HomeController(ISubServiceManager subServiceManager, ISchoolService schoolService, ITelemetryService telemetryService)
        {
            // Each dependency is checked before any field is assigned, so a null argument fails
            // construction instead of surfacing later inside an action.
            Condition.Requires(subServiceManager, "subServiceManager").IsNotNull();
            Condition.Requires(schoolService, "schoolService").IsNotNull();
            Condition.Requires(telemetryService, "telemetryService").IsNotNull();

            _telemetryService = telemetryService;
            _subServiceManager = subServiceManager;
            _schoolService = schoolService;
            
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The manager is disposed only when its runtime type implements IDisposable; otherwise
            // the cast yields null and nothing happens.
            var disposable = _subServiceManager as IDisposable;

            disposable?.Dispose();
        }

        public virtual ActionResult Index()
        {
            // Runs before any school lookup, so a settings file with errors shows the error page
            // and no telemetry loop is started.
            var fileStatus = _subServiceManager.FileStatusCheck();
            if (fileStatus != SettingsFileStatus.NoErrors)
            {
                var settingsFileError = new SettingsFileError { SettingFileError = fileStatus };
                return View("SettingsFileErrorPage", settingsFileError);
            }

            var schoolData = _schoolService.GetSchools();
            if (!schoolData.Any())
            {
               // With no schools, the user is redirected through the T4MVC helper and the
               // telemetry loop is not started.
               return RedirectToAction(MVC.School.SchoolList());
            }

            // one telemetry loop for the site, started again by a visit once it has ended
            _telemetryLoop = _telemetryLoop?.IsCompleted == false ? _telemetryLoop : Task.Run(async () =>
            {
                // The loop has no exit, so it only completes if GetAvailableServicesAnsSchools
                // throws; that faulted task makes the next Index visit start a new loop.
                while (true)
                {
                    // The report runs before the delay, so the first telemetry is sent as soon as
                    // the loop starts.
                    await GetAvailableServicesAnsSchools();
                    await Task.Delay(TimeSpan.FromHours(12));
                }
            });
          
            return View();
        }

        /// <summary>
        /// Contains no await, so all its work runs synchronously on the loop's thread and it
        /// returns an already completed task holding true; any exception reaches the caller
        /// unchanged.
        /// </summary>
        protected async Task<bool> GetAvailableServicesAnsSchools()
        {
            try
            {
                var availableServices = _subServiceManager.GetServices();
                var listOfServices = new Dictionary<string, string>();
                foreach (var serviceInfo in availableServices)
                {
                    // The key combines name and status and the value is the version, so a service
                    // "X" with status Running becomes "X- Status : Running". Equal keys overwrite,
                    // and the later service wins.
                    listOfServices[serviceInfo.Name + "- Status : " + serviceInfo.Status] = Convert.ToString(serviceInfo.Version);
                }
                _telemetryService.TrackEvent("List of Installed Services", listOfServices);

                var schools = _schoolService.GetSchools();
                var filePath = ConfigurationManager.AppSettings["dataStoreLocation"] + schoolConfigPath;
                SchoolNode schoolNode = null;
                // When the configuration file is absent, schoolNode stays null, no schools are
                // added, and an empty school event is still sent.
                if (System.IO.File.Exists(filePath))
                {
                    schoolNode = JsonConvert.DeserializeObject<SchoolNode>(System.IO.File.ReadAllText(filePath));
                }
                var listOfSchools = new Dictionary<string,string>();
                foreach (var objschools in schools)
                {
                    if (schoolNode != null)
                    {
                        // Uids are compared as strings and the first match wins. Schools with no
                        // entry in the file are left out, and schools sharing a name overwrite
                        // each other.
                        var configModel = schoolNode.Schools.FirstOrDefault(s => s.Uid == Convert.ToString(objschools.Uid));
                        if (configModel != null)
                        {
                            listOfSchools[objschools.SchoolName] = Convert.ToString(configModel.Config.ClientId);

                        }
                    }
                }

                _telemetryService.TrackEvent("List of available schools ", listOfSchools);

            }
            catch (Exception)
            {
                throw;
            }
            return true;
        }

        public virtual ActionResult SettingsFileErrorPage()
        {
            return View();
        }

        public virtual ActionResult Error()
        {
            return View();
        }

        public virtual ActionResult About()
        {
            return View();
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        public virtual JsonResult ServiceData(int page, int pageSize, string sortColumn, string sortOrder)
        {
            // Page is zero-based: page 2 with pageSize 10 skips 20 services and returns up to 10,
            // while Total counts every service so the client can size its pager.
            Condition.Requires(page, "page").IsNotLessThan(0);
            Condition.Requires(pageSize).IsGreaterThan(0);

            var availableServices = _subServiceManager.GetServices();
            return Json(new
            {
                Data = availableServices.Skip(page * pageSize).Take(pageSize).ToList(),
                Total = availableServices.Count()
            }, JsonRequestBehavior.AllowGet);
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public virtual JsonResult Start(string fqn)
        {
            Condition.Requires(fqn, "fqn").IsNotNullOrEmpty();

            // The telemetry event is recorded whether or not the manager returned errors. The
            // errors are handed back as-is for the page to show.
            var errors = _subServiceManager.Start(fqn);
            _telemetryService.TrackEvent("Service Started : - " + Convert.ToString(fqn), new Dictionary<string, string>()
                {
                    { "Service Name " , Convert.ToString(fqn) }                    
                });
            
            return Json(errors);
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public virtual JsonResult Stop(string fqn)
        {
            Condition.Requires(fqn, "fqn").IsNotNullOrEmpty();

            // Mirrors Start: the event is tracked whatever the outcome, and the manager's errors
            // go back as JSON.
            var errors = _subServiceManager.Stop(fqn);
            _telemetryService.TrackEvent("Service Stopped : - " + Convert.ToString(fqn), new Dictionary<string, string>()
                {
                    { "Service Name " , Convert.ToString(fqn) }                    
                });

            return Json(errors);
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        public virtual JsonResult NumberOfAutoUpdates()
        {
            var numberOfAutoUpdates = _subServiceManager.NumberOfAutoUpdates();
            // AllowGet is required here because MVC refuses to return JSON to a GET request
            // without it.
            return Json(numberOfAutoUpdates, JsonRequestBehavior.AllowGet);
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        public virtual JsonResult NumberOfAutoUpdateErrors()
        {
            var autoUpdateErrors = _subServiceManager.NumberOfAutoUpdateErrors();
            return Json(autoUpdateErrors, JsonRequestBehavior.AllowGet);
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        public virtual JsonResult AssemblyVersion()
        {
            var assemblyVersion = _subServiceManager.AssemblyVersion();
            return Json(assemblyVersion, JsonRequestBehavior.AllowGet);
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        public virtual JsonResult IsThereAPackageToInstall()
        {
            var isThereAPackageToInstall = _subServiceManager.IsThereAPackageToInstall();
            return Json(isThereAPackageToInstall, JsonRequestBehavior.AllowGet);
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        public virtual JsonResult GetRestartServicesFlag()
        {
            var isRestartServicesFlag = _subServiceManager.GetRestartServicesFlag();
            return Json(isRestartServicesFlag, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "None")]
        public virtual JsonResult ApplyAllChanges()
        {
            // Only the Errors collection of the result is sent, wrapped in an object under the key
            // "errors".
            var errors = _subServiceManager.ApplyAllChanges();
            return Json(new { errors = errors.Errors }, JsonRequestBehavior.AllowGet);
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "None")]
        public virtual JsonResult RestartService(string fullyQualifiedName)
        {
            // The response has the same shape as ApplyAllChanges, so the client can handle both
            // results the same way.
            var errors = _subServiceManager.RestartService(fullyQualifiedName);
            return Json(new { errors = errors.Errors }, JsonRequestBehavior.AllowGet);
        }
    }
}
