/*
 * Manages each school's FMS database connection list and certificate thumbprint for the Agora FMS
 * client package, which are stored in that SIMS installation's additional settings. Schools are
 * limited to installations the license service reports as licensed for the host service whose
 * FullyQualifiedName matches AgoraFmsClientPackageFqn; if no such service exists, no school is
 * found. Reads parse the "FmsClientForAgora" XML setting and deserialise its FmsDatabases child.
 * Writes rebuild the whole list, serialise it and pass it to the settings provider. Every public
 * member runs inside LogErrors, which logs with the given message constant and rethrows.
 */
using ServiceStack.Text;
using SimsService.Package.Configuration;
using SimsService.Package.Configuration.Host;
using SimsService.Shared.Implementation;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.Common.Services.Model.Packages.AgoraFmsClient;
using SimsServiceHost.Common.Services.Packages.AgoraFmsClient;
using SimsServiceHost.Services.Packages.AgoraFmsClient.Implementation;
using System;
using System.Collections.Generic;
using SimsService.Shared.SDK;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Xml.Serialization;
using CuttingEdge.Conditions;

namespace SimsServiceHost.Services.Packages.AgoraFmsClient.Implementation
{
    /// <summary>
    /// All members are explicit interface implementations, so internal calls cast this to
    /// IAgoraFmsConfigurationService to reach them.
    /// </summary>
    internal class AgoraFmsConfigurationService : IAgoraFmsConfigurationService
    {
        /// <summary>
        /// These constants serve as logger messages and as text for returned ValidationErrors; some
        /// are only logged, and some are also returned to the caller.
        /// </summary>
        public const string DuplicateDatabaseValidation = "Cannot have more than one FMS database with same Server Name/Database Name combination.";
        public const string CertificateDoesNotExistValidation = "Certificate does not exist on LocalMachine. Please make sure the certificate has been installed.";
        public const string ErrorGettingThumbprintValidation = "Could not get certificate thumbprint.";
        public const string ErrorSavingThumbprintValidation = "Could not save certificate thumbprint.";
        public const string ErrorDeletingFmsDbValidation = "Unable to delete fms database in settings.xml";
        public const string ErrorSettingFmsDbValidation = "Unable to set fms database information in settings.xml.";
        public const string ErrorGettingFmsDbValidation = "Unable to get fms database information in settings.xml.";
        public const string ErrorGettingFmsDatabasesValidation = "Unable to get information about fms databases for school in settings.xml.";
        public const string ErrorGettingLicensedFmsSchoolsValidation = "Unable to get information about licensed Fms schools in settings.xml.";
        public const string ErrorCheckingCanSaveValidation = "Unable to check if the configuration can be saved.";
        public const string NoSchoolValidation = "A school could not be found matching this Id";
        public const string NoAgoraFmsNodeValidation = "The node for Fms Client for Agora could not be found.";
        public const string NoFmsDatabasesNodeValidation = "The node for Fms Databases within Fms Client for Agora could not be found.";
        public const string GeneralErrorValidation = "There was an error performing an action on Fms Client For Agora page.";
        /// <summary>
        /// Compared with == (ordinal, case-sensitive) against each host service's
        /// FullyQualifiedName in GetLicensedinstallations.
        /// </summary>
        private const string AgoraFmsClientPackageFqn = "britevik.agora.clients.fms";

        private readonly InternalServices.ILicenseService _licenseService;
        private readonly IFmsClientForAgoraFmsDatabasesSerialiser _fmsClientForAgoraFmsDatabasesSerialiser;
        private readonly InternalServices.ISimsInstallationSettingsService _simsInstallationSettingsService;
        private readonly InternalServices.IHostedSimsAdditionalSettingsWriter _hostedSimsAdditionalSettingsWriter;
        private readonly IHost _host;
        private readonly ILogger _logger;
        private readonly IFmsClientForAgoraAdditionalSettingsProvider _fmsClientForAgoraAdditionalSettingsProvider;

