/*
 * Starts package auto-install and update given a cron expression string, and reports the install
 * task as a System.Threading.Tasks.TaskStatus.
 */
using System.Threading.Tasks;

namespace SimsServiceHost.Common.Services
{
    public interface IDexPackageAutoInstaller
    {
        Task AutoInstallAndUpdateDexPackage(string cronExpression, bool isNewSchoolInserted);
        TaskStatus GetDexInstalltionTaskStatus();

        void UpgradeDexOnSSMUpgrade();

        bool CheckHostedServer();
    }
}
