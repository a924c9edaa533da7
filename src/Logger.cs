/*
 * Writes log lines at four levels, plus a communication-history level, to up to four places: the
 * log viewer buffer, an optional local file, the console and a remote log connection. Each level
 * method first drops the message if the exact type of the related terminal command or API request
 * is on that level's skip list. It then adds a header and hands the message to output, which
 * chooses the places per level. Until initialize runs there is no remote connection or local file,
 * so messages reach only the buffer and the console. History entries collect in a shared queue and
 * are written as one block when storeAndClearHistory drains it.
 */
using SolneNix.Log;
using SolneNix.VerifoneTerminalOperations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SolneNix
{
    public class Logger
    {
        /// <summary>
        /// Null until initialize runs with LocalLog enabled; while null, output skips the file
        /// write.
        /// </summary>
        private static string localLogFile = null;
        private static string debugLocalLogFile = null;
        /// <summary>
        /// Starts empty, so headers carry no terminal id until setTerminalId is called.
        /// </summary>
        private static string TerminalId = "";
        /// <summary>
        /// Created by initialize; while null, output sends nothing to the remote log.
        /// </summary>
        static LogApiConnection logApi = null;
        /// <summary>
        /// Thread-safe queue filled by addHistoryEntry and emptied by storeHistory, so entries can
        /// be added from several threads.
        /// </summary>
        static ConcurrentQueue<HistoryLogEntry> commandHistory = new ConcurrentQueue<HistoryLogEntry>();

        // What server calls we don't want to log in info/debug levels
        public static List<Type> LevelInfoDontLog = new List<Type>
        {
            typeof(VerifoneTerminalOperations.TerminalTest),
            typeof(ApiUpdateControllerStatus)
        };

        /// <summary>
        /// Only ApiUpdateControllerStatus requests are kept out of debug output; there is no skip
        /// list for errors, and error never filters.
        /// </summary>
        public static List<Type> LevelDebugDontLog = new List<Type>
        {
            typeof(ApiUpdateControllerStatus)
        };

        public static List<Type> LevelWarningDontLog = new List<Type>
        {
            typeof(VerifoneTerminalOperations.TerminalTest)
        };

        /// <summary>
        /// Consulted only by addHistoryEntry, which checks the related terminal command.
        /// </summary>
        public static List<Type> HistoryDontLog = new List<Type>
        {
            typeof(VerifoneTerminalOperations.TerminalTest),
            typeof(ApiUpdateControllerStatus)
        };

        /// <summary>
        /// Plain strings that output compares by value; Communication is used only for history
        /// blocks.
        /// </summary>
        public static class LogLevel
        {
            public static string Error = "Error";
            public static string Warning = "Warning";
            public static string Info = "Info";
            public static string Debug = "Debug";
            public static string Communication = "Communication history";
        }

        static Logger()
        {
            debugLocalLogFile = SolneNix.Globals.GetLocalLogBaseDir() + System.IO.Path.DirectorySeparatorChar + "debug_" + DateTime.Now.ToString("yyyy'-'MM'-'dd'_'HH'-'mm'-'ss") + "_log.txt";
        }

        public static void setTerminalId(string terminalId)
        {
            TerminalId = terminalId;
        }

        /// <summary>
        /// Opens the remote log connection and, when LocalLog is set, names a local file after the
        /// current time to the second, so each start gets its own file.
        /// </summary>
        public static void initialize(SystemConfig sysConfig, Config config)
        {
            logApi = new LogApiConnection(sysConfig);
            if (config.LocalLog)
            {
                string logFile = SolneNix.Globals.GetLocalLogBaseDir() + System.IO.Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyy'-'MM'-'dd'_'HH'-'mm'-'ss") + "_log.txt";
                Logger.localLogFile = logFile;
                // localLogFile is assigned first, so this notice is already written to the new
                // file.
                Logger.info("Using local log file at " + logFile);
            }
        }

        /// <summary>
        /// The related command and request are not consulted here, so error messages are always
        /// output.
        /// </summary>
        public static void error(string message, TerminalSerialCommand relatedOperation, ApiRequest relatedApiRequest)
        {
            Logger.output(
                getMessageHeader(LogLevel.Error) + message, LogLevel.Error);
        }

        public static void warning(string message, TerminalSerialCommand relatedOperation, ApiRequest relatedApiRequest)
        {
            // Matching is on the exact runtime type, so a subclass of a listed type is not
            // filtered.
            if (relatedOperation != null && LevelWarningDontLog.Contains(relatedOperation.GetType()))
            {
                return;
            }
            if (relatedApiRequest != null && LevelWarningDontLog.Contains(relatedApiRequest.GetType()))
            {
                return;
            }

            Logger.output(
                getMessageHeader(LogLevel.Warning) + message, LogLevel.Warning);
        }

        public static void info(string message, TerminalSerialCommand relatedOperation, ApiRequest relatedApiRequest)
        {
            if (relatedOperation != null && LevelInfoDontLog.Contains(relatedOperation.GetType()))
            {
                return;
            }
            if (relatedApiRequest != null && LevelInfoDontLog.Contains(relatedApiRequest.GetType()))
            {
                return;
            }
            Logger.output(
                getMessageHeader(LogLevel.Info) + message, LogLevel.Info);
        }

        public static void debug(string message, TerminalSerialCommand relatedOperation, ApiRequest relatedApiRequest)
        {
            if (relatedOperation != null && LevelDebugDontLog.Contains(relatedOperation.GetType()))
            {
                return;
            }
            if (relatedApiRequest != null && LevelDebugDontLog.Contains(relatedApiRequest.GetType()))
            {
                return;
            }
            Logger.output(
                getMessageHeader(LogLevel.Debug) + message,
                LogLevel.Debug);
        }

        /// <summary>
        /// Example: TerminalId T1 with a public IP set gives "T1@&lt;ip&gt; - Info - &lt;time&gt;:
        /// ", only an IP gives "&lt;ip&gt; - Info - &lt;time&gt;: ", and neither gives "Info -
        /// &lt;time&gt;: ".
        /// </summary>
        private static string getMessageHeader(string type)
        {
            var cleanTermId = TerminalId.Length > 0 ? TerminalId : "";
            if (SolneNix.Globals.CLIENT_PUBLIC_IP != null && SolneNix.Globals.CLIENT_PUBLIC_IP.Length > 0)
            {
                if(TerminalId.Length > 0)
                {
                    cleanTermId += "@";
                }
                cleanTermId += SolneNix.Globals.CLIENT_PUBLIC_IP;
            }
            // The separator is added only when an id or IP comes before the level, so a bare
            // header has no leading dash.
            if (TerminalId.Length > 0 || (SolneNix.Globals.CLIENT_PUBLIC_IP != null && SolneNix.Globals.CLIENT_PUBLIC_IP.Length > 0))
            {
                cleanTermId += " - "; // add separator if needed
            }
            return cleanTermId + type + " - " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + ": ";
        }

        /// <summary>
        /// Every message goes to the viewer buffer; the file gets everything once it is set, the
        /// console everything except history blocks, and the remote log everything except debug. So
        /// a debug line reaches only local places, while a history block reaches the file and the
        /// remote log but not the console.
        /// </summary>
        private static void output(string message, string logLevel)
        {
            LogViewer.LogEntryBuffer.Enqueue(new LogBufferEntry(message));

            if (localLogFile != null)
            {
                try
                {
                    System.IO.File.AppendAllText(localLogFile, message + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    // Reported on the console directly, because logging through Logger would call
                    // output again and could fail the same way.
                    Console.WriteLine("Could not write to local log file." + Environment.NewLine + ex.Message + Environment.NewLine + ex.InnerException);
                }
            }
            if (logLevel != LogLevel.Communication) // we are outputting communication to console separately
            {
                Console.WriteLine(message);
            }
            if (logLevel != LogLevel.Debug) // don't send debug logs to the remote log, if user wants them they can save them locally
            {
                if (logApi != null)
                {
                    // A leading newline starts each entry on its own line in the remote log.
                    logApi.sendLogEntry(Environment.NewLine + message);
                }
            }
        }

        /// <summary>
        /// The shorter overloads pass null for the related object they lack, and the level methods
        /// skip filtering on a null object.
        /// </summary>
        public static void error(string message, TerminalSerialCommand relatedOperation)
        {
            Logger.error(message, relatedOperation, null);
        }

        public static void warning(string message, TerminalSerialCommand relatedOperation)
        {
            Logger.warning(message, relatedOperation, null);
        }

        public static void info(string message, TerminalSerialCommand relatedOperation)
        {
            Logger.info(message, relatedOperation, null);
        }

        public static void debug(string message, TerminalSerialCommand relatedOperation)
        {
            Logger.debug(message, relatedOperation, null);
        }

        public static void error(string message, ApiRequest relatedApiRequest)
        {
            Logger.error(message, null, relatedApiRequest);
        }

        public static void warning(string message, ApiRequest relatedApiRequest)
        {
            Logger.warning(message, null, relatedApiRequest);
        }

        public static void info(string message, ApiRequest relatedApiRequest)
        {
            Logger.info(message, null, relatedApiRequest);
        }

        public static void debug(string message, ApiRequest relatedApiRequest)
        {
            Logger.debug(message, null, relatedApiRequest);
        }

        public static void error(string message)
        {
            Logger.error(message, null, null);
        }

        public static void warning(string message)
        {
            Logger.warning(message, null, null);
        }

        public static void info(string message)
        {
            Logger.info(message, null, null);
        }

        public static void debug(string message)
        {
            Logger.debug(message, null, null);
        }

        /// <summary>
        /// Drains the queue with TryDequeue, so it empties as it is written, and entries added
        /// during the drain can land in this block. Everything is joined into one string and output
        /// once at the Communication level.
        /// </summary>
        private static void storeHistory(ConcurrentQueue<HistoryLogEntry> history, string terminalId)
        {
            // Returns early with nothing queued, so no empty header block is logged.
            if (history == null || history.Count == 0)
            {
                return;
            }
            try
            {
                string list = "";
                if (!history.IsEmpty)
                {
                    list += Environment.NewLine + Environment.NewLine + "====================  " + terminalId + "  ======================" ;
                    list += Environment.NewLine + "==== FULL COMMUNICATION HISTORY OF THE PREVIOUS TRANSACTION ====" + Environment.NewLine + Environment.NewLine;
                    HistoryLogEntry entry;
                    while (history.TryDequeue(out entry))
                    {
                        list += entry.ToString() + Environment.NewLine;
                    }
                    list += Environment.NewLine + "==== END OF COMMUNICATION HISTORY ====" + Environment.NewLine + Environment.NewLine;
                    Logger.output(list, LogLevel.Communication);
                }
            }
            catch (Exception ex)
            {
                // An exception while building the block is logged as an error; entries already
                // dequeued are not put back.
                Logger.error("Error storing log entries: " + Environment.NewLine + ex.ToString());
            }
        }

        /// <summary>
        /// Adds an entry to current communication history.
        /// </summary>
        /// <param name="entry"></param>
        public static void addHistoryEntry(HistoryLogEntry entry, TerminalSerialCommand relatedOperation = null)
        {
            // Entries with no related command are always queued.
            if (relatedOperation != null && HistoryDontLog.Contains(relatedOperation.GetType()))
            {
                return;
            }

            try
            {
                commandHistory.Enqueue(entry);
            }
            catch (Exception ex)
            {
                Logger.warning("Could not add history entry " + ex.Message);
            }
        }

        /// <summary>
        /// Outputs the whole current communication history to the log, and clears it.
        /// </summary>
        public static void storeAndClearHistory(bool send = true)
        {
            // The clearing happens inside storeHistory through dequeuing; this wrapper adds a
            // second error log around it.
            try
            {
                Logger.storeHistory(commandHistory, TerminalId);
            }
            catch (Exception ex)
            {
                Logger.error("Failed to store log. " + Environment.NewLine + ex.ToString());
            }
        }
    }
}