        public AgoraFmsConfigurationService(InternalServices.ILicenseService licenseService,
                                        IFmsClientForAgoraFmsDatabasesSerialiser fmsClientForAgoraFmsDatabasesSerialiser,
                                        InternalServices.ISimsInstallationSettingsService simsInstallationSettingsService,
                                        InternalServices.IHostedSimsAdditionalSettingsWriter hostedSimsAdditionalSettingsWriter,
                                        IHost host,
                                        ILogger logger,
                                        IFmsClientForAgoraAdditionalSettingsProvider fmsClientForAgoraAdditionalSettingsProvider)
        {
            // Throws an ArgumentNullException from CuttingEdge.Conditions when any of these five
            // dependencies is null.
            Condition.Requires(licenseService, "licenseService").IsNotNull();
            Condition.Requires(fmsClientForAgoraFmsDatabasesSerialiser, "fmsDatabaseAdditionalSettingSerialiser").IsNotNull();
            Condition.Requires(simsInstallationSettingsService, "simsInstallationSettingsService").IsNotNull();
            Condition.Requires(hostedSimsAdditionalSettingsWriter, "hostedSimsAdditionalSettingsWriter").IsNotNull();
            Condition.Requires(host, "host").IsNotNull();
            _licenseService = licenseService;
            _fmsClientForAgoraFmsDatabasesSerialiser = fmsClientForAgoraFmsDatabasesSerialiser;
            _simsInstallationSettingsService = simsInstallationSettingsService;
            _hostedSimsAdditionalSettingsWriter = hostedSimsAdditionalSettingsWriter;
            _host = host;
            _logger = logger;
            _fmsClientForAgoraAdditionalSettingsProvider = fmsClientForAgoraAdditionalSettingsProvider;
        }

        /// <summary>
        /// Pages are zero-based: page 2 with pageSize 10 skips 20 installations sorted by school
        /// name and takes up to 10. The total is counted before paging, so a page past the end
        /// gives an empty list with the full total.
        /// </summary>
        PagingResult<FmsInstallation> IAgoraFmsConfigurationService.GetLicensedFmsInstallations(int page, int pageSize)
        {
            return LogErrors(() =>
            {
                Condition.Requires(page).IsGreaterOrEqual(0);
                Condition.Requires(pageSize).IsGreaterThan(0);

                // The array is built once, so the total and the page come from the same snapshot
                // of licensed installations.
                var installations = GetLicensedinstallations();
                var totalInstallations = installations.Count();

                var licensedInstallations = installations.OrderBy(x => x.SchoolName)
                                                         .Skip(page * pageSize)
                                                         .Take(pageSize)
                                                         .Select(x =>
                                                         {
                                                             // Only installations on the current page have their
                                                             // settings XML parsed to count databases.
                                                             var fmsDatabases = GetFmsDatabasesFromInstallation(x);
                                                             return new FmsInstallation(x.SchoolName,
                                                                                            fmsDatabases.Count());
                                                         })
                                                         .ToList()
                                                         .AsReadOnly();

                return new PagingResult<FmsInstallation>(licensedInstallations, totalInstallations);
            }, ErrorGettingLicensedFmsSchoolsValidation);
        }

        /// <summary>
        /// Returns an empty sequence when the school is not among the licensed installations or has
        /// no stored databases; otherwise the list is ordered by server, then name.
        /// </summary>
        IEnumerable<FmsDatabase> IAgoraFmsConfigurationService.GetFmsDatabases(Guid schoolId)
        {
            return LogErrors(() =>
            {
                // Guid.Empty fails here with an ArgumentException, which LogErrors logs and
                // rethrows.
                Condition.Requires(schoolId).IsNotEqualTo(Guid.Empty);

                var installation = GetInstallationForSchool(schoolId);
                if (installation != null)
                {
                    return GetFmsDatabasesFromInstallation(installation);
                }

                return Enumerable.Empty<FmsDatabase>();

            }, ErrorGettingFmsDatabasesValidation);
        }

        /// <summary>
        /// Returns null when the school has no databases or none has this id. SingleOrDefault
        /// throws if two stored records share the id.
        /// </summary>
        FmsDatabase IAgoraFmsConfigurationService.GetFmsDatabase(Guid schoolId, Guid id)
        {
            return LogErrors(() =>
            {
                Condition.Requires(schoolId).IsNotEqualTo(Guid.Empty);
                Condition.Requires(id).IsNotEqualTo(Guid.Empty);

                // Each nested call has its own LogErrors wrapper, so a read failure is logged with
                // both the inner and the outer message.
                var databases = ((IAgoraFmsConfigurationService)this).GetFmsDatabases(schoolId).ToArray();
                if (databases.Any().Equals(false))
                    return null;

                return databases.SingleOrDefault(x => x.Id.Equals(id));

            }, ErrorGettingFmsDbValidation);
        }

