using CuttingEdge.Conditions;
using SimsService.Shared.Implementation;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Mvc;
using SimsServiceHost.ManagementConsole.Web.Models.Settings;

namespace SimsServiceHost.ManagementConsole.Web.Controllers
{
    public class SettingsController : Controller
    {
        private readonly ISubServiceManager _subServiceManager;

        public SettingsController(ISubServiceManager subServiceManager)
        {
            Condition.Requires(subServiceManager, nameof(subServiceManager)).IsNotNull();

            _subServiceManager = subServiceManager;
        }

        public virtual ActionResult Manage()
        {
            var result = _subServiceManager.PackageAutoInstallAndUpdateSettings();
            var proxySettings = _subServiceManager.ProxySettings();
            var dbSettings = _subServiceManager.GetDatabaseUpdateSettings();
            var model = new ManageSettings
            {
                AutoUpdate = result.AutoUpdate,
                AutoInstall = result.AutoInstall,
                UpdatesAtHour = result.UpdatesAtHour,
                UpdatesAtMinutes = result.UpdatesAtMinutes,
                ProxyServerName = proxySettings.ProxyServerName,
                ProxyPort = proxySettings.ProxyPort,
                ProxyUsername = proxySettings.ProxyUsername,
                ProxyPassword = string.IsNullOrEmpty(proxySettings.ProxyPassword) ? proxySettings.ProxyPassword : "************",
                UseProxySettings = !string.IsNullOrEmpty(proxySettings.ProxyServerName),
                UseProxyCredentials = !string.IsNullOrEmpty(proxySettings.ProxyUsername),
                DatabaseUpdateUsername = dbSettings.DatabaseUpdateUsername,
                DatabaseUpdatePassword = string.IsNullOrEmpty(dbSettings.DatabaseUpdateUsername) ? string.Empty : "************",
            };
            return View(model);
        }

        [HttpPost]
        public virtual ActionResult BasicSettings(ManageSettings settings, string compoundTime)
        {
            ViewBag.SuccessMessage = "";
            var result = _subServiceManager.PackageAutoInstallAndUpdateSettings();
            if (!string.IsNullOrWhiteSpace(compoundTime))
            {
                var arrayTime = compoundTime.Split(':');
                int updateHour;
                int updateMinutes;
                if (arrayTime.Length == 2
                    && int.TryParse(arrayTime[0], out updateHour)
                    && int.TryParse(arrayTime[1], out updateMinutes)
                    && updateHour < 24
                    && updateHour >= 0
                    && updateMinutes < 60
                    && updateMinutes >= 0)
                {
                    result.UpdatesAtHour = updateHour;
                    result.UpdatesAtMinutes = updateMinutes;
                }
            }
            result.AutoUpdate = settings.AutoUpdate;
            result.AutoInstall = settings.AutoInstall;
            if (ModelState.IsValid)
            {
                var validResult = _subServiceManager.SavePackageAutoInstallAndUpdateSettings(result);
                if (validResult.IsValid)
                {
                    ViewBag.Success = true;
                    TempData.Add("SuccessMessage", "Package auto install/update settings saved.");
                }
                else
                {
                    foreach (var error in validResult.Errors)
                    {
                        ModelState.AddModelError(string.Empty, error.Message);
                    }

                    return View("Manage", settings);
                }
            }
            return RedirectToAction(MVC.Settings.Manage());
        }

