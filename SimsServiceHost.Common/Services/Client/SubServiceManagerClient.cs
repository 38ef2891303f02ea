/*
 * Gives callers the full ISubServiceManager surface by relaying each call to a remote service
 * through one proxy built from the serviceBaseAddress setting. The calls cover listing, starting,
 * stopping, installing and restarting sub-services, proxy and auto-update settings, logs, and
 * flags. Each method wraps the identical interface call in a lambda, runs it with Execute, and
 * returns the captured value. The method keeps its own default when the action is not run: null
 * for objects, false, 0, FileMissing, or an empty string.
 */
using System;
using System.Collections.Generic;
using CuttingEdge.Conditions;
using SimsService.Shared.Implementation;
using SimsServiceHost.Common.Configuration.Interfaces;
using SimsServiceHost.Common.Enums;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Model;

namespace SimsServiceHost.Common.Services.Client
{
	/// <summary>
	/// Mixes explicit implementations with public ones, such as the database update settings,
	/// logging, restart flag, message hub and port methods, so only the public ones can be called
	/// on the class type.
	/// </summary>
	internal class SubServiceManagerClient : ISubServiceManager
	{
		/// <summary>
		/// Created once in the constructor and shared by all calls on this instance.
		/// </summary>
		private readonly ServiceProxy<ISubServiceManager> _serviceProxy;

		public SubServiceManagerClient(Configuration.Interfaces.IConfigurationSettings configurationSettings)
		{
			// No parameter name is given here, unlike the package clients; a null settings object
			// still fails before the indexer is read.
			configurationSettings.Requires().IsNotNull();
			var serviceAddress = configurationSettings["serviceBaseAddress"];
			// An absent or malformed address throws from the Uri constructor, so construction
			// fails rather than leaving an unusable client.
			_serviceProxy = new ServiceProxy<ISubServiceManager>(new Uri(serviceAddress));			
		}

		IEnumerable<SubService> ISubServiceManager.GetServices()
		{
			IEnumerable<SubService> subServices = null;
			Action<ISubServiceManager> action = x => subServices = x.GetServices();
			_serviceProxy.Execute(action);
			return subServices;
		}

		IEnumerable<AvailablePackagesWithSchoolSimsVersionCheck> ISubServiceManager.CheckForPackages()
		{
			IEnumerable<AvailablePackagesWithSchoolSimsVersionCheck> packages = null;
			Action<ISubServiceManager> action = x => packages = x.CheckForPackages();
			_serviceProxy.Execute(action);
			return packages;
		}

		/// <summary>
		/// The fully qualified name goes through as a raw string; this method does not check that
		/// the sub-service exists.
		/// </summary>
		SubserviceWithErrors ISubServiceManager.Stop(string fqn)
		{
			SubserviceWithErrors subService = null;
			Action<ISubServiceManager> action = x => subService = x.Stop(fqn);
			_serviceProxy.Execute(action);
			return subService;
		}

		SubserviceWithErrors ISubServiceManager.Start(string fqn)
		{
			SubserviceWithErrors subService = null;
			Action<ISubServiceManager> action = x => subService = x.Start(fqn);
			_serviceProxy.Execute(action);
			return subService;
		}	

		/// <summary>
		/// Fire-and-forget from this side: nothing is returned, so install problems only surface as
		/// whatever Execute throws.
		/// </summary>
		void ISubServiceManager.Install(string fqns)
		{
			Action<ISubServiceManager> action = x => x.Install(fqns);
			_serviceProxy.Execute(action);
		}

		ProxySettings ISubServiceManager.ProxySettings()
		{
			ProxySettings proxySettings = null;
			Action<ISubServiceManager> action = x => proxySettings = x.ProxySettings();
			_serviceProxy.Execute(action);
			return proxySettings;
		}

		ValidationResult ISubServiceManager.SaveProxySettings(ProxySettings proxySettings)
		{
			ValidationResult validationResult = null;
			Action<ISubServiceManager> action = x => validationResult = x.SaveProxySettings(proxySettings);
			_serviceProxy.Execute(action);
			return validationResult;
		}

