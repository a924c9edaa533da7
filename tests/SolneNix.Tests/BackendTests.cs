using System;
using System.IO;
using System.Linq;
using System.Threading;
using SolneNixBackend;
using Xunit;

namespace SolneNix.Tests
{
    // The jobs that meet the SolneNix-Site backend outside the payments: updates, logging, public IP, the key, the tunnel
    [Collection("SolneNix")]
    public class BackendTests : IDisposable
    {
        private readonly TestEnvironment env;
        private readonly string installer = Path.Combine(Globals.GetConfigBaseDir(), "SolneNixUpd.exe");
        private CardTerminalController controller;

        /// <summary>
        /// xUnit builds a new instance for every test. Deleting the installer stops an earlier
        /// test's download from satisfying installerDownloaded.
        /// </summary>
        public BackendTests(TestEnvironment env)
        {
            this.env = env;
            Globals.IS_DESKTOP = false;
            File.Delete(installer);
        }

        /// <summary>
        /// The backend options outlive this test. Resetting them stops the next test from being
        /// offered an update or refused as outdated.
        /// </summary>
        public void Dispose()
        {
            controller?.closeController();
            env.Options.NewestVersion = 0;
            env.Options.MinVersion = 0;
            env.Options.AutoDownload = 0;
            env.Options.InstallerFile = null;
        }

        private bool installerDownloaded(int version)
        {
            try
            {
                return File.ReadAllText(installer) == "SolneNix installer stand-in, version " + version;
            }
            catch (IOException)
            {
                // Not there yet, or still being written
                return false;
            }
        }

        [Fact]
        public void UpdateCheckAtStartDownloadsANewerVersion()
        {
            env.Options.NewestVersion = Globals.CONTROLLER_VERSION_CODE + 1;
            env.Options.AutoDownload = 1;
            env.WriteSettings("UPDATE");
            controller = new CardTerminalController();
            TestEnvironment.WaitUntil(() => installerDownloaded(Globals.CONTROLLER_VERSION_CODE + 1));
            TestEnvironment.CloseWindow("SolneNix päivitys odottaa asennusta");
        }

        [Fact]
        public void UpdateCheckDownloadsOnlyWhenAskedFromItsOwnHostAndOffersNoFailedDownload()
        {
            env.Options.NewestVersion = Globals.CONTROLLER_VERSION_CODE + 1;
            env.WriteSettings("UPDATE-NOT-ASKED");
            controller = new CardTerminalController();
            TestEnvironment.WaitUntil(() => env.Logged("UPDATE-NOT-ASKED", "Manual controller upgrade required."));

            // The stand-in names its installer on 127.0.0.1: another host than the update check's localhost
            env.Options.AutoDownload = 1;
            env.WriteSettings("UPDATE-OTHER-HOST", "", ", \"UpdateCheckURL\": \"" + env.Url("/check_update.php").Replace("127.0.0.1", "localhost") + "\"");
            controller = new CardTerminalController();
            TestEnvironment.WaitUntil(() => env.Logged("UPDATE-OTHER-HOST", "Manual controller upgrade required."));
            // WaitUntil cannot prove that something never happens, so a download gets a second to
            // appear before its absence is asserted.
            Thread.Sleep(1000);
            Assert.False(File.Exists(installer));

            // A missing installer file makes the download request fail.
            env.Options.InstallerFile = Path.Combine(Path.GetTempPath(), "no-such-installer");
            env.WriteSettings("UPDATE-FAILED");
            controller = new CardTerminalController();
            TestEnvironment.WaitUntil(() => env.Logged("UPDATE-FAILED", "Could not download the update."));
            Thread.Sleep(1000);
            Assert.DoesNotContain(System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToArray(), f => f.Text == "SolneNix päivitys odottaa asennusta");
        }

        [Fact]
        public void UpgradeRequiredOnAJobPollOpensTheDownloadWindow()
        {
            // A MinVersion above the running version makes API calls answer 426. NewestVersion
            // stays 0, hence installerDownloaded(0).
            env.Options.MinVersion = Globals.CONTROLLER_VERSION_CODE + 1;
            env.Options.AutoDownload = 1;
            Globals.IS_DESKTOP = true;
            env.WriteSettings("UPGRADE");
            controller = new CardTerminalController();
            controller.startController();
            TestEnvironment.WaitUntil(() => installerDownloaded(0));
            TestEnvironment.CloseWindow("SolneNix päivitys odottaa asennusta");
            Assert.True(env.Logged("UPGRADE", "Manual controller upgrade required."));
        }