        [HttpPost]
        public virtual ActionResult ProxySettings(ManageSettings settings)
        {
            if (!ModelState.IsValid)
            {
                return View("Manage", settings);
            }
            var originalProxySettings = _subServiceManager.ProxySettings();

            if (settings.ProxyPassword == "************")
            {
                settings.ProxyPassword = originalProxySettings.ProxyPassword;
            }

            // check if any of the proxy setting fields are changed
            if (!HasProxySettingsChanged(settings, originalProxySettings))
            {
                // undo that change for display in the front-end
                if (settings.ProxyPassword == originalProxySettings.ProxyPassword)
                {
                    settings.ProxyPassword = "************";
                }

                return View("Manage", settings);
            }

            if (!CanAccessSimsCloud(settings))
            {
                // set back to original if error
                _subServiceManager.UpdateDefaultWebProxy(originalProxySettings);
                ModelState.AddModelError("ProxySettingsErrorKey", string.Empty);

                // undo the proxy password setting above for display in the front-end
                if (!string.IsNullOrEmpty(settings.ProxyPassword) && settings.ProxyPassword == originalProxySettings.ProxyPassword)
                {
                    settings.ProxyPassword = "************";
                }

                return View("Manage", settings);
            }

            originalProxySettings.UseProxySettings = settings.UseProxySettings;

            if (originalProxySettings.UseProxySettings)
            {
                originalProxySettings.UseDefaultCredentials = settings.UseProxyCredentials == false;
                originalProxySettings.ProxyServerName = settings.ProxyServerName;
                originalProxySettings.ProxyPort = settings.ProxyPort;
            }
            else
            {
                originalProxySettings.UseDefaultCredentials = true;
                originalProxySettings.ProxyServerName = null;
                originalProxySettings.ProxyPort = null;
            }

            if (originalProxySettings.UseDefaultCredentials)
            {
                originalProxySettings.ProxyUsername = null;
                originalProxySettings.ProxyPassword = null;
            }
            else
            {
                originalProxySettings.ProxyUsername = settings.ProxyUsername;
                originalProxySettings.ProxyPassword = settings.ProxyPassword;
            }

            var result = _subServiceManager.SaveProxySettings(originalProxySettings);

            if (result.IsValid)
            {
                ViewBag.Success = true;
                TempData.Add("SuccessMessage", "Proxy Settings saved.");
            }
            else
            {
                foreach (var error in result.Errors)
                {
                    ModelState.AddModelError(string.Empty, error.Message);
                }

                // set back to the stored settings if the save failed
                _subServiceManager.UpdateDefaultWebProxy(_subServiceManager.ProxySettings());

                if (settings.ProxyPassword == originalProxySettings.ProxyPassword)
                {
                    settings.ProxyPassword = "************";
                }

                return View("Manage", settings);
            }

            _subServiceManager.LogInfo("Proxy Settings saved.");
            return RedirectToAction(MVC.Settings.Manage());
        }

        [HttpPost]
        public virtual ActionResult DatabaseUpdateSettings(ManageSettings settings)
        {
            if (!ModelState.IsValid)
            {
                return View("Manage", settings);
            }

            var originalDatabaseUpdateSettings = _subServiceManager.GetDatabaseUpdateSettings();
            if (settings.DatabaseUpdatePassword == "************")
            {
                settings.DatabaseUpdatePassword = originalDatabaseUpdateSettings.DatabaseUpdatePassword;
            }

            if (settings.DatabaseUpdateUsername != originalDatabaseUpdateSettings.DatabaseUpdateUsername
                || settings.DatabaseUpdatePassword != originalDatabaseUpdateSettings.DatabaseUpdatePassword)
            {
                originalDatabaseUpdateSettings.DatabaseUpdateUsername = settings.DatabaseUpdateUsername;
                originalDatabaseUpdateSettings.DatabaseUpdatePassword = settings.DatabaseUpdatePassword;

                var result = _subServiceManager.SaveDatabaseUpdateSettings(originalDatabaseUpdateSettings);
                if (result.IsValid)
                {
                    ViewBag.Success = true;
                    TempData.Add("SuccessMessage", "Database update settings saved.");
                }
                else
                {
                    foreach (var error in result.Errors)
                    {
                        ModelState.AddModelError(string.Empty, error.Message);
                    }

                    if (settings.DatabaseUpdatePassword == originalDatabaseUpdateSettings.DatabaseUpdatePassword)
                    {
                        settings.DatabaseUpdatePassword = "************";
                    }

                    return View("Manage", settings);
                }

                _subServiceManager.LogInfo("Database update settings saved.");
                return RedirectToAction(MVC.Settings.Manage());
            }

            if (settings.DatabaseUpdatePassword == originalDatabaseUpdateSettings.DatabaseUpdatePassword)
            {
                settings.DatabaseUpdatePassword = "************";
            }

            return View("Manage", settings);
        }

        [HttpPost, OutputCache(Duration = 0, NoStore = true, VaryByParam = "*")]
        public virtual ActionResult Reset()
        {
            var validationResult = _subServiceManager.Reset();

            if (!validationResult.Errors.Any())
            {
                TempData.Add("SuccessMessage", "Reset successful.");
            }
            else
            {
                TempData.Add("ResetErrorMessage", (validationResult.Errors.Count() == 1 ? "1 package could not be reset. Please check the logs." : $"{validationResult.Errors.Count()} packages could not be reset. Please check the logs."));
            }
            return RedirectToAction(MVC.Settings.Manage());
        }

        private static bool HasProxySettingsChanged(ManageSettings settings, ProxySettings originalProxySettings)
        {
            if (settings.UseProxySettings == originalProxySettings.UseProxySettings
                && settings.ProxyServerName == originalProxySettings.ProxyServerName
                && settings.ProxyPort == originalProxySettings.ProxyPort
                && settings.UseProxyCredentials != originalProxySettings.UseDefaultCredentials
                && settings.ProxyUsername == originalProxySettings.ProxyUsername
                && settings.ProxyPassword == originalProxySettings.ProxyPassword)
            {
                return false;
            }

            return true;
        }