		PackageAutoInstallAndUpdateSettings ISubServiceManager.PackageAutoInstallAndUpdateSettings()
		{
			PackageAutoInstallAndUpdateSettings packageAutoSettings = null;
			Action<ISubServiceManager> action = x => packageAutoSettings = x.PackageAutoInstallAndUpdateSettings();
			_serviceProxy.Execute(action);
			return packageAutoSettings;
		}

		ValidationResult ISubServiceManager.SavePackageAutoInstallAndUpdateSettings(PackageAutoInstallAndUpdateSettings packageAutoInstallAndUpdateSettings)
		{
			ValidationResult validationResult = null;
			Action<ISubServiceManager> action = x => validationResult = x.SavePackageAutoInstallAndUpdateSettings(packageAutoInstallAndUpdateSettings);
			_serviceProxy.Execute(action);
			return validationResult;
		}

		string ISubServiceManager.PackageServerBaseAddress()
		{
			string baseAddress = null;
			Action<ISubServiceManager> action = x => baseAddress = x.PackageServerBaseAddress();
			_serviceProxy.Execute(action);
			return baseAddress;
		}

		ValidationResult ISubServiceManager.Reset()
		{
			ValidationResult validationResult = null;
			Action<ISubServiceManager> action = x => validationResult = x.Reset();
			_serviceProxy.Execute(action);
			return validationResult;
		}

		ValidationResult ISubServiceManager.ApplyAllChanges()
		{
			ValidationResult validationResult = null;
			Action<ISubServiceManager> action = x => validationResult = x.ApplyAllChanges();
			_serviceProxy.Execute(action);
			return validationResult;
		}

		ValidationResult ISubServiceManager.RestartService(string fullyQualifiedName)
		{
			ValidationResult validationResult = null;
			Action<ISubServiceManager> action = x => validationResult = x.RestartService(fullyQualifiedName);
			_serviceProxy.Execute(action);
			return validationResult;
		}

		/// <summary>
		/// The lambda parameter is named m here instead of x; the forwarding works the same way.
		/// </summary>
		public DatabaseUpdateSettings GetDatabaseUpdateSettings()
		{
			DatabaseUpdateSettings databaseUpdateSettings = null;
			Action<ISubServiceManager> action = m => databaseUpdateSettings = m.GetDatabaseUpdateSettings();
			_serviceProxy.Execute(action);
			return databaseUpdateSettings;
		}

		public ValidationResult SaveDatabaseUpdateSettings(DatabaseUpdateSettings databaseUpdateSettings)
		{
			ValidationResult validationResult = null;
			Action<ISubServiceManager> action = m => validationResult = m.SaveDatabaseUpdateSettings(databaseUpdateSettings);
			_serviceProxy.Execute(action);
			return validationResult;
		}

		/// <summary>
		/// All four version values pass through as strings; any comparison or parsing happens on
		/// the remote side.
		/// </summary>
		IEnumerable<SchoolWithSimsVersionCheck> ISubServiceManager.GetPackageCompatibilityOfSchoolSimsVersion(string fullyQualifiedName, string version, string minimumSimsVersion, string maximumSimsVersion)
		{
			IEnumerable<SchoolWithSimsVersionCheck> schools = null;
			Action<ISubServiceManager> action = x => schools = x.GetPackageCompatibilityOfSchoolSimsVersion(fullyQualifiedName, version, minimumSimsVersion, maximumSimsVersion);
			_serviceProxy.Execute(action);
			return schools;
		}

		int ISubServiceManager.NumberOfAutoUpdates()
		{
			// Zero is returned when the action does not run, which is indistinguishable from a
			// real count of zero.
			int number = 0;
			Action<ISubServiceManager> action = x => number = x.NumberOfAutoUpdates();
			_serviceProxy.Execute(action);
			return number;
		}

