/*
 * These tests run the console's school actions and the host's school, licence, package and
 * configuration services against a SqlServerStandIn process that every test in the class shares.
 * Each test builds a fresh temporary data store and a Unity container filled by three
 * bootstrappers. The settings file is written before any service is resolved, and Dispose tears
 * both down afterwards. Schools are added either through the console's UpdateSchool action, which
 * checks the connection and masks passwords, or straight through ISchoolService.SetSchool. Results
 * are then read back through the console, the services or Settings.xml on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Xml.Linq;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.Common.Services;
using SimsServiceHost.Common.Services.Client;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.Common.Services.Model.Packages.AgoraFmsClient;
using SimsServiceHost.Common.Services.Model.Packages.PartnerHrpClient;
using SimsServiceHost.Common.Services.Packages.AgoraFmsClient;
using SimsServiceHost.Common.Services.Packages.PartnerHrpClient;
using SimsServiceHost.Common.Services.Packages.TeacherApp;
using SimsServiceHost.Domain.Data;
using SimsServiceHost.InternalServices;
using SimsServiceHost.ManagementConsole.Web.Controllers;
using SimsServiceHost.ManagementConsole.Web.Models.School;
using SimsServiceHost.ManagementConsole.Web.Telementry;
using SimsServiceHost.Services;
using Unity;
using Xunit;

namespace SimsServicesManager.Tests
{
    /// <summary>
    /// What the console's School actions and the host's own services do for schools, as the host's container
    /// joins them, against the SQL Server stand-in.
    /// </summary>
    public class SchoolTests : IClassFixture<SqlServerStandIn>, IDisposable
    {
        /// <summary>
        /// These credentials connect to the fixture's server in these tests, and the first test
        /// checks that neither appears as plain text in Settings.xml.
        /// </summary>
        private const string SchoolLogin = "sims_ssm";
        private const string SchoolPassword = "StandIn-School1";
        /// <summary>
        /// The console returns this mask in place of stored passwords; sending it back unchanged
        /// through UpdateSchool keeps the stored password.
        /// </summary>
        private const string Hidden = "************";
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own folder and
        /// settings never carry over between tests.
        /// </summary>
        private readonly string _dataStore = Path.Combine(Path.GetTempPath(), "ssm-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This fixture is shared by every test of the class through IClassFixture, so changes one
        /// test makes to its data file stay visible to later tests.
        /// </summary>
        private readonly SqlServerStandIn _sql;
        private readonly IUnityContainer _container = new UnityContainer();
        private readonly ISchoolService _schools;
        private readonly SchoolController _console;

        public SchoolTests(SqlServerStandIn sql)
        {
            _sql = sql;
            Directory.CreateDirectory(_dataStore);
            // Unity replaces an earlier registration with a later one for the same type, so this
            // order decides which implementation each interface resolves to.
            SimsServiceHost.Common.Bootstrapper.RegisterDependencies(_container, _dataStore);
            SimsServiceHost.CassiniWebAdapter.Bootstrapper.RegisterDependencies(_container);
            SimsServiceHost.Bootstrapper.RegisterDependencies(_container);
            // This writes the settings file into the data store before any service is used; tests
            // later read it as Settings.xml in that folder.
            _container.Resolve<ISettingsFileGenerator>().CreateSettingsFile();
            _schools = _container.Resolve<ISchoolService>();
            var subServiceManager = _container.Resolve<SubServiceManager>();
            // The controller gets the same SubServiceManager instance that its
            // DexPackageAutoInstaller wraps.
            _console = new SchoolController(_schools, subServiceManager, new DexPackageAutoInstaller(subServiceManager));
        }

        public void Dispose()
        {
            // The container is disposed first, then the whole data store folder is deleted
            // recursively.
            _container.Dispose();
            Directory.Delete(_dataStore, true);
        }

        /// <summary>
        /// This channel keeps every sent item in memory instead of transmitting it, so a test can
        /// count events; Flush and Dispose have nothing to do.
        /// </summary>
        private sealed class RecordingChannel : ITelemetryChannel
        {
            /// <summary>
            /// A concurrent queue lets background telemetry work enqueue while the test thread
            /// counts items.
            /// </summary>
            public System.Collections.Concurrent.ConcurrentQueue<ITelemetry> Items { get; } = new System.Collections.Concurrent.ConcurrentQueue<ITelemetry>();

            public bool? DeveloperMode { get; set; }

            public string EndpointAddress { get; set; }

            public void Send(ITelemetry item) => Items.Enqueue(item);

            public void Flush()
            {
            }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Reads a named property from an action's JsonResult payload by reflection, so anonymous
        /// payloads can be checked; a non-JsonResult throws InvalidCastException, and an unknown
        /// name throws NullReferenceException.
        /// </summary>
        private static object Field(ActionResult result, string name)
        {
            var data = ((JsonResult)result).Data;
            return data.GetType().GetProperty(name).GetValue(data);
        }

        /// <summary>
        /// A default Uid (Guid.Empty) adds a new school and a known uid edits that school; a null
        /// server falls back to the fixture's address.
        /// </summary>
        private ManageSchool UpdateSchool(string name, string login = SchoolLogin, string password = SchoolPassword, Guid uid = default(Guid), string server = null)
        {
            var school = new ManageSchool { Uid = uid, SchoolName = name, ServerName = server ?? _sql.Server, DatabaseName = "SIMS", Username = login, Password = password };
            // The action echoes back the ManageSchool it processed, carrying ValidationErrors and
            // masked passwords.
            return (ManageSchool)((JsonResult)_console.UpdateSchool(school)).Data;
        }

        private Guid AddSchool(string name, string login = SchoolLogin, string password = SchoolPassword, string server = null)
        {
            // Saving through the service skips the console's masking and connection-dialog logic,
            // and the assertion fails the test if validation rejects the school.
            Assert.True(_schools.SetSchool(new School(Guid.Empty, name, server ?? _sql.Server, "SIMS", login, password)).IsValid);
            // The new Uid is found by name, so names must be unique within a test or Single
            // throws.
            return _schools.GetSchools().Single(x => x.SchoolName == name).Uid;
        }

        [Fact]
        public void SchoolAddedInTheConsoleIsSavedWithEncryptedCredentialsAndConnects()
        {
            var added = UpdateSchool("Greenfield");

            Assert.Empty(added.ValidationErrors);
            Assert.Equal(Hidden, added.Password);
            // GetSchools wraps the list in a property named IEnumerableResult, and exactly one
            // school must be stored.
            var school = ((IEnumerable<School>)Field(_console.GetSchools(), "IEnumerableResult")).Single();
            Assert.Equal(new[] { "Greenfield", _sql.Server, "SIMS" }, new[] { school.SchoolName, school.ServerName, school.DatabaseName });
            var settings = File.ReadAllText(Path.Combine(_dataStore, "Settings.xml"));
            // Neither the login nor the password appears in the file text, so credentials are not
            // stored as plain text.
            Assert.DoesNotContain(SchoolLogin, settings);
            Assert.DoesNotContain(SchoolPassword, settings);
            // The status action connects with the saved credentials and reports the outcome as
            // Connection.
            Assert.Equal(true, Field(_console.GetStatusOfEachSchool(school.Uid), "Connection"));
        }

        [Fact]
        public void EditDialogHidesTheDatabaseUpdatePasswordAndSavingItUnchangedKeepsIt()
        {
            var school = new ManageSchool { SchoolName = "Greenfield", ServerName = _sql.Server, DatabaseName = "SIMS", Username = SchoolLogin, Password = SchoolPassword,
                DatabaseUpdateUsername = "sims_update", DatabaseUpdatePassword = "StandIn-Update1" };
            Assert.Empty(((ManageSchool)((JsonResult)_console.UpdateSchool(school)).Data).ValidationErrors);
            var uid = _schools.GetSchools().Single().Uid;

            // Opening the edit dialog returns the update username in clear but masks both
            // passwords.
            var dialog = (ManageSchool)((JsonResult)_console.ShowUpdateModal(uid, true)).Data;
            Assert.Equal(new[] { "sims_update", Hidden, Hidden }, new[] { dialog.DatabaseUpdateUsername, dialog.DatabaseUpdatePassword, dialog.Password });

            // The dialog goes back with the mask still in DatabaseUpdatePassword, and the stored
            // value must remain the original rather than become the mask.
            dialog.SchoolName = "Greenfield Primary";
            Assert.Empty(((ManageSchool)((JsonResult)_console.UpdateSchool(dialog)).Data).ValidationErrors);
            Assert.Equal("StandIn-Update1", _schools.GetDatabaseUpdateSettings(uid).DatabaseUpdatePassword);
        }

        [Fact]
        public void WrongPasswordFailsTheConnectionCheckWithTheValidationMessage()
        {
            var refused = UpdateSchool("Greenfield", password: "wrong");

            // A failed connection rejects the save with a single validation error, shows the admin
            // account section, and stores nothing.
            Assert.StartsWith("Unable to connect to database.", refused.ValidationErrors.Single().Message);
            Assert.True(refused.ShowAdminAccountDetails);
            Assert.Empty(_schools.GetSchools());
        }

        [Fact]
        public void SchoolIsEditedKeepingItsPasswordAndDeletedAndDeletingAnUnknownSchoolLeavesTheOthers()
        {
            var uid = AddSchool("Greenfield");

            // Passing Hidden as the password on an edit keeps the stored password, which the next
            // assertion reads back.
            Assert.Empty(UpdateSchool("Greenfield Primary", password: Hidden, uid: uid).ValidationErrors);
            var edited = _schools.GetSingleSchool(uid);
            Assert.Equal(new[] { "Greenfield Primary", SchoolPassword }, new[] { edited.SchoolName, edited.Password });

            // Deleting an unknown uid leaves the existing school in place.
            _console.DeleteSchool(Guid.NewGuid());
            Assert.NotNull(_schools.GetSingleSchool(uid));
            // The second school reaches the same fixture through a different server string.
            var other = AddSchool("Hillside", server: "localhost," + _sql.Port);
            _console.DeleteSchool(uid);
            // Only the second school remains after the first is deleted.
            Assert.Equal(new[] { other }, _schools.GetSchools().Select(x => x.Uid));
        }

        [Fact]
        public void PermissionsAddedWithAnAdminLoginLetTheSchoolConnect()
        {
            var uid = AddSchool("Greenfield", "sims_reader", "StandIn-Reader1");
            // Before any permissions are granted, the connection with this login reports false.
            Assert.Equal(false, Field(_console.GetStatusOfEachSchool(uid), "Connection"));

            // Granting with the reader's own login fails with Success false, while the admin login
            // updates exactly one school.
            var refused = _console.AddPermissions("sims_reader", "StandIn-Reader1", new List<Guid> { uid });
            Assert.Equal(false, Field(refused, "Success"));

            var granted = _console.AddPermissions("sa", "StandIn-Admin1", new List<Guid> { uid });
            Assert.Equal(1, Field(granted, "NumberOfSchoolsUpdated"));
            // The grant shows up in the fixture's data file as a Member element under a role.
            Assert.Contains("<Member name=\"sims_reader\" />", File.ReadAllText(_sql.DataFile));
            Assert.Equal(true, Field(_console.GetStatusOfEachSchool(uid), "Connection"));
        }

        [Fact]
        public void SchoolWhoseDatabaseHasNoServicesManagerRoleConnectsThroughTheExternalServicesRole()
        {
            // This private fixture's data has no sims_services_manager role and puts the school
            // login into sims_external_services_role instead; the using block stops it when the
            // test ends.
            using (var sql = new SqlServerStandIn(data =>
            {
                var roles = data.Root.Element("Database").Elements("Role").ToList();
                roles.Single(x => (string)x.Attribute("name") == "sims_services_manager").Remove();
                roles.Single(x => (string)x.Attribute("name") == "sims_external_services_role").Add(new XElement("Member", new XAttribute("name", SchoolLogin)));
            }))
            {
                Assert.Empty(UpdateSchool("Greenfield", server: sql.Server).ValidationErrors);
            }
        }

        [Fact]
        public void ConnectedSchoolIsNotLicensedForAnyPackage()
        {
            var uid = AddSchool("Greenfield");
            // The package is used only as a name for the licence and compatibility lookups below.
            var package = new SubService { FullyQualifiedName = "britevik.multiview.agent.service" };

            // The school connects, but no licensed package is listed in either compatibility
            // group.
            var services = (SubServiceWithConnectionStatus)((JsonResult)_console.GetServicesForSchool(uid)).Data;
            Assert.True(services.HasConnectedProperly);
            Assert.Empty(services.LicensedServicesWithCompatibleSimsVersion);
            Assert.Empty(services.LicensedServicesWithIncompatibleSimsVersion);
            var installations = _container.Resolve<ISimsInstallationSettingsService>().GetSimsInstallations();
            // The one school gives exactly one installation, and no installation is licensed for
            // the package.
            Assert.Single(installations);
            Assert.Empty(_container.Resolve<ILicenseService>().GetLicensedInstallations(package, installations));
            Assert.Empty(_container.Resolve<SubServiceManager>().GetPackageCompatibilityOfSchoolSimsVersion(package.FullyQualifiedName, "1.0.0.0", null, null));
        }

        [Fact]
        public void ScheduledDexInstallWaitsForItsNextOccurrence()
        {
            var dex = new DexPackageAutoInstaller(_container.Resolve<SubServiceManager>());

            // The cron expression "0 3 * * *" fires at 03:00 each day, so the returned task is not
            // completed right after scheduling.
            var schedule = dex.AutoInstallAndUpdateDexPackage("0 3 * * *", false);

            Assert.False(schedule.IsCompleted);
            Assert.Equal(TaskStatus.WaitingForActivation, dex.GetDexInstalltionTaskStatus());
        }

        [Fact]
        public void DashboardVisitsShareOneTelemetryLoop()
        {
            AddSchool("Greenfield");
            var channel = new RecordingChannel();
            // The recording channel captures every event so nothing is transmitted.
            var telemetry = new TelemetryService(new TelemetryClient(new TelemetryConfiguration { ConnectionString = "InstrumentationKey=00000000-0000-0000-0000-000000000001", TelemetryChannel = channel }));

            // Two dashboard visits use the same TelemetryService instance.
            for (var visit = 0; visit < 2; visit++)
            {
                Assert.IsType<ViewResult>(new HomeController(_container.Resolve<SubServiceManager>(), _schools, telemetry).Index());
            }

            // At least one "List of Installed Services" event must arrive within 30 seconds, then
            // no second one within 3 more, so the second visit does not start another loop.
            Func<int> loops = () => channel.Items.OfType<EventTelemetry>().Count(x => x.Name == "List of Installed Services");
            Assert.True(SpinWait.SpinUntil(() => loops() > 0, 30000));
            Assert.False(SpinWait.SpinUntil(() => loops() > 1, 3000));
        }

        [Fact]
        public void SchoolNamesAreFilledFromTheSimsDatabaseAtStart()
        {
            var uid = AddSchool("Added by hand");

            // Names are read through SimsSettings pointed at this data store; the hand-entered
            // name is replaced with the one held in the school's database.
            new SimsSettings { DataStoreLocation = _dataStore }.PopulateSchoolName();

            Assert.Equal("Greenfield Primary School", _schools.GetSingleSchool(uid).SchoolName);
        }

        [Fact]
        public void FmsDatabasesAreDeletedAndSavedForASchoolWithNoAgoraSettingsYet()
        {
            var uid = AddSchool("Greenfield");
            var agora = _container.Resolve<IAgoraFmsConfigurationService>();
            var database = new FmsDatabase(Guid.NewGuid(), "FMS", _sql.Server, "fms_user", "StandIn-Fms1");

            // Deleting from a school that has no FMS settings yet must not stop the save that
            // follows.
            agora.DeleteFmsDatabase(uid, database.Id);
            Assert.True(agora.SetFmsDatabase(uid, database).IsValid);

            // Exactly one FmsClientForAgora element is written, and it holds an FmsDatabases
            // child.
            var saved = XDocument.Load(Path.Combine(_dataStore, "Settings.xml")).Descendants("FmsClientForAgora").Single();
            Assert.NotNull(saved.Element("FmsDatabases"));
            // The thumbprint comes back as an empty string, not null, when none is set.
            Assert.Equal(string.Empty, agora.GetCertificateThumbPrint(uid));
        }

        [Fact]
        public void HrpAndTeacherAppSettingsAreSavedPerSchool()
        {
            var greenfield = AddSchool("Greenfield");
            var hillside = AddSchool("Hillside", server: "localhost," + _sql.Port);
            var hrp = _container.Resolve<IHrpClientConfigurationService>();
            var teacherApp = _container.Resolve<ITeacherAppServicesConfigurationService>();

            // Per the assertions below, the setting's arguments are the identifier, the run flag,
            // the hour and the minutes.
            Assert.True(hrp.SetHrpClientSettings(greenfield, new HrpClientSetting("HRP-42", true, 6, 30)).IsValid);
            Assert.True(teacherApp.SetActivationKey(hillside, "ACTIVATION-KEY").IsValid);

            var saved = hrp.GetHrpClientSettings(greenfield);
            // CollectPayrollDataFromFms, which is not passed in, reads back as false.
            Assert.Equal(new object[] { "HRP-42", true, 6, 30, false }, new object[] { saved.HrpSchoolIdentifier, saved.RunDataExchangeForSchool, saved.RunAtHour, saved.RunAtMinutes, saved.CollectPayrollDataFromFms });
            Assert.Equal("ACTIVATION-KEY", teacherApp.GetActivationKey(hillside));
            // The activation key set for Hillside does not appear on Greenfield, so keys are kept
            // per school.
            Assert.True(string.IsNullOrEmpty(teacherApp.GetActivationKey(greenfield)));
        }
    }
}
