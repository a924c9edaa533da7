using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SolneNix;
using SolneNixBackend;
using Xunit;

namespace SolneNix.Tests
{
    /// <summary>
    /// Every class in this collection shares one TestEnvironment, and xUnit runs them one at a
    /// time, which the static settings and config files need.
    /// </summary>
    [CollectionDefinition("SolneNix")]
    public class SolneNixCollection : ICollectionFixture<TestEnvironment>
    {
    }

    // The settings folder of a fresh install and the backend stand-in, shared by all tests.
    // The system config goes beside the running exe, which here is the test host: it is removed at the end.
    public class TestEnvironment : IDisposable
    {
        public const string Key = "test-terminal-key";
        /// <summary>
        /// Url takes the port from Backend.Port, not from these options.
        /// </summary>
        public readonly BackendOptions Options = new BackendOptions { Port = 0, Key = Key };
        public readonly BackendServer Backend;
        public readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "solnenix-tests-" + Guid.NewGuid().ToString("N"));

        public TestEnvironment()
        {
            // This is set before the backend starts and before any test asks for a config path, so
            // user settings land in the temp folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            Backend = new BackendServer(Options);
            Backend.Start();
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Backend.Port + path;
        }

        public void WriteSettings(string terminalId, string userConfig = "", string systemConfig = "")
        {
            // systemConfig is appended inside the object, so it must be empty or start with a
            // comma. A 500 fetch interval keeps job pickup quick.
            File.WriteAllText(SystemConfig.GetConfigPath(), "{ \"APIAddress\": \"" + Url("/api/") + "\", \"LogAddress\": \"" + Url("/desktop_log/receiveLog.php")
                + "\", \"IPQueryURL\": \"" + Url("/ip_query.php") + "\", \"UpdateCheckURL\": \"" + Url("/check_update.php")
                + "\", \"UseSSHTunnel\": 0, \"NewTransactionFetchInterval\": 500" + systemConfig + " }");
            // The Key must match the backend's key, or the program's requests are not accepted.
            File.WriteAllText(Config.GetConfigPath(), "{ \"TerminalId\": \"" + terminalId + "\", \"Key\": \"" + Key + "\"" + userConfig + " }");
            File.WriteAllText(UserAuth.GetConfigPath(), "{ \"Username\": \"solnenix\" }");
        }

        public int AddJob(string json)
        {
            return (int)Backend.AddJob(JObject.Parse(json))["card_payment_id"];
        }

        public JObject WaitForJob(int id, Func<JObject, bool> condition, int seconds = 30)
        {
            JObject job = null;
            // First throws for an unknown id. job is refreshed on every poll, so the snapshot
            // returned is the one that met the condition.
            WaitUntil(() => condition(job = Backend.Jobs().First(j => (int)j["card_payment_id"] == id)), seconds);
            return job;
        }

        // Whether a log line with all these texts reached the remote log
        public bool Logged(params string[] texts)
        {
            lock (Backend.LogEntries)
            {
                // ToArray under the lock scans a snapshot, so entries added meanwhile cannot break
                // the enumeration.
                return Backend.LogEntries.ToArray().Any(e => e != null && texts.All(e.Contains));
            }
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The condition is checked before each timeout test, so it always gets at least
                // one try.
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "Timed out waiting for a condition");
                Thread.Sleep(100);
            }
        }

        // Waits for a window the program opened and closes it, as a user would close it from its title bar
        public static void CloseWindow(string title)
        {
            System.Windows.Forms.Form window = null;
            // OpenForms is copied because it changes as windows open. A handle must exist before
            // Invoke can be used.
            WaitUntil(() => (window = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToArray()
                .FirstOrDefault(f => f.Text == title && f.IsHandleCreated)) != null);
            window.Invoke(new Action(window.Close));
        }

        public void Dispose()
        {
            Backend.Stop();
            // These files sit beside the test host exe, so they are removed here and not with
            // ConfigHome.
            File.Delete(SystemConfig.GetConfigPath());
            File.Delete(SystemConfig.GetConfigPathEncrypted());
        }
    }
}