        /// <summary>
        /// Adds a new record or replaces the one with the same Id. A duplicate is another record
        /// with the same server and database name, compared case-insensitively with the invariant
        /// culture. For example, with "SRV1"/"Fms" stored under id A, saving "srv1"/"FMS" with id B
        /// returns DuplicateDatabaseValidation, while saving it with id A replaces the record.
        /// </summary>
        ValidationResult IAgoraFmsConfigurationService.SetFmsDatabase(Guid schoolId, FmsDatabase database)
        {
            return LogErrors(() =>
            {
                Condition.Requires(schoolId).IsNotEqualTo(Guid.Empty);
                Condition.Requires(database, "database").IsNotNull();

                // Any exception thrown inside this block, including from reading the current list,
                // becomes an ErrorSettingFmsDbValidation result instead of an exception. Only
                // precondition failures reach the outer LogErrors.
                try
                {
                    var fmsDatabases = ((IAgoraFmsConfigurationService)this).GetFmsDatabases(schoolId).ToArray();
                    if (fmsDatabases.Any(x => string.Compare(x.Server, database.Server, true, CultureInfo.InvariantCulture) == 0 && string.Compare(x.Name, database.Name, true, CultureInfo.InvariantCulture) == 0 && x.Id != database.Id))
                    {
                        return new ValidationResult(new List<ValidationError>
                                                        {
                                                            new ValidationError(DuplicateDatabaseValidation)
                                                        });

                    }

                    // Any record with the same Id is removed before the new one is appended, so a
                    // save never leaves two records with one Id. The appended record goes last,
                    // but readers re-sort by server and name.
                    var existingDatabases = new List<FmsDatabase>(fmsDatabases);
                    existingDatabases.RemoveAll(x => x.Id.Equals(database.Id));
                    existingDatabases.Add(database);
                    var serialisedFmsDatabaseInformation = _fmsClientForAgoraFmsDatabasesSerialiser.Serialise(existingDatabases);

                    // The school's entire FmsDatabases node is replaced with the rebuilt list, not
                    // just the changed entry.
                    _fmsClientForAgoraAdditionalSettingsProvider.SetFmsDatabasesNode(schoolId, serialisedFmsDatabaseInformation);
                }
                catch (Exception e)
                {
                    _logger.Error(ErrorSettingFmsDbValidation, e);

                    return new ValidationResult(new List<ValidationError>
                                                    {
                                                        new ValidationError(ErrorSettingFmsDbValidation)
                                                    });
                }

                // An empty error list signals success.
                return new ValidationResult(Enumerable.Empty<ValidationError>());

            }, ErrorSettingFmsDbValidation);
        }

        /// <summary>
        /// Deleting an unknown id rewrites the unchanged list. When the last record is removed, the
        /// node is deleted instead of written, because Serialise returns null for an empty list.
        /// </summary>
        void IAgoraFmsConfigurationService.DeleteFmsDatabase(Guid schoolId, Guid id)
        {
            LogErrors(() =>
            {
                Condition.Requires(schoolId).IsNotEqualTo(Guid.Empty);
                Condition.Requires(id).IsNotEqualTo(Guid.Empty);

                // This reads the current list through GetFmsDatabases, so an unlicensed school
                // yields an empty list, and the delete path runs for it.
                var databases = new List<FmsDatabase>(((IAgoraFmsConfigurationService)this).GetFmsDatabases(schoolId).ToArray());
                databases.RemoveAll(x => x.Id.Equals(id));

                if (databases.Any())
                {
                    var serialisedFmsDatabaseInformation = _fmsClientForAgoraFmsDatabasesSerialiser.Serialise(databases);
                    _fmsClientForAgoraAdditionalSettingsProvider.SetFmsDatabasesNode(schoolId, serialisedFmsDatabaseInformation);
                }
                else
                {
                    _fmsClientForAgoraAdditionalSettingsProvider.DeleteFmsDatabasesNode(schoolId);
                }

            }, ErrorDeletingFmsDbValidation);
        }

        /// <summary>
        /// Depends only on whether the hosted settings file exists; nothing here checks write
        /// access.
        /// </summary>
        bool IAgoraFmsConfigurationService.CanSaveConfiguration()
        {
            return LogErrors(() => _hostedSimsAdditionalSettingsWriter.DoesSettingsFileExist(),
                        ErrorCheckingCanSaveValidation);
        }

        /// <summary>
        /// The thumbprint is saved only if exactly one certificate with that thumbprint is in the
        /// LocalMachine store.
        /// </summary>
        ValidationResult IAgoraFmsConfigurationService.SetCertificateThumbprint(string certificateThumbprint, Guid schoolId)
        {
            return LogErrors(() =>
            {
                Condition.Requires(schoolId, "schoolId").IsNotEqualTo(Guid.Empty);
                // An empty or null thumbprint throws an ArgumentException before the store is
                // touched.
                Condition.Requires(certificateThumbprint, "certificate thumbprint").IsNotNullOrEmpty();

                try
                {
                    if (DoesCertificateExistInStore(certificateThumbprint) == false)
                    {
                        return new ValidationResult(new List<ValidationError>
                                                        {
                                                            new ValidationError(CertificateDoesNotExistValidation)
                                                        });
                    }

                    _fmsClientForAgoraAdditionalSettingsProvider.SetCertificateThumbprint(certificateThumbprint, schoolId);
                    return new ValidationResult(Enumerable.Empty<ValidationError>());
                }
                catch
                {
                    return new ValidationResult(new List<ValidationError>
                                                    {
                                                        new ValidationError(ErrorSavingThumbprintValidation)
                                                    });
                }
            }, ErrorSavingThumbprintValidation);
        }