		int ISubServiceManager.NumberOfAutoUpdateErrors()
		{
			int number = 0;
			Action<ISubServiceManager> action = x => number = x.NumberOfAutoUpdateErrors();
			_serviceProxy.Execute(action);
			return number;
		}

		SettingsFileStatus ISubServiceManager.FileStatusCheck()
		{
			// The default is FileMissing, so a call that never reaches the remote service reports
			// the settings file as missing.
			SettingsFileStatus fileStatus = SettingsFileStatus.FileMissing;
			Action<ISubServiceManager> action = x => fileStatus = x.FileStatusCheck();
			_serviceProxy.Execute(action);
			return fileStatus;
		}

		bool ISubServiceManager.HasReadJsonFileSuccessfully()
		{
			// False is the fallback, the same as a genuine failed read.
			bool hasRead = false;
			Action<ISubServiceManager> action = x => hasRead = x.HasReadJsonFileSuccessfully();
			_serviceProxy.Execute(action);
			return hasRead;
		}

		string ISubServiceManager.AssemblyVersion()
		{
			string assemblyVersion = null;
			Action<ISubServiceManager> action = x => assemblyVersion = x.AssemblyVersion();
			_serviceProxy.Execute(action);
			return assemblyVersion;
		}

		bool ISubServiceManager.IsThereAPackageToInstall()
		{
			bool packageExists = false;
			Action<ISubServiceManager> action = x => packageExists = x.IsThereAPackageToInstall();
			_serviceProxy.Execute(action);
			return packageExists;
		}

		IEnumerable<PackageFqnWithDatesOfLogs> ISubServiceManager.GetLogsForMenu()
		{
			IEnumerable<PackageFqnWithDatesOfLogs> logs = null;
			Action<ISubServiceManager> action = x => logs = x.GetLogsForMenu();
			_serviceProxy.Execute(action);
			return logs;
		}

		/// <summary>
		/// File name and date are forwarded as strings; a null result means no lines were captured.
		/// </summary>
		IEnumerable<string> ISubServiceManager.GetLog(string logFileName, string logDate)
		{
			IEnumerable<string> log = null;
			Action<ISubServiceManager> action = x => log = x.GetLog(logFileName, logDate);
			_serviceProxy.Execute(action);
			return log;
		}

		void ISubServiceManager.UpdateDefaultWebProxy(ProxySettings proxySettings)
		{
			Action<ISubServiceManager> action = x => x.UpdateDefaultWebProxy(proxySettings);
			_serviceProxy.Execute(action);
		}

		/// <summary>
		/// Log messages are relayed to the remote service rather than written locally.
		/// </summary>
		public void LogError(string error)
		{
			Action<ISubServiceManager> action = x => x.LogError(error);
			_serviceProxy.Execute(action);
		}

		public void LogInfo(string info)
		{
			Action<ISubServiceManager> action = x => x.LogInfo(info);
			_serviceProxy.Execute(action);
		}		

		/// <summary>
		/// The flag is set remotely and read back through GetRestartServicesFlag, which returns
		/// false if its action does not run.
		/// </summary>
		public void SetRestartServicesFlag(bool value)
		{
			Action<ISubServiceManager> action = x => x.SetRestartServicesFlag(value);
			_serviceProxy.Execute(action);
		}

		public bool GetRestartServicesFlag()
		{
			bool value = false;
			Action<ISubServiceManager> action = x => value = x.GetRestartServicesFlag();
			_serviceProxy.Execute(action);
			return value;
		}

		public string GetMessageHubName()
		{
			// Starts as an empty string rather than null, so callers get "" when nothing was
			// captured.
			var value = string.Empty;
			Action<ISubServiceManager> action = x => value = x.GetMessageHubName();
			_serviceProxy.Execute(action);
			return value;
		}

		public string GetWebConfigurationInterfacePort()
		{
			// Like the message hub name, the port comes back as a string and defaults to empty.
			var value = string.Empty;
			Action<ISubServiceManager> action = x => value = x.GetWebConfigurationInterfacePort();
			_serviceProxy.Execute(action);
			return value;
		}
	}
}
