using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Web.Mvc;
using CuttingEdge.Conditions;
using SimsServiceHost.Common.Configuration.IoC;
using SimsServiceHost.Common.Extensions;
using SimsServiceHost.Common.Services.Packages.Updates;
using SimsServiceHost.Common.Settings;
using SimsServiceHost.Domain;
using SimsServiceHost.ManagementConsole.Web.Controllers.Abstraction;
using SimsServiceHost.ManagementConsole.Web.Log;
using SimsServiceHost.ManagementConsole.Web.Models;
using SimsServiceHost.ManagementConsole.Web.Models.Shared;
using SimsServiceHost.Utilities;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    public partial class HomeController : ManagementConsoleDatabaseControllerBase
    {
        public virtual ActionResult Index()
        {
            return View();
        }

        public virtual ActionResult SettingsFileErrorPage()
        {
            return View();
        }

        public override ActionResult Error()
        {
            return RedirectToAction(MVC.Home.Index());
        }

        public virtual ActionResult About()
        {
            return View();
        }

        public virtual JsonResult ServiceData(int page, int pageSize, string sortColumn, string sortOrder)
        {
            try
            {
                AssertExistenceOfSettingsFile();
                var allStateService = new State();
                var allServices = allStateService.EnumerateServicesAndPackages(Automation.GetService<IDirectory>()).OrderBy(g => g.Name);
                var pagedQuery =
                    PageMapper.MapTo<string, object>(
                        s =>
                            new {services = GetServiceDisplayNameIfInstalled(s), linkTarget = GetLinkIfAnyForThisService(s)},
                        allServices, page, pageSize,
                        sortColumn, sortOrder);
                return Json(new
                {
                    pagedQuery.Items,
                    pagedQuery.CurrentPage,
                    pagedQuery.PageSize,
                    pagedQuery.TotalItemsCount
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                Log.Logger.Error(e.Message);
                return new JsonErrorResponse(@"Error: Cannot extract services from package folders. " + GetTip());
            }
        }

        private object GetLinkIfAnyForThisService(string @namespace)
        {
            var href = $"https://help.vendor.example/{@namespace.Replace(@"SIMS-MANAGEDSERVICES", string.Empty)}";
            var isUrlValid = Uri.IsWellFormedUriString(href, UriKind.Absolute);
            return isUrlValid ? href : Url.Action(MVC.Home.Index());
        }

        public override JsonResult Start(string fqn)
        {
            Condition.Requires(fqn).IsNotNullOrWhiteSpace();
            try
            {
                AssertExistenceOfSettingsFile();
                using (var sc = new ServiceController(fqn))
                {
                    switch (sc.Status)
                    {
                        case ServiceControllerStatus.StartPending:
                        case ServiceControllerStatus.Stopped:
                        case ServiceControllerStatus.StopPending:
                        case ServiceControllerStatus.Running:
                            sc.Start();
                            break;
                        case ServiceControllerStatus.Paused:
                        case ServiceControllerStatus.PausePending:
                        case ServiceControllerStatus.ContinuePending:
                            sc.Continue();
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Logger.ErrorFormat($@"Error starting service {fqn} : {e.Message}");
                Log.Logger.Debug($"Error starting service {fqn} : {e.Message}. Inner exception {e.InnerException}. Stack trace {e.StackTrace}.");
                return new JsonErrorResponse(@"Error starting service " + fqn + @". " + GetTip());
            }

            var successMessage = $"Starting {GetServiceDisplayNameIfInstalled(fqn)}.";
            Log.Logger.Info(successMessage);

            return new JsonSuccessResponse(successMessage);
        }

        public override JsonResult Stop(string fqn)
        {
            Condition.Requires(fqn).IsNotNullOrWhiteSpace();
            try
            {
                AssertExistenceOfSettingsFile();
                using (var sc = new ServiceController(fqn))
                {
                    switch (sc.Status)
                    {
                        case ServiceControllerStatus.Paused:
                        case ServiceControllerStatus.PausePending:
                        case ServiceControllerStatus.Running:
                        case ServiceControllerStatus.StartPending:
                            sc.Stop();
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Logger.ErrorFormat($@"Error stopping service {fqn} : {e.Message}");
                Log.Logger.Debug($"Error stopping service {fqn} : {e.Message}. Inner exception {e.InnerException}. Stack trace {e.StackTrace}.");
                return new JsonErrorResponse(@"Error stopping service " + fqn + @". " + GetTip());
            }
            var successMessage = $"Stopping {GetServiceDisplayNameIfInstalled(fqn)}.";
            Log.Logger.Info(successMessage);
            return new JsonSuccessResponse(successMessage);
        }

        public override JsonResult NumberOfAutoUpdates()
        {
            try
            {
                AssertExistenceOfSettingsFile();
                var fqns = new List<string>();
                FileUtilities.EnumerateAllFullyQualifiedNamespaces(ConfigurationManager.AppSettings[AppSetting.PackageDirectory], ref fqns);

                return
                    Json(
                        new Updater(
                            Automation.GetService<IDirectory>(),
                            Automation.GetService<IFile>(),
                            Automation.GetService<IJsonSerializer>(),
                            Automation.GetService<IPackageStorer>(),
                            Automation.GetService<IRepository>(),
                            Automation.GetService<IStateService>())
                            .GetAutoUpdatables(fqns.Select(f => new Package { FullyQualifiedName = f })),
                        JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                Log.Logger.Error(e.Message);
                Log.Logger.Debug($"Cannot query number of autoupdates. Error message: {e.Message}. Inner exception: {e.InnerException}. Stack trace {e.StackTrace}.");
                return new JsonErrorResponse(string.Empty);
            }
        }

        public override JsonResult NumberOfAutoUpdateErrors()
        {
            try
            {
                AssertExistenceOfSettingsFile();
                var numberOfAutoUpdateErrors = Automation.GetService<IStateService>().ErroneousAutoUpdders();
                return Json(numberOfAutoUpdateErrors, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                Log.Logger.Error(e.Message);
                Log.Logger.Debug($"Cannot query number of autoupdate errors. Error message: {e.Message}. Inner exception: {e.InnerException}. Stack trace {e.StackTrace}.");
                return new JsonErrorResponse(@"Error: Cannot calculate number of autoupdate errors. " + GetTip());
            }
        }

        public override JsonResult AssemblyVersion()
        {
            string version;
            try
            {
                AssertExistenceOfSettingsFile();
                AssemblyUtilities.GetAssemblyVersion(GetType().Assembly, out version);   
            }
            catch (Exception e)
            {
                Log.Logger.Error(e.Message);
                Log.Logger.Debug($"Cannot get the version of this assembly. Error message: {e.Message}. Inner exception: {e.InnerException}. Stack trace {e.StackTrace}.");
                return new JsonErrorResponse(@"Error: Cannot calculate version of SSH. " + GetTip());
            }
            return Json(string.Format(@" v{0}", version), JsonRequestBehavior.AllowGet);
        }

        public override JsonResult IsThereAPackageToInstall()
        {
            try
            {
                AssertExistenceOfSettingsFile();
                return Json(DependencyResolver.Current.GetService<IStateService>().IsThereAPackageToInstall(),
                    JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                Log.Logger.Error(e.Message);
                Log.Logger.Debug($"Cannot query whether there are packages to install. Error message: {e.Message}. Inner exception: {e.InnerException}. Stack trace {e.StackTrace}.");
                return new JsonErrorResponse(@"Error: Cannot calculate if there are packages to install. " + GetTip());
            }
        }

        public override JsonResult GetRestartServicesFlag()
        {
            try
            {
                AssertExistenceOfSettingsFile();
                var restartNeeded = Automation.GetService<IStateService>().IsResetNeeded();
                return Json(new
                {
                    restartNeeded
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                Log.Logger.Error(e.Message);
                Log.Logger.Debug($"Cannot query whether there are restart-required packages. Inner exception: {e.InnerException}. Stack trace {e.StackTrace}.");
                return new JsonErrorResponse(@"Error: Cannot calculate if there are restart-required packages. " + GetTip());
            }
        }

        public override JsonResult ApplyAllChanges()
        {
            try
            {
                AssertExistenceOfSettingsFile();
                var updater = new Updater(
                            Automation.GetService<IDirectory>(),
                            Automation.GetService<IFile>(),
                            Automation.GetService<IJsonSerializer>(),
                            Automation.GetService<IPackageStorer>(),
                            Automation.GetService<IRepository>(),
                            Automation.GetService<IStateService>());

                var fqns = new List<string>();
                FileUtilities.EnumerateAllFullyQualifiedNamespaces(ConfigurationManager.AppSettings[AppSetting.PackageDirectory], ref fqns);

                var state = Automation.GetService<IStateService>();
                var numberOfAutoUpdates =  state.IsThereAPackageToInstall() ?
                    updater.GetAutoUpdatables(fqns.Select(f => new Package { FullyQualifiedName = f })).Length : 0;
                var numberOfAutoUpdateErrors = state.ErroneousAutoUpdders();
                var isThereAPackageToInstall = state.IsThereAPackageToInstall();
                return Json(new
                    {
                        numberOfAutoUpdates,
                        numberOfAutoUpdateErrors,
                        isThereAPackageToInstall
                    }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                Log.Logger.Error(e.Message);
                Log.Logger.Debug($"Cannot apply all changes. Error message: {e.Message}. Inner exception: {e.InnerException}. Stack trace {e.StackTrace}.");
                return new JsonErrorResponse(@"Error: Cannot apply all changes. " + GetTip());
            }
        }

        public override JsonResult RestartService(string fullyQualifiedName)
        {
            try
            {
                AssertExistenceOfSettingsFile();
                if (string.Equals(fullyQualifiedName, Constants.HostService))
                {
                    Automation.GetService<IStateService>().ResetState();
                    Automation.GetService<IStateService>().SaveAllChanges();
                    Log.Logger.Info(
                        $"Will restart: {GetServiceDisplayNameIfInstalled(Constants.HostService)} and will apply changes of every package.");
                }
                else
                {
                    var localPackagePath =
                        PathFor(AssemblyUtilities.ParseNamespace(fullyQualifiedName),
                            AssemblyUtilities.ParseClass(fullyQualifiedName));
                    var package =
                        Automation.GetService<IPackageLoader>().SimsServiceHostPackageFrom(localPackagePath);
                    Automation.GetService<IStateService>().SaveAllChanges(package.OnlySingleVersionQualifiedPackageFor());
                    Automation.GetService<IStateService>().ResetState(fullyQualifiedName);
                    Log.Logger.Info(
                        $"Will restart: {GetServiceDisplayNameIfInstalled(package.FullyQualifiedName)} + {(package.Services.Any() ? "plus " + package.Services.Length + " more service(s)" : "with no additional service(s).")}");
                }
                return new JsonSuccessResponse();
            }
            catch (Exception e)
            {
                Log.Logger.Error(e.Message);
                Log.Logger.Debug($"Cannot restart service. Error message: {e.Message}. Inner exception: {e.InnerException}. Stack trace {e.StackTrace}.");
                return new JsonErrorResponse(@"Error: Cannot restart the service. " + GetTip());
            }
        }
    }

    [GeneratedCode("T4MVC", "2.0")]
    [DebuggerNonUserCode]
    public class T4MVC_HomeController : HomeController
    {
        public T4MVC_HomeController() : base(T4MVC.Dummy.Instance)
        {
        }

        [NonAction]
        public override ActionResult Index()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.Index, null);
        }

        [NonAction]
        public override ActionResult SettingsFileErrorPage()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.SettingsFileErrorPage, null);
        }

        [NonAction]
        public override ActionResult Error()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.Error, null);
        }

        [NonAction]
        public override ActionResult About()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.About, null);
        }

        [NonAction]
        public override JsonResult ServiceData(int page, int pageSize, string sortColumn, string sortOrder)
        {
            var callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.ServiceData, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "page", page);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "pageSize", pageSize);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "sortColumn", sortColumn);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "sortOrder", sortOrder);
            return callInfo;
        }

        [NonAction]
        public override JsonResult Start(string fqn)
        {
            var callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.Start, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "fqn", fqn);
            return callInfo;
        }

        [NonAction]
        public override JsonResult Stop(string fqn)
        {
            var callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.Stop, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "fqn", fqn);
            return callInfo;
        }

        [NonAction]
        public override JsonResult NumberOfAutoUpdates()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.NumberOfAutoUpdates, null);
        }

        [NonAction]
        public override JsonResult NumberOfAutoUpdateErrors()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.NumberOfAutoUpdateErrors, null);
        }

        [NonAction]
        public override JsonResult AssemblyVersion()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.AssemblyVersion, null);
        }

        [NonAction]
        public override JsonResult IsThereAPackageToInstall()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.IsThereAPackageToInstall, null);
        }

        [NonAction]
        public override JsonResult GetRestartServicesFlag()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.GetRestartServicesFlag, null);
        }

        [NonAction]
        public override JsonResult ApplyAllChanges()
        {
            return new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.ApplyAllChanges, null);
        }

        [NonAction]
        public override JsonResult RestartService(string fullyQualifiedName)
        {
            var callInfo = new T4MVC_System_Web_Mvc_JsonResult(Area, Name, ActionNames.RestartService, null);
            ModelUnbinderHelpers.AddRouteValues(callInfo.RouteValueDictionary, "fullyQualifiedName", fullyQualifiedName);
            return callInfo;
        }
    }
}
