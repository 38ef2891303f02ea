using System;
using System.IO;
using System.Linq;
using SimsServiceHost.Common.FileSystem.Interfaces;
using SimsServiceHost.Common.Models;
using SimsServiceHost.Common.Services;
using SimsServiceHost.Common.Services.Model;
using SimsServiceHost.Common.Services.Model.Packages.PartnerHrpClient;
using SimsServiceHost.Common.Services.Packages.PartnerHrpClient;
using SimsServiceHost.Common.Services.Packages.TeacherApp;
using SimsServiceHost.Domain.Data;
using SimsServiceHost.InternalServices;
using SimsServiceHost.Services;
using SimsService.Shared.SDK;
using Unity;
using Xunit;

namespace SimsServicesManager.Tests
{
    /// <summary>
    /// The school jobs through the host's own services, as its container joins them, against the SQL Server stand-in.
    /// </summary>
    public class SchoolTests : IClassFixture<SqlServerStandIn>, IDisposable
    {
        private const string SchoolLogin = "sims_ssm";
        private const string SchoolPassword = "StandIn-School1";
        private readonly string _dataStore = Path.Combine(Path.GetTempPath(), "ssm-tests-" + Guid.NewGuid().ToString("N"));
        private readonly SqlServerStandIn _sql;
        private readonly IUnityContainer _container = new UnityContainer();
        private readonly ISchoolService _schools;

        public SchoolTests(SqlServerStandIn sql)
        {
            _sql = sql;
            Directory.CreateDirectory(_dataStore);
            SimsServiceHost.Common.Bootstrapper.RegisterDependencies(_container, _dataStore);
            SimsServiceHost.CassiniWebAdapter.Bootstrapper.RegisterDependencies(_container);
            SimsServiceHost.Bootstrapper.RegisterDependencies(_container);
            _container.Resolve<ISettingsFileGenerator>().CreateSettingsFile();
            _schools = _container.Resolve<ISchoolService>();
        }

        public void Dispose()
        {
            _container.Dispose();
            Directory.Delete(_dataStore, true);
        }

        private Guid AddSchool(string name, string login = SchoolLogin, string password = SchoolPassword, string server = null)
        {
            Assert.True(_schools.SetSchool(new School(Guid.Empty, name, server ?? _sql.Server, "SIMS", login, password)).IsValid);
            return _schools.GetSchools().Single(x => x.SchoolName == name).Uid;
        }

        [Fact]
        public void AddedSchoolIsSavedWithEncryptedCredentialsAndConnects()
        {
            var uid = AddSchool("Greenfield");

            var school = _schools.GetSingleSchool(uid);
            Assert.Equal(new[] { _sql.Server, "SIMS", SchoolLogin, SchoolPassword }, new[] { school.ServerName, school.DatabaseName, school.Username, school.Password });
            var settings = File.ReadAllText(Path.Combine(_dataStore, "Settings.xml"));
            Assert.DoesNotContain(SchoolLogin, settings);
            Assert.DoesNotContain(SchoolPassword, settings);
            Assert.True(_schools.DoesSchoolConnect(uid));
        }

        [Fact]
        public void WrongPasswordOrUnknownDatabaseFailsTheConnectionCheck()
        {
            Assert.False(_schools.CheckDatabaseConnection(_sql.Server, "SIMS", false, SchoolLogin, "wrong"));
            Assert.False(_schools.CheckDatabaseConnection(_sql.Server, "NOSUCHDB", false, SchoolLogin, SchoolPassword));
            Assert.True(_schools.CheckDatabaseConnection(_sql.Server, "SIMS", false, SchoolLogin, SchoolPassword));
        }

