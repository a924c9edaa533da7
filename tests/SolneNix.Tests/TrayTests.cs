using System;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SolneNix.Tests
{
    // What the tray menu's items do, called as MainClass.run's handlers call them
    [Collection("SolneNix")]
    public class TrayTests
    {
        private readonly TestEnvironment env;

        public TrayTests(TestEnvironment env)
        {
            this.env = env;
            Globals.IS_DESKTOP = false;
        }

        private void pay(string terminalId)
        {
            int id = env.AddJob("{ \"terminal\": \"" + terminalId + "\", \"amount\": 19.99 }");
            // Paid alone is not enough, because the payer receipt can be stored after the status.
            env.WaitForJob(id, j => (int)j["card_payment_status"] == (int)Globals.Status.Paid && j["payer_receipt"] != null);
        }

        [Fact]
        public void StoppedAndStartedTerminalTakesJobsAgain()
        {
            env.WriteSettings("TRAY-STOP", ", \"TerminalApi\": \"Baxi\"");
            CardTerminalController controller = new CardTerminalController();
            controller.startController();
            // Waiting for a health report proves the first start ran before it is closed.
            TestEnvironment.WaitUntil(() => env.Backend.Terminals["TRAY-STOP"] != null);

            controller.closeController();
            Thread.Sleep(3000);
            controller.startController();
            pay("TRAY-STOP");
            controller.closeController();
        }

        [Fact]
        public void VerifoneKeepsOneWorkingLineThroughStopStartAndReload()
        {
            using (PtyPair line = new PtyPair())
            {
                line.StartTerminal(200);
                env.WriteSettings("TRAY-VF", ", \"TerminalApi\": \"Verifone\", \"Port0\": \"" + line.ProgramEnd + "\"");
                CardTerminalController controller = new CardTerminalController();
                controller.startController();

                // Closing must release the serial port, or the restart cannot open the same line
                // again.
                controller.closeController();
                controller.startController();
                pay("TRAY-VF");

                // A new controller is built so it reads the changed TerminalId. The closed one
                // would keep the old settings.
                env.WriteSettings("TRAY-VF-RELOADED", ", \"TerminalApi\": \"Verifone\", \"Port0\": \"" + line.ProgramEnd + "\"");
                controller.closeController();
                controller = new CardTerminalController();
                controller.startController();
                pay("TRAY-VF-RELOADED");
                controller.closeController();
            }
        }

        [Fact]
        public void AutostartIsSetAndRemoved()
        {
            WindowsSpecificActions actions = new WindowsSpecificActions();
            actions.AddApplicationToStartup();
            Assert.True(actions.ApplicationAutoStartupEnabled());
            actions.RemoveApplicationFromStartup();
            Assert.False(actions.ApplicationAutoStartupEnabled());
        }

        [Fact]
        public void LogViewerShowsTheBufferedLinesAndNewOnes()
        {
            // Mono's text box takes seconds for each write to a long text: start from the lines of this test only
            LogBufferEntry earlier;
            // The buffer is drained because every buffered line is written into the text box, and
            // each write is slow on Mono.
            while (LogViewer.LogEntryBuffer.TryDequeue(out earlier)) { }
            // The marker ties the awaited lines to this run only.
            string marker = Guid.NewGuid().ToString("N");
            Logger.info("before the window " + marker);
            LogViewer viewer = new LogViewer();
            Thread window = new Thread(() => Application.Run(viewer)) { IsBackground = true };
            // WinForms windows need a single-threaded apartment on their own thread.
            window.SetApartmentState(ApartmentState.STA);
            window.Start();
            Func<string> shown = () =>
            {
                try
                {
                    return (string)viewer.Invoke(new Func<string>(() => viewer.Controls[0].Text));
                }
                catch (Exception)
                {
                    // Not shown yet: Mono's text box answers only once its window is up
                    return "";
                }
            };

            TestEnvironment.WaitUntil(() => shown().Contains("before the window " + marker), 30);
            Logger.info("after the window " + marker);
            TestEnvironment.WaitUntil(() => shown().Contains("after the window " + marker), 30);
            // Close must run on the window's own thread.
            viewer.Invoke(new Action(viewer.Close));

            RichTextBox box = new RichTextBox();
            new GUIConsoleWriter(box).WriteLine("one line " + marker);
            // WriteLine appends one Environment.NewLine and nothing else.
            Assert.Equal("one line " + marker + Environment.NewLine, box.Text);
        }
    }
}
