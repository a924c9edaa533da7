using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SolneNixVerifoneStandIn;

namespace SolneNix.Tests
{
    // A serial line: a pseudo-terminal pair made by socat, the program on one end and the terminal on the other
    public class PtyPair : IDisposable
    {
        private readonly Process socat;
        /// <summary>
        /// Each pair gets its own folder, so the fixed link names of two pairs never clash.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "solnenix-pty-" + Guid.NewGuid().ToString("N"));
        public readonly string ProgramEnd;
        public readonly string TerminalEnd;
        public VerifoneStandIn Terminal;

        public PtyPair()
        {
            Directory.CreateDirectory(folder);
            ProgramEnd = Path.Combine(folder, "program");
            TerminalEnd = Path.Combine(folder, "terminal");
            // raw,echo=0 passes bytes unchanged and echoes nothing back to the sender, which
            // framing and LRC checks depend on. link= gives each end a fixed path.
            socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + ProgramEnd + " pty,raw,echo=0,link=" + TerminalEnd) { UseShellExecute = false });
            // socat creates the links after it starts. Nothing may open them until both exist, up
            // to 10 seconds.
            TestEnvironment.WaitUntil(() => File.Exists(ProgramEnd) && File.Exists(TerminalEnd), 10);
        }

        public VerifoneStandIn StartTerminal(int pause)
        {
            // This can be called again after Terminal.Stop to bring a terminal back on the same
            // line. Terminal then refers to the new one.
            Terminal = new VerifoneStandIn(TerminalEnd, pause);
            Terminal.Start();
            return Terminal;
        }

        public void Dispose()
        {
            Terminal?.Stop();
            // socat is killed and awaited before the folder is deleted, because its links live in
            // that folder.
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
