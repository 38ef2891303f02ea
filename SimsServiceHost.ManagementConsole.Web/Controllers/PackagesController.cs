using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.Extensions;
using SimsServiceHost.Common.Services;
using SimsServiceHost.ManagementConsole.Web.Telementry;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    public class PackagesController : Controller
    {
        private readonly ISubServiceManager _subServiceManager;
        private readonly IResourceDownloader _resourceDownloader;
        private readonly ITelemetryService _telemetryService;

        [GeneratedCode("T4MVC", "2.0")]
        public const string NameConst = "Packages";
        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Area = "";
        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Name = "Packages";

        public PackagesController(ISubServiceManager subServiceManager, IResourceDownloader resourceDownloader, ITelemetryService telemetryService)
        {
            Condition.Requires(subServiceManager, "subServiceManager").IsNotNull();
            Condition.Requires(resourceDownloader, "resourceDownloader").IsNotNull();
            Condition.Requires(telemetryService, "telemetryService").IsNotNull();
            _telemetryService = telemetryService;
            _subServiceManager = subServiceManager;
            _resourceDownloader = resourceDownloader;
        }

        public virtual ActionResult Manage()
        {
            return View();
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public virtual JsonResult CheckForPackagesData(int page, int pageSize, string sortColumn, string sortOrder)
        {
           var results = _subServiceManager.CheckForPackages();
            var resultlist = results.ToList();
            var assemblyResult =Json(_subServiceManager.AssemblyVersion(), JsonRequestBehavior.AllowGet);
            var index = 0;
            foreach (var item in results)
            {
                if (item.Name.ToString().Trim().ToLower() == "sims service manager" || item.Name.ToString().Trim().ToLower() == "sims service host")
                {
                    var hostVersion = new Version(assemblyResult.Data.ToString().Trim());
                    var packageVersion = new Version(item.Version.ToString().Trim());
                    var actualResult = hostVersion.CompareTo(packageVersion);
                    if (actualResult > 0 || actualResult ==0)
                    {
                        resultlist.RemoveAt(index);
                        index--;
                    }
                }
                index++;
            }
            results = resultlist;
           return Json(new { rows = results, total = results.Count() }, JsonRequestBehavior.AllowGet);
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public virtual ActionResult ReleaseNotes(string versionQualifiedPackage)
        {
            var resource = _subServiceManager.PackageServerBaseAddress().AppendRelativeUri(versionQualifiedPackage + ".html");
            string releaseNotes;
            try
            {
                var settings = _subServiceManager.PackageAutoInstallAndUpdateSettings();
                releaseNotes = _resourceDownloader.DownloadString(settings, resource);
            }
            catch (Exception)
            {
                releaseNotes = "<p>No release note has been supplied.</p>";
            }
            return Content(releaseNotes);
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        public virtual JsonResult Install(string fqns)
        {
            if (string.IsNullOrWhiteSpace(fqns))
            {
                return Json(false);
            }
            _subServiceManager.Install(fqns);
            _telemetryService.TrackEvent("Latest Package Installed : - " + fqns, new Dictionary<string, string> { { "Package Version", Convert.ToString(fqns) } });

            return Json(true);
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        public virtual JsonResult GetPackageCompatibilityOfSchoolSimsVersion(string fullyQualifiedName, string version, string minimumSimsVersion, string maximumSimsVersion)
        {
            var repositoryTypes = _subServiceManager.GetPackageCompatibilityOfSchoolSimsVersion(fullyQualifiedName, version, minimumSimsVersion, maximumSimsVersion);
            return Json(repositoryTypes, JsonRequestBehavior.AllowGet);
        }

        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpGet]
        public virtual JsonResult HasReadJsonFileSuccessfully()
        {
            var result = _subServiceManager.HasReadJsonFileSuccessfully();
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        public virtual RedirectToRouteResult Close()
        {
         
            TempData["Message"] = "If your packages do not display after refreshing the page, please check the service logs.";
            return RedirectToAction(MVC.Home.Index());
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            var disposable = _subServiceManager as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        protected PackagesController(T4MVC.Dummy dummy)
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
        public virtual JsonResult CheckForPackagesData()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.CheckForPackagesData, null);
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public virtual ActionResult ReleaseNotes()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.ReleaseNotes, null);
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public virtual JsonResult Install()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.Install, null);
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public virtual JsonResult GetPackageCompatibilityOfSchoolSimsVersion()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.GetPackageCompatibilityOfSchoolSimsVersion, null);
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public PackagesController Actions
        {
            get { return MVC.Packages; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionNamesClass ActionNames
        {
            get { return s_actions; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_CheckForPackagesData CheckForPackagesDataParams
        {
            get { return s_params_CheckForPackagesData; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_ReleaseNotes ReleaseNotesParams
        {
            get { return s_params_ReleaseNotes; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_Install InstallParams
        {
            get { return s_params_Install; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ActionParamsClass_GetPackageCompatibilityOfSchoolSimsVersion GetPackageCompatibilityOfSchoolSimsVersionParams
        {
            get { return s_params_GetPackageCompatibilityOfSchoolSimsVersion; }
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public ViewsClass Views
        {
            get { return s_views; }
        }

        private static readonly ActionNamesClass s_actions = new ActionNamesClass();
        private static readonly ActionParamsClass_CheckForPackagesData s_params_CheckForPackagesData = new ActionParamsClass_CheckForPackagesData();
        private static readonly ActionParamsClass_ReleaseNotes s_params_ReleaseNotes = new ActionParamsClass_ReleaseNotes();
        private static readonly ActionParamsClass_Install s_params_Install = new ActionParamsClass_Install();
        private static readonly ActionParamsClass_GetPackageCompatibilityOfSchoolSimsVersion s_params_GetPackageCompatibilityOfSchoolSimsVersion = new ActionParamsClass_GetPackageCompatibilityOfSchoolSimsVersion();
        private static readonly ViewsClass s_views = new ViewsClass();

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionNamesClass
        {
            public readonly string Manage = "Manage";
            public readonly string CheckForPackagesData = "CheckForPackagesData";
            public readonly string ReleaseNotes = "ReleaseNotes";
            public readonly string Install = "Install";
            public readonly string GetPackageCompatibilityOfSchoolSimsVersion = "GetPackageCompatibilityOfSchoolSimsVersion";
            public readonly string HasReadJsonFileSuccessfully = "HasReadJsonFileSuccessfully";
            public readonly string Close = "Close";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionNameConstants
        {
            public const string Manage = "Manage";
            public const string CheckForPackagesData = "CheckForPackagesData";
            public const string ReleaseNotes = "ReleaseNotes";
            public const string Install = "Install";
            public const string GetPackageCompatibilityOfSchoolSimsVersion = "GetPackageCompatibilityOfSchoolSimsVersion";
            public const string HasReadJsonFileSuccessfully = "HasReadJsonFileSuccessfully";
            public const string Close = "Close";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_CheckForPackagesData
        {
            public readonly string page = "page";
            public readonly string pageSize = "pageSize";
            public readonly string sortColumn = "sortColumn";
            public readonly string sortOrder = "sortOrder";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_ReleaseNotes
        {
            public readonly string versionQualifiedPackage = "versionQualifiedPackage";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_Install
        {
            public readonly string fqns = "fqns";
        }

        [GeneratedCode("T4MVC", "2.0")]
        [DebuggerNonUserCode]
        public class ActionParamsClass_GetPackageCompatibilityOfSchoolSimsVersion
        {
            public readonly string fullyQualifiedName = "fullyQualifiedName";
            public readonly string version = "version";
            public readonly string minimumSimsVersion = "minimumSimsVersion";
            public readonly string maximumSimsVersion = "maximumSimsVersion";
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
                public readonly string Manage = "Manage";
            }

            public readonly string Manage = "~/Views/Packages/Manage.cshtml";
        }
    }
}
