/*
 * Moves per-installation settings out of the shared SIMS settings store into a package's JSON
 * schools configuration file. MigrateSettings uses the package's fully qualified name to choose a
 * pair of callbacks: one builds the new config object for an installation, and the other deletes
 * that installation's old settings. The generic overload calls the first for each installation,
 * writes the whole schools model to configurationPath once, and then calls the second, so old
 * settings are removed only after the new file has been written. Packages without a migration only
 * get an empty shell file, and only when none exists yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SimsServiceHost.Common.Crypto;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.Common.Utilities;
using SimsServiceHost.Services.Packages.PartnerHrpClient;
using SimsServiceHost.Services.Packages.TeacherAppServices;
using SimsService.Package.Configuration.Models;
using SimsService.Shared.Implementation;
using SimsServiceHost.Domain.Data;
using SimsServiceHost.Loader.Models;

namespace SimsServiceHost.InternalServices.Implementaton
{
    internal class AppSettingsMigration : IAppSettingsMigration
    {
        private readonly ISimsInstallationSettingsProvider _simsInstallationSettingsProvider;
        private readonly ITeacherAppConfigurationProvider _teacherAppConfigurationProvider;
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly CryptoProvider _cryptoProvider;

        public AppSettingsMigration(
            ISimsInstallationSettingsProvider simsInstallationSettingsProvider,
            ITeacherAppConfigurationProvider teacherAppConfigurationProvider,
            IHrpClientSettingsProvider hrpClientSettingsProvider,
            IFileSystemProvider fileSystemProvider,
            CryptoProvider cryptoProvider)
        {
            _cryptoProvider = cryptoProvider;
            _fileSystemProvider = fileSystemProvider;
            _teacherAppConfigurationProvider = teacherAppConfigurationProvider;
            _simsInstallationSettingsProvider = simsInstallationSettingsProvider;
        }

        /// <summary>
        /// The three teacher app names share one migration, and any name not listed falls to the
        /// default branch. The schoolsConfigModel passed in is changed in place and then
        /// serialized.
        /// </summary>
        public void MigrateSettings(PackageManifest packageManifest, SchoolsConfigModel schoolsConfigModel, string configurationPath)
        {
            switch (packageManifest.FullyQualifiedName)
            {
                case "britevik.teacherapp.service":
                case "britevik.teacherapp.clients.data":
                case "britevik.teacherapp.clients.login":
                    // Every qualifying installation gets a teacher app entry because this factory
                    // never returns null. The activation key is read before the file write and
                    // deleted after it.
                    MigrateSettings(
                        schoolsConfigModel, 
                        configurationPath, 
                        install => new TeacherAppMigrationConfig
                                   {
                                       Name = packageManifest.FriendlyName, 
                                       ActivationKey = _teacherAppConfigurationProvider.GetActivationKey(install.Uid)
                                   },
                        install => _teacherAppConfigurationProvider.DeleteActivationKey(install.Uid));
                    break;
                case "britevik.hrpclient.service":
                    // Here the factory returns null when the school has no HRP client section. In
                    // that case no entry is written, but the cleanup still runs for that
                    // installation afterwards.
                    MigrateSettings(
                        schoolsConfigModel,
                        configurationPath,
                        install => CreateHrpClientServiceConfig(install.Uid),
                        install => DeleteHrpConfiguration(install.Uid));
                    break;
                case "britevik.agora.clients.fms":
                    MigrateSettings(
                        schoolsConfigModel,
                        configurationPath,
                        install => CreateFmsClientForAgoraConfig(install.Uid),
                        install => DeleteFmsClientForAgoraConfiguration(install.Uid));
                    break;
                default:
                    // An existing file is left as it is, so running this again for such a package
                    // never overwrites saved configuration.
                    if (!File.Exists(configurationPath))
                    {
                        // File doesn't exist so create empty shell config file
                        File.WriteAllText(configurationPath,
                                          JsonConvert.SerializeObject(schoolsConfigModel, Formatting.Indented));
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns null when the settings have no school for uid, or when that school has no
        /// FmsClientForAgora section. Otherwise it copies the certificate thumbprint and the
        /// database list.
        /// </summary>
        private object CreateFmsClientForAgoraConfig(Guid uid)
        {
            var schoolType = new Settings(_fileSystemProvider.SettingsFolder).GetSchool(uid);
            if (schoolType == null) { return null; }
            var fmsClientForAgoraType = schoolType.FmsClientForAgora;
            if (fmsClientForAgoraType == null) { return null; }
            // FmsDatabases stays null when the source list is null or empty. ToList forces the
            // decryption of every username and password to happen here, once, rather than on each
            // later enumeration.
            return new AgoraClientsForFmsConfig
            {
                CertificateThumbprint = fmsClientForAgoraType.CertificateThumbprint,
                FmsDatabases = 
                    fmsClientForAgoraType.FmsDatabases != null && fmsClientForAgoraType.FmsDatabases.Any()
                    ? fmsClientForAgoraType.FmsDatabases.Select(item => new Database
                    {
                        Uid = item.uid,
                        ServerName = item.ServerName,
                        DatabaseName = item.DatabaseName,                        
                        Username = _cryptoProvider.Decrypt(item.Username),
                        Password = _cryptoProvider.Decrypt(item.Password)
                    })
                    .ToList()
                    : null,
            };
        }

        /// <summary>
        /// Reloads the settings from SettingsFolder, clears only this school's FmsClientForAgora
        /// section, and saves. Save is called even when no school matches uid.
        /// </summary>
        private void DeleteFmsClientForAgoraConfiguration(Guid uid)
        {
            var settings = new Settings(_fileSystemProvider.SettingsFolder);
            var schoolType = settings.GetSchool(uid);
            if (schoolType != null)
            {
                schoolType.FmsClientForAgora = null;
            }
            settings.Save();
        }

        /// <summary>
        /// Only installations that have at least one additional setting and no entry yet in
        /// schoolsConfigModel are handled, so a rerun skips installations already migrated. An
        /// installation is recorded as migrated even when createConfig returns null, so its cleanup
        /// still runs.
        /// </summary>
        private void MigrateSettings<T>(SchoolsConfigModel schoolsConfigModel, string configurationPath, 
            Func<SimsInstallation, T> createConfig, Action<SimsInstallation> settingsCleanup)
        {
            var migrated = new List<SimsInstallation>();
            foreach (var install in _simsInstallationSettingsProvider.GetSimsInstallations()
                                                                     .Where(x => x.AdditionalSettings.Any())
                                                                     .Where(installation => schoolsConfigModel.GetByUid(installation.Uid) == null))
            {
                var config = createConfig(install);
                if (config != null)
                {
                    schoolsConfigModel.UpdateConfig(
                        new SchoolConfigModel
                        {
                            Uid = install.Uid,
                            Config = config
                        });
                }

                migrated.Add(install);
            }
            // The whole model is written once, after the loop. If this write throws, no cleanup
            // runs and the old settings stay in place.
            File.WriteAllText(configurationPath,
                              JsonConvert.SerializeObject(schoolsConfigModel, Formatting.Indented));
            // Cleanup runs once per installation, in the order they were migrated. Each delete
            // callback reloads and saves the settings on its own.
            migrated.ForEach(settingsCleanup);
        }
        
        /// <summary>
        /// Returns null when the school or its HrpClientForPartner section is missing. The helpers
        /// split the single cron expression into a daily hour and a daily minute. FMS credentials
        /// are decrypted only when present, and a null stays null.
        /// </summary>
        private HrpclientServiceConfig CreateHrpClientServiceConfig(Guid uid)
        {

            var schoolType = new Settings(_fileSystemProvider.SettingsFolder).GetSchool(uid);

            if(schoolType == null) { return null; }

            var hrpClientforPartnerType = schoolType.HrpClientForPartner;

            if (hrpClientforPartnerType == null) { return null; }

            return new HrpclientServiceConfig
                   {
                        HrpSchoolIdentifier = hrpClientforPartnerType.HrpSchoolIdentifier,
                        RunPayrollDataExchange = hrpClientforPartnerType.RunPayrollDataExchange,
                        RunAtHour = CronExpressionHelpers.ConvertToDailyHourPartFromCronExpression(hrpClientforPartnerType.CronExpression),
                        RunAtMinutes = CronExpressionHelpers.ConvertToDailyMinutePartFromCronExpression(hrpClientforPartnerType.CronExpression),
                        CollectPayrollFromFms = hrpClientforPartnerType.CollectPayrollFromFms,
                        FmsServer = hrpClientforPartnerType.FmsServer,
                        FmsDatabase = hrpClientforPartnerType.FmsDatabase,
                        FmsUser = hrpClientforPartnerType.FmsUser != null ? _cryptoProvider.Decrypt(hrpClientforPartnerType.FmsUser) : null,
                        FmsPassword = hrpClientforPartnerType.FmsPassword != null ? _cryptoProvider.Decrypt(hrpClientforPartnerType.FmsPassword) : null
                    };
        }

        /// <summary>
        /// Follows the same pattern as the FMS cleanup: reload the settings, clear this school's
        /// HrpClientForPartner section if the school is found, and save.
        /// </summary>
        private void DeleteHrpConfiguration(Guid uid)
        {
            var settings = new Settings(_fileSystemProvider.SettingsFolder);
            var schoolType = settings.GetSchool(uid);
            if (schoolType != null)
            {
                schoolType.HrpClientForPartner = null;
            }
            settings.Save();
        }
    }
}
