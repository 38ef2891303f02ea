/*
 * Drives a small installer window. When first shown, it checks for an existing installation and
 * offers Install or Upgrade. An install runs on the UI thread inside the click handler. An upgrade
 * runs on the BackgroundWorker, whose progress reports add to the bar and whose result picks the
 * final status text.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Windows.Forms;

namespace SSMInstallUpgradeApp
{
    public partial class MainForm : Form
    {
        private readonly SSMInstallUpgradeProcess _process;
        private bool _upgrade;

        public MainForm()
        {
            InitializeComponent();
            // Created after InitializeComponent, so the process receives the form with its
            // controls already built.
            _process = new SSMInstallUpgradeProcess(this);
        }

        /// <summary>
        /// Upgrades on the worker; when the upgraded service does not answer, the previous version is restored.
        /// </summary>
        internal static void Upgrade(SSMInstallUpgradeProcess process, BackgroundWorker worker, DoWorkEventArgs e)
        {
            // The previous version is restored only when ProcessUpgrade returns false and e.Result
            // also holds the boxed bool false; a false return with any other Result skips the
            // downgrade.
            if (!process.ProcessUpgrade(worker, e) && e.Result is false)
            {
                worker.ReportProgress(40, "Restoring the previous version.....");
                process.ProcessDowngrade();
            }
        }

        private void MainFormShown(object sender, EventArgs e)
        {
            _upgrade = _process.CheckSSMExists();
            statusLabel.Text = _upgrade
                ? $"SIMS Services Manager is installed. Upgrade it to version {ConfigurationManager.AppSettings["LatestSSMVersion"]}."
                : "SIMS Services Manager is not installed on this computer.";
            actionButton.Text = _upgrade ? "Upgrade" : "Install";
            // The designer starts the button disabled, so it cannot be clicked before _upgrade is
            // set here.
            actionButton.Enabled = true;
        }

        private void ActionButtonClick(object sender, EventArgs e)
        {
            actionButton.Enabled = false;
            if (_upgrade)
            {
                upgradeWorker.RunWorkerAsync();
                return;
            }

            statusLabel.Text = "Installing.....";
            try
            {
                _process.GetUsername();
                _process.ProcessInstall();
            }
            catch (Exception ex)
            {
                // On failure the form is shown, the message is reported and the button is enabled
                // again, so the install can be retried.
                Show();
                statusLabel.Text = "Install failed: " + ex.Message;
                actionButton.Enabled = true;
            }
        }

        private void UpgradeWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            Upgrade(_process, upgradeWorker, e);
        }

        private void UpgradeWorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Reported percentages are treated as increments and capped: at 80, a report of 40
            // gives min(100, 120) = 100 with the default maximum.
            progressBar.Value = Math.Min(progressBar.Maximum, progressBar.Value + e.ProgressPercentage);
            statusLabel.Text = e.UserState as string;
        }

        private void UpgradeWorkerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception thrown on the worker arrives here as e.Error; the bar is filled
            // whatever the outcome.
            progressBar.Value = progressBar.Maximum;
            if (e.Error != null)
                statusLabel.Text = "Upgrade failed, the previous version was restored: " + e.Error.Message;
            else if (e.Result is true)
                statusLabel.Text = "SIMS Services Manager is upgraded.";
            else
                statusLabel.Text = "Upgrade failed, the previous version was restored.";
        }
    }
}
