using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace SolneNix
{
    /// <summary>
    ///     Downloads the installer of a required update, showing the progress, and installs it
    /// </summary>
    public class UpdateDownloadForm : Form
    {
        private ProgressBar progressBar;
        private Label statusLabel;
        private string downloadUrl;
        private int autoInstall;
        private string installerFile;

        public UpdateDownloadForm()
        {
            Text = "SolneNix päivitys";
            Size = new Size(420, 140);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            statusLabel = new Label();
            statusLabel.Text = "Ladataan SolneNix päivitystä...";
            statusLabel.SetBounds(12, 12, 380, 20);
            Controls.Add(statusLabel);

            progressBar = new ProgressBar();
            progressBar.SetBounds(12, 40, 380, 24);
            Controls.Add(progressBar);

            // Start only once the window is visible. Because the download starts on the window's
            // thread, WebClient raises its progress and completion events there, so they may touch
            // the controls.
            Shown += delegate { download(); };
        }

        // The caller may be on any thread: the window runs on a thread of its own
        public void StartDownload(string url, int autoInstall)
        {
            this.downloadUrl = url;
            this.autoInstall = autoInstall;
            // The installer always uses this one file name. A leftover from an earlier download is
            // deleted before the new one starts.
            this.installerFile = Globals.GetConfigBaseDir() + Path.DirectorySeparatorChar + "SolneNixUpd.exe";

            // Windows Forms needs an STA thread. As a background thread, it does not keep the
            // process alive at exit.
            Thread formThread = new Thread(() => Application.Run(this));
            formThread.SetApartmentState(ApartmentState.STA);
            formThread.IsBackground = true;
            formThread.Start();
        }

        private void download()
        {
            Logger.info("Downloading update from " + downloadUrl);
            if (File.Exists(installerFile))
            {
                File.Delete(installerFile);
            }

            WebClient client = new WebClient();
            client.DownloadProgressChanged += delegate (object sender, DownloadProgressChangedEventArgs e) {
                progressBar.Value = e.ProgressPercentage;
            };
            client.DownloadFileCompleted += Client_DownloadFileCompleted;
            client.DownloadFileAsync(new Uri(downloadUrl), installerFile);
        }

        private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            // A failed or cancelled download installs nothing and only closes the window.
            if (e.Error != null || e.Cancelled)
            {
                Logger.error("Could not download the update." + Environment.NewLine + e.Error?.Message);
                statusLabel.Text = "Päivityksen lataus epäonnistui.";
                MessageBox.Show("SolneNix päivityksen lataus epäonnistui. Päivitystä ei asennettu.", "SolneNix päivitys", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            Logger.info("Update downloaded to " + installerFile);
            progressBar.Value = 100;
            statusLabel.Text = "Päivitys ladattu.";
            // An autoInstall of 1 passes false here, and any other value passes true.
            CardTerminalController.installUpdate(installerFile, autoInstall != 1);
            Close();
        }
    }
}