        [Fact]
        public void SchoolIsEditedAndDeletedAndDeletingAnUnknownSchoolLeavesTheOthers()
        {
            var uid = AddSchool("Greenfield");
            var school = _schools.GetSingleSchool(uid);
            school.SchoolName = "Greenfield Primary";

            Assert.True(_schools.SetSchool(school).IsValid);
            Assert.Equal("Greenfield Primary", _schools.GetSingleSchool(uid).SchoolName);
            Assert.True(_schools.DoesSchoolConnect(uid));

            Assert.True(_schools.DeleteSchool(Guid.NewGuid()).IsValid);
            Assert.NotNull(_schools.GetSingleSchool(uid));
            var other = AddSchool("Hillside", server: "localhost," + _sql.Port);
            Assert.True(_schools.DeleteSchool(uid).IsValid);
            Assert.Equal(new[] { other }, _schools.GetSchools().Select(x => x.Uid));
        }

        [Fact]
        public void PermissionGrantedByAnAdminLetsTheSchoolLoginConnect()
        {
            var uid = AddSchool("Greenfield", "sims_reader", "StandIn-Reader1");
            Assert.False(_schools.DoesSchoolConnect(uid));

            var refused = _schools.GrantPermission(_sql.Server, "SIMS", false, "sims_reader", "StandIn-Reader1", "sims_reader");
            Assert.Equal("Error granting permission.", refused.Errors.Single().Message);
            Assert.False(_schools.DoesSchoolConnect(uid));

            Assert.True(_schools.GrantPermission(_sql.Server, "SIMS", false, "sa", "StandIn-Admin1", "sims_reader").IsValid);
            Assert.True(_schools.DoesSchoolConnect(uid));
            Assert.Contains("<Member name=\"sims_reader\" />", File.ReadAllText(_sql.DataFile));
        }

        [Fact]
        public void ConnectedSchoolIsNotLicensedForAnyPackage()
        {
            var uid = AddSchool("Greenfield");
            var package = new SubService { FullyQualifiedName = "britevik.multiview.agent.service" };

            var services = _schools.GetServicesForSchool(uid);
            Assert.True(services.HasConnectedProperly);
            Assert.Empty(services.LicensedServicesWithCompatibleSimsVersion);
            Assert.Empty(services.LicensedServicesWithIncompatibleSimsVersion);
            var installations = _container.Resolve<ISimsInstallationSettingsService>().GetSimsInstallations();
            Assert.Single(installations);
            Assert.Empty(_container.Resolve<ILicenseService>().GetLicensedInstallations(package, installations));
            Assert.Empty(_container.Resolve<SubServiceManager>().GetPackageCompatibilityOfSchoolSimsVersion(package.FullyQualifiedName, "1.0.0.0", null, null));
        }

        [Fact]
        public void SchoolNamesAreFilledFromTheSimsDatabaseAtStart()
        {
            var uid = AddSchool("Added by hand");

            new SimsSettings { DataStoreLocation = _dataStore }.PopulateSchoolName();

            Assert.Equal("Greenfield Primary School", _schools.GetSingleSchool(uid).SchoolName);
        }

        [Fact]
        public void HrpAndTeacherAppSettingsAreSavedPerSchool()
        {
            var greenfield = AddSchool("Greenfield");
            var hillside = AddSchool("Hillside", server: "localhost," + _sql.Port);
            var hrp = _container.Resolve<IHrpClientConfigurationService>();
            var teacherApp = _container.Resolve<ITeacherAppServicesConfigurationService>();

            Assert.True(hrp.SetHrpClientSettings(greenfield, new HrpClientSetting("HRP-42", true, 6, 30)).IsValid);
            Assert.True(teacherApp.SetActivationKey(hillside, "ACTIVATION-KEY").IsValid);

            var saved = hrp.GetHrpClientSettings(greenfield);
            Assert.Equal(new object[] { "HRP-42", true, 6, 30, false }, new object[] { saved.HrpSchoolIdentifier, saved.RunDataExchangeForSchool, saved.RunAtHour, saved.RunAtMinutes, saved.CollectPayrollDataFromFms });
            Assert.Equal("ACTIVATION-KEY", teacherApp.GetActivationKey(hillside));
            Assert.True(string.IsNullOrEmpty(teacherApp.GetActivationKey(greenfield)));
        }
    }
}
