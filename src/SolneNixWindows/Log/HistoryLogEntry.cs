/*
 * Log entry types that each record one exchange: either serial bytes with a terminal direction, or
 * API JSON with an API direction. The shared base class stamps each entry with local time at
 * construction, and each ToString renders a header line followed by the indented payload.
 */
using System;

namespace SolneNix.Log
{
    public class SerialDataHistoryLogEntry : HistoryLogEntry
    {
        public enum DataDirection
        {
            Unknown = 0,
            TerminalToController = 1,
            ControllerToTerminal = 2
        }
        public byte[] data;
        public DataDirection dataDirection;
        /// <summary>
        /// The constructor overwrites this default, and ToString reads its Length, so pass ""
        /// rather than null when there is no text.
        /// </summary>
        public string stringData = "";

        public SerialDataHistoryLogEntry(string operation, byte[] data, string stringData, DataDirection direction)
        {
            this.relatedTerminalOperation = operation;
            this.data = data;
            this.stringData = stringData;
            this.dataDirection = direction;
        }

        public override string ToString()
        {
            // Payload bytes print as hyphen-separated hex, for example 02-41-03. A null data array
            // prints no byte line.
            return timestamp.ToString("yyyy-MM-dd HH:mm:ss.ffffff") + ": " +
                this.relatedTerminalOperation + ", " + this.dataDirection.ToString() +
                Environment.NewLine +
                (stringData.Length > 0 ? "   " + stringData + Environment.NewLine : "") +
                (data != null ? "   " + BitConverter.ToString(data) : "");
        }
    }

    public class ApiCommandHistoryLogEntry : HistoryLogEntry
    {
        public enum DataDirection
        {
            Unknown = 0,
            ApiToController = 1,
            ControllerToApi = 2
        }
        public string JSON;
        public DataDirection dataDirection;

        public ApiCommandHistoryLogEntry(string operation, string json, DataDirection direction)
        {
            this.relatedTerminalOperation = operation;
            this.JSON = json;
            this.dataDirection = direction;
        }

        public override string ToString()
        {
            // As with stringData above, ToString reads JSON.Length, so JSON needs to be non-null.
            return timestamp.ToString("yyyy-MM-dd HH:mm:ss.ffffff") + ": " +
                this.relatedTerminalOperation + ", " + this.dataDirection.ToString() +
                Environment.NewLine +
                (JSON.Length > 0 ? "   " + JSON : "");
        }
    }

    public class HistoryLogEntry
    {
        /// <summary>
        /// Set when the entry object is created, not when it is written out.
        /// </summary>
        public DateTime timestamp = DateTime.Now;
        public string relatedTerminalOperation = "";
    }
}
