// STAND-IN for Nets' BAXI .NET library and the Nets card terminal behind it.
// It plays the terminal in-process: it opens when its settings name a connection, reports the
// terminal ready, runs purchases, refunds and cancels with short pauses, prints the customer's and
// the merchant's receipt and reports the result, computing every answer from its input.
// A real install references Nets' library instead of this project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Baxi_Easy_Integration_Dotnet
{
    public enum ConnectionType
    {
        Serial,
        Socket
    }

    public enum OperationResult
    {
        Approved,
        Rejected,
        Cancelled,
        AlreadyRefunded
    }

    public enum CardKind
    {
        Unknown,
        Debit,
        Credit
    }

    public class ConnectionSettings
    {
        public ConnectionType Connection;
        public string SerialPort;
        public int BaudRate;
        public int SocketPort;
        public string LogFolder;
        public string LogPrefix;
    }

    public class DisplayTextEventArgs : EventArgs
    {
        public string Text;
    }

    public class PrintTextEventArgs : EventArgs
    {
        public string Text;
        public bool CustomerCopy;
    }

    public class ResultEventArgs : EventArgs
    {
        public OperationResult Result;
        public string Message;
        public string TransactionId;
        public DateTime Timestamp;
        public CardKind Card;
        public long Amount;
    }

    public class BaxiConnection
    {
        public const int StepPause = 1000;

        // The terminal's own memory of approved purchases: transaction id -> refunded
        private static readonly Dictionary<string, bool> approved = new Dictionary<string, bool>();
        private static int nextTransactionId = new Random().Next(10000, 90000);

        private readonly ConnectionSettings settings;
        private readonly object sync = new object();
        private bool open;
        private bool busy;
        private bool cancelRequested;

        public event EventHandler TerminalReady;
        public event EventHandler<DisplayTextEventArgs> DisplayText;
        public event EventHandler<PrintTextEventArgs> PrintText;
        public event EventHandler<ResultEventArgs> Result;

        public BaxiConnection(ConnectionSettings settings)
        {
            this.settings = settings;
        }

        public bool IsOpen
        {
            get { return open; }
        }

        public bool Open()
        {
            bool named = settings.Connection == ConnectionType.Socket
                ? settings.SocketPort > 0
                : !string.IsNullOrEmpty(settings.SerialPort) && settings.BaudRate > 0;
            string target = settings.Connection == ConnectionType.Socket ? "socket port " + settings.SocketPort : settings.SerialPort + " at " + settings.BaudRate;
            log("Open " + target + ": " + (named ? "connected" : "no connection"));
            if (!named)
            {
                return false;
            }
            open = true;
            Task.Run(() =>
            {
                Thread.Sleep(200);
                if (open)
                {
                    TerminalReady?.Invoke(this, EventArgs.Empty);
                }
            });
            return true;
        }

        public void Close()
        {
            open = false;
            cancelRequested = true;
            log("Close");
        }

        public bool Purchase(long amount)
        {
            return start(() => runPurchase(amount));
        }

        public bool Refund(long amount, string originalTransactionId, bool reversal)
        {
            return start(() => runRefund(amount, originalTransactionId, reversal));
        }

        public bool Cancel()
        {
            lock (sync)
            {
                if (!busy)
                {
                    return false;
                }
                cancelRequested = true;
                return true;
            }
        }

        private bool start(Action operation)
        {
            lock (sync)
            {
                if (!open || busy)
                {
                    return false;
                }
                busy = true;
                cancelRequested = false;
            }
            Task.Run(operation);
            return true;
        }

        private void runPurchase(long amount)
        {
            if (amount <= 0)
            {
                finish(new ResultEventArgs { Result = OperationResult.Rejected, Message = "Virheellinen summa", Amount = amount }, "Purchase");
                return;
            }
            foreach (string step in new[] { "SYÖTÄ KORTTI", "NÄPPÄILE PIN", "ODOTA, VARMENNUS" })
            {
                if (!showStep(step))
                {
                    finish(new ResultEventArgs { Result = OperationResult.Cancelled, Message = "Peruutettu", Amount = amount }, "Purchase");
                    return;
                }
            }
            // In this stub the purchase is approved by this process after fixed pauses, with no
            // card or bank involved, unlike a real card terminal, which waits for the customer's
            // card and the authorisation answer.
            string id = newTransactionId();
            lock (approved)
            {
                approved[id] = false;
            }
            approveAndPrint(id, amount, "OSTO", "Purchase");
        }

        private void runRefund(long amount, string originalTransactionId, bool reversal)
        {
            string name = reversal ? "Reversal" : "Refund";
            bool refunded;
            bool known;
            lock (approved)
            {
                known = approved.TryGetValue(originalTransactionId ?? "", out refunded);
                if (known && !refunded)
                {
                    approved[originalTransactionId] = true;
                }
            }
            if (!known)
            {
                finish(new ResultEventArgs { Result = OperationResult.Rejected, Message = "Alkuperäistä tapahtumaa ei löydy", Amount = amount }, name + " of " + originalTransactionId);
                return;
            }
            if (refunded)
            {
                finish(new ResultEventArgs { Result = OperationResult.AlreadyRefunded, Message = "Tapahtuma on jo palautettu", Amount = amount }, name + " of " + originalTransactionId);
                return;
            }
            if (!showStep("PALAUTUS " + formatAmount(amount)))
            {
                lock (approved)
                {
                    approved[originalTransactionId] = false;
                }
                finish(new ResultEventArgs { Result = OperationResult.Cancelled, Message = "Peruutettu", Amount = amount }, name + " of " + originalTransactionId);
                return;
            }
            approveAndPrint(newTransactionId(), amount, reversal ? "MITÄTÖINTI " + originalTransactionId : "PALAUTUS " + originalTransactionId, name + " of " + originalTransactionId);
        }

        private void approveAndPrint(string id, long amount, string operationText, string logName)
        {
            DateTime now = DateTime.Now;
            foreach (bool customer in new[] { true, false })
            {
                string receipt = (customer ? "ASIAKKAAN KAPPALE" : "KAUPPIAAN KAPPALE") + Environment.NewLine
                    + operationText + Environment.NewLine
                    + "SUMMA " + formatAmount(amount) + " EUR" + Environment.NewLine
                    + "TAPAHTUMA " + id + Environment.NewLine
                    + now.ToString("dd.MM.yyyy HH:mm:ss") + Environment.NewLine
                    + "HYVÄKSYTTY";
                PrintText?.Invoke(this, new PrintTextEventArgs { Text = receipt, CustomerCopy = customer });
            }
            showStep("POISTA KORTTI");
            finish(new ResultEventArgs { Result = OperationResult.Approved, Message = "Hyväksytty", TransactionId = id, Timestamp = now, Card = CardKind.Debit, Amount = amount }, logName);
        }

        private bool showStep(string text)
        {
            DisplayText?.Invoke(this, new DisplayTextEventArgs { Text = text });
            for (int waited = 0; waited < StepPause; waited += 50)
            {
                Thread.Sleep(50);
                if (cancelRequested)
                {
                    return false;
                }
            }
            return true;
        }

        private void finish(ResultEventArgs result, string logName)
        {
            log(logName + " " + formatAmount(result.Amount) + ": " + result.Result + (result.TransactionId != null ? " " + result.TransactionId : "") + " (" + result.Message + ")");
            lock (sync)
            {
                busy = false;
            }
            Result?.Invoke(this, result);
        }

        private static string newTransactionId()
        {
            return Interlocked.Increment(ref nextTransactionId).ToString();
        }

        private static string formatAmount(long cents)
        {
            return (cents / 100).ToString() + "," + Math.Abs(cents % 100).ToString("00");
        }

        private void log(string line)
        {
            try
            {
                Directory.CreateDirectory(settings.LogFolder);
                string file = Path.Combine(settings.LogFolder, settings.LogPrefix + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                lock (approved)
                {
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // The log is the library's own; a failing log never stops an operation
            }
        }
    }
}