        private bool CanAccessSimsCloud(ManageSettings settings)
        {
            var proxySettings = new ProxySettings
            {
                UseProxySettings = settings.UseProxySettings,
                ProxyServerName = settings.ProxyServerName,
                ProxyPort = settings.ProxyPort,
                UseDefaultCredentials = !settings.UseProxyCredentials,
                ProxyUsername = settings.ProxyUsername,
                ProxyPassword = settings.ProxyPassword,
            };

            _subServiceManager.UpdateDefaultWebProxy(proxySettings);

            return _subServiceManager.HasReadJsonFileSuccessfully();
        }

        [GeneratedCode("T4MVC", "2.0")]
        public const string NameConst = "Settings";

        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Area = "";

        [GeneratedCode("T4MVC", "2.0")]
        public readonly string Name = "Settings";

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        protected SettingsController(T4MVC.Dummy d)
        {
        }

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        protected RedirectToRouteResult RedirectToAction(ActionResult result)
        {
            var callInfo = result.GetT4MVCResult();
            return RedirectToRoute(callInfo.RouteValueDictionary);
        }

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        protected RedirectToRouteResult RedirectToAction(Task<ActionResult> taskResult)
        {
            return RedirectToAction(taskResult.Result);
        }

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        protected RedirectToRouteResult RedirectToActionPermanent(ActionResult result)
        {
            var callInfo = result.GetT4MVCResult();
            return RedirectToRoutePermanent(callInfo.RouteValueDictionary);
        }

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        protected RedirectToRouteResult RedirectToActionPermanent(Task<ActionResult> taskResult)
        {
            return RedirectToActionPermanent(taskResult.Result);
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        public virtual ActionResult BasicSettings()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.BasicSettings, null);
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        public virtual ActionResult ProxySettings()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.ProxySettings, null);
        }

        [NonAction]
        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        public virtual ActionResult DatabaseUpdateSettings()
        {
            return new T4MVC_System_Web_Mvc_ActionResult(Area, Name, ActionNames.DatabaseUpdateSettings, null);
        }

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        public SettingsController Actions { get { return MVC.Settings; } }

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        public ActionNamesClass ActionNames { get { return s_actions; } }

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        public ActionParamsClass_BasicSettings BasicSettingsParams { get { return s_params_BasicSettings; } }

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        public ActionParamsClass_ProxySettings ProxySettingsParams { get { return s_params_ProxySettings; } }

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        public ActionParamsClass_DatabaseUpdateSettings DatabaseUpdateSettingsParams { get { return s_params_DatabaseUpdateSettings; } }

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        public ViewsClass Views { get { return s_views; } }

        private static readonly ActionNamesClass s_actions = new ActionNamesClass();
        private static readonly ActionParamsClass_BasicSettings s_params_BasicSettings = new ActionParamsClass_BasicSettings();
        private static readonly ActionParamsClass_ProxySettings s_params_ProxySettings = new ActionParamsClass_ProxySettings();
        private static readonly ActionParamsClass_DatabaseUpdateSettings s_params_DatabaseUpdateSettings = new ActionParamsClass_DatabaseUpdateSettings();
        private static readonly ViewsClass s_views = new ViewsClass();

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        public class ActionNamesClass
        {
            public readonly string Manage = "Manage";
            public readonly string BasicSettings = "BasicSettings";
            public readonly string ProxySettings = "ProxySettings";
            public readonly string DatabaseUpdateSettings = "DatabaseUpdateSettings";
            public readonly string Reset = "Reset";
        }

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        public class ActionNameConstants
        {
            public const string Manage = "Manage";
            public const string BasicSettings = "BasicSettings";
            public const string ProxySettings = "ProxySettings";
            public const string DatabaseUpdateSettings = "DatabaseUpdateSettings";
            public const string Reset = "Reset";
        }

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        public class ActionParamsClass_BasicSettings
        {
            public readonly string settings = "settings";
            public readonly string compoundTime = "compoundTime";
        }

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        public class ActionParamsClass_ProxySettings
        {
            public readonly string settings = "settings";
        }

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        public class ActionParamsClass_DatabaseUpdateSettings
        {
            public readonly string settings = "settings";
        }

        [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
        public class ViewsClass
        {
            private static readonly _ViewNamesClass s_ViewNames = new _ViewNamesClass();

            public _ViewNamesClass ViewNames { get { return s_ViewNames; } }

            public class _ViewNamesClass
            {
                public readonly string Manage = "Manage";
            }

            public readonly string Manage = "~/Views/Settings/Manage.cshtml";
        }

    }
}