        [Fact]
        public void LogLinesGoToTheRemoteLogAndTheLocalLogFile()
        {
            env.WriteSettings("LOGGING", ", \"LocalLog\": true");
            controller = new CardTerminalController();
            TestEnvironment.WaitUntil(() => env.Logged("LOGGING", "Info", "Starting up"));
            // Debug lines must not reach the remote log.
            Assert.False(env.Logged("LOGGING", " - Debug - "));
            Assert.Contains(Directory.GetFiles(Globals.GetLocalLogBaseDir(), "*_log.txt"), file => File.ReadAllText(file).Contains("LOGGING") && File.ReadAllText(file).Contains("Starting up"));
        }

        [Fact]
        public void PublicIpIsLookedUpAndSentInTheLogHeaders()
        {
            Globals.CLIENT_PUBLIC_IP = null;
            env.WriteSettings("PUBLIC-IP", ", \"TerminalApi\": \"Baxi\"");
            controller = new CardTerminalController();
            controller.startController();
            // The IP query answers with the caller's address, which is loopback here.
            TestEnvironment.WaitUntil(() => env.Logged("PUBLIC-IP@127.0.0.1 - Info"));
            Assert.Equal("127.0.0.1", Globals.CLIENT_PUBLIC_IP);
        }

        [Fact]
        public void AWrongKeyIsRefusedAndLogged()
        {
            env.WriteSettings("WRONG-KEY");
            // A key the backend does not hold is answered with 403.
            File.WriteAllText(Config.GetConfigPath(), "{ \"TerminalId\": \"WRONG-KEY\", \"Key\": \"not-the-key\" }");
            controller = new CardTerminalController();
            controller.startController();
            TestEnvironment.WaitUntil(() => env.Logged("WRONG-KEY", "Request failed with status code 403"));
        }

        // Needs an sshd on 127.0.0.1 that takes the key (.ci/run starts one) and the right to listen on port 80
        [SkippableSshFact]
        public void SshTunnelCarriesTheLogAndReconnectsAfterFailures()
        {
            BackendServer behindTunnel = new BackendServer(new BackendOptions { Port = 80, Key = TestEnvironment.Key });
            behindTunnel.Start();
            try
            {
                DateTime started = DateTime.Now;
                env.WriteSettings("TUNNEL", "", ", \"UseSSHTunnel\": 1, \"SSHHost\": \"127.0.0.1\", \"SSHPort\": " + Environment.GetEnvironmentVariable("SOLNENIX_TEST_SSH_PORT")
                    + ", \"SSHAuthType\": \"Keyfile\", \"LogAddress\": \"http://127.0.0.1:9901/desktop_log/receiveLog.php\", \"APIAddress\": \"http://127.0.0.1:1/api/\"");
                File.WriteAllText(UserAuth.GetConfigPath(), Newtonsoft.Json.JsonConvert.SerializeObject(new UserAuth
                {
                    Username = Environment.UserName,
                    Key = File.ReadAllText(Environment.GetEnvironmentVariable("SOLNENIX_TEST_SSH_KEY"))
                }));
                controller = new CardTerminalController();
                TestEnvironment.WaitUntil(() => behindTunnel.LogEntries.ToArray().Any(e => e.Contains("TUNNEL") && e.Contains("Starting up")));

                controller.startController();
                // Two "SSH tunnel open" lines since this test started mean the tunnel was opened
                // again at least once.
                TestEnvironment.WaitUntil(() => LogViewer.LogEntryBuffer.Count(e => e.Timestamp >= started && e.Content.EndsWith("SSH tunnel open")) >= 2, 60);
            }
            finally
            {
                // Frees port 80 even when a wait fails.
                behindTunnel.Stop();
            }
        }
    }

    public sealed class SkippableSshFactAttribute : FactAttribute
    {
        public SkippableSshFactAttribute()
        {
            // Only the key variable decides the skip. The port variable is read without a check.
            if (Environment.GetEnvironmentVariable("SOLNENIX_TEST_SSH_KEY") == null)
            {
                Skip = "No local sshd: set SOLNENIX_TEST_SSH_PORT and SOLNENIX_TEST_SSH_KEY (see .ci/run)";
            }
        }
    }
}