        /// <summary>
        /// Returns whatever the settings provider holds; the certificate is not looked up in the
        /// store again.
        /// </summary>
        string IAgoraFmsConfigurationService.GetCertificateThumbPrint(Guid schoolId)
        {
            return LogErrors(() =>
            {
                Condition.Requires(schoolId, "schoolId").IsNotEqualTo(Guid.Empty);
                return _fmsClientForAgoraAdditionalSettingsProvider.GetCertificateThumbprint(schoolId);
            }, ErrorGettingThumbprintValidation);
        }

        private SimsInstallation GetInstallationForSchool(Guid schoolId)
        {
            // Returns null for a school not in the licensed list; SingleOrDefault throws if two
            // licensed installations share the Uid.
            var installation = GetLicensedinstallations().SingleOrDefault(x => x.Uid.Equals(schoolId));
            return installation;
        }

        private IEnumerable<FmsDatabase> GetFmsDatabasesFromInstallation(SimsInstallation installation)
        {
            if (installation == null)
            {
                _logger.Debug(NoSchoolValidation);
                return Enumerable.Empty<FmsDatabase>();
            }

            // The key match is ordinal and case-sensitive, so a differently cased key counts as
            // absent.
            var containsAgoraFmsClient = installation.AdditionalSettings.Any(x => x.Key.Equals("FmsClientForAgora"));
            if (containsAgoraFmsClient.Equals(false))
            {
                _logger.Debug(NoAgoraFmsNodeValidation);
                return Enumerable.Empty<FmsDatabase>();
            }

            // XElement.Parse throws an XmlException on malformed setting text. Only a direct
            // FmsDatabases child of the root is looked for.
            var fmsDatabasesElement = XElement.Parse(installation.AdditionalSettings["FmsClientForAgora"]).Element("FmsDatabases");
            if (fmsDatabasesElement == null)
            {
                _logger.Debug(NoFmsDatabasesNodeValidation);
                return Enumerable.Empty<FmsDatabase>();
            }

            var deserialisedFmsDatabases = _fmsClientForAgoraFmsDatabasesSerialiser.Deserialise(fmsDatabasesElement);
            // String ordering here uses the default comparer, which is culture-sensitive, unlike
            // the invariant comparison in the duplicate check.
            return deserialisedFmsDatabases.OrderBy(x => x.Server).ThenBy(x => x.Name);
        }

        private SimsInstallation[] GetLicensedinstallations()
        {
            var installations = _simsInstallationSettingsService.GetSimsInstallations();
            // SingleOrDefault throws if the host reports two services with this name.
            // Installations are fetched even when the service turns out to be missing.
            var service = _host.GetServices().SingleOrDefault(x => x.FullyQualifiedName == AgoraFmsClientPackageFqn);

            // With no matching service, an empty array is returned and every school is treated as
            // unlicensed.
            return service == null ? Enumerable.Empty<SimsInstallation>().ToArray() : _licenseService.GetLicensedInstallations(service, installations).ToArray();
        }

        /// <summary>
        /// X509Store with only a location opens the Personal (My) store. OpenExistingOnly makes
        /// Open throw if that store does not exist. Passing false for validOnly means expired or
        /// untrusted certificates still count.
        /// </summary>
        private static bool DoesCertificateExistInStore(string thumbprint)
        {
            var store = new X509Store(StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);
            var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            // Zero or several matches both return false.
            return certificates.Count == 1;
        }

        /// <summary>
        /// The bare throw rethrows the original exception with its stack trace, so callers get the
        /// real failure after it has been logged.
        /// </summary>
        private T LogErrors<T>(Func<T> function, string messageValidation)
        {
            try
            {
                return function.Invoke();
            }
            catch (Exception e)
            {
                _logger.Error(messageValidation, e);
                throw;
            }
        }

        /// <summary>
        /// This is the void counterpart, used by DeleteFmsDatabase, which returns nothing.
        /// </summary>
        private void LogErrors(Action action, string messageValidation)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception e)
            {
                _logger.Error(messageValidation, e);
                throw;
            }
        }
    }
}
