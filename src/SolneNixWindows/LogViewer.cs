using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SolneNix
{
    /// <summary>
    ///     "Toiminnan valvonta": shows the newest log lines and keeps adding new ones while open
    /// </summary>
    public class LogViewer : Form
    {
        /// <summary>
        /// One buffer is shared by every viewer, holding up to 1000 entries. A viewer only reads a
        /// snapshot of it.
        /// </summary>
        public static FixedSizedQueue<LogBufferEntry> LogEntryBuffer = new FixedSizedQueue<LogBufferEntry>(1000);

        private RichTextBox logText;
        private GUIConsoleWriter logWriter;
        private Timer refreshTimer;
        /// <summary>
        /// This is the last entry written to the box. If it has left the buffer, IndexOf gives -1
        /// and the whole snapshot is written again.
        /// </summary>
        private LogBufferEntry lastShown;

        public LogViewer()
        {
            Text = "Toiminnan valvonta";
            Size = new Size(900, 600);

            logText = new RichTextBox();
            logText.Dock = DockStyle.Fill;
            logText.ReadOnly = true;
            logText.Font = new Font(FontFamily.GenericMonospace, 9);
            Controls.Add(logText);
            logWriter = new GUIConsoleWriter(logText);

            // Log lines come from other threads: they are read from the buffer on this window's own thread
            refreshTimer = new Timer();
            refreshTimer.Interval = 500;
            refreshTimer.Tick += delegate { showNewEntries(); };

            // Fill the box once on load, then poll every 500 ms.
            Load += delegate {
                showNewEntries();
                refreshTimer.Start();
            };
            // Stop polling once the window is gone.
            FormClosed += delegate { refreshTimer.Dispose(); };
        }

        private void showNewEntries()
        {
            LogBufferEntry[] entries = LogEntryBuffer.ToArray();
            List<string> lines = new List<string>();
            for (int i = Array.IndexOf(entries, lastShown) + 1; i < entries.Length; i++)
            {
                lines.Add(entries[i].Timestamp.ToString("HH:mm:ss") + "  " + entries[i].Content);
                lastShown = entries[i];
            }

            if (lines.Count > 0)
            {
                logWriter.WriteLine(String.Join(Environment.NewLine, lines));
                // Move the caret to the end so the newest lines stay in view.
                logText.SelectionStart = logText.TextLength;
                logText.ScrollToCaret();
            }
        }
    }
}
