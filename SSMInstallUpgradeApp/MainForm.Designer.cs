namespace SSMInstallUpgradeApp
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.statusLabel = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.actionButton = new System.Windows.Forms.Button();
            this.upgradeWorker = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // statusLabel
            // 
            this.statusLabel.Location = new System.Drawing.Point(12, 15);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(400, 40);
            this.statusLabel.Text = "Checking for SIMS Services Manager.....";
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(12, 62);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(400, 20);
            // 
            // actionButton
            // 
            this.actionButton.Enabled = false;
            this.actionButton.Location = new System.Drawing.Point(337, 92);
            this.actionButton.Name = "actionButton";
            this.actionButton.Size = new System.Drawing.Size(75, 25);
            this.actionButton.Text = "Install";
            this.actionButton.Click += new System.EventHandler(this.ActionButtonClick);
            // 
            // upgradeWorker
            // 
            this.upgradeWorker.WorkerReportsProgress = true;
            this.upgradeWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.UpgradeWorkerDoWork);
            this.upgradeWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.UpgradeWorkerProgressChanged);
            this.upgradeWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.UpgradeWorkerRunWorkerCompleted);
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(424, 129);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.actionButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SIMS Services Manager Installer";
            this.Shown += new System.EventHandler(this.MainFormShown);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Label statusLabel;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Button actionButton;
        private System.ComponentModel.BackgroundWorker upgradeWorker;
    }
}
