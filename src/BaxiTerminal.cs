using System;
using System.IO;
using System.Threading.Tasks;
using Baxi_Easy_Integration_Dotnet;

namespace SolneNix
{
    /// <summary>
    ///     Nets card terminal driven through the BAXI library
    /// </summary>
    public class BaxiTerminal : ICardTerminal
    {
        /// <summary>
        /// Milliseconds between open attempts. Retries happen only when BaxiRetryConnectingIfFails
        /// is set and the terminal is started.
        /// </summary>
        private const int CONNECT_RETRY_DELAY = 5000;

        private Config config;
        private BaxiConnection baxi;

        private bool started;
        private bool busy;
        /// <summary>
        /// True only after the library accepted a Cancel. It decides whether a Cancelled result is
        /// reported as ApiInitiatedCancellation or ErrorInterrupted.
        /// </summary>
        private bool aborting;
        private bool refunding;
        private TransactionStatus currentStatus;

        // Receipt texts printed by the terminal, kept until a result hands them to the backend
        private string payerReceipt;
        private string payeeReceipt;

        public event EventHandler onTerminalReady;
        public event EventHandler onTransactionUpdate;
        public event EventHandler onTransactionFinish;

        public BaxiTerminal(Config config, SystemConfig sysConfig)
        {
            this.config = config;

            ConnectionSettings settings = new ConnectionSettings();
            if (config.BaxiConnectionType == Config.BaxiConnectionTypes.Serial)
            {
                settings.Connection = ConnectionType.Serial;
                // For example, BaxiComPort 3 gives "COM3".
                settings.SerialPort = "COM" + config.BaxiComPort.ToString();
                settings.BaudRate = config.BaxiComBaudRate;
            }
            else
            {
                settings.Connection = ConnectionType.Socket;
                settings.SocketPort = config.BaxiSocketPort;
            }

            if (sysConfig.BaxiLogFileLocationType == SystemConfig.BaxiLogFileLocationTypes.User)
            {
                settings.LogFolder = Globals.GetLocalLogBaseDir() + Path.DirectorySeparatorChar + sysConfig.BaxiLocalLog;
            }
            else
            {
                settings.LogFolder = sysConfig.BaxiLocalLog;
            }
            settings.LogPrefix = sysConfig.BaxiLocalLogPrefix;

            baxi = new BaxiConnection(settings);
            baxi.TerminalReady += Baxi_TerminalReady;
            baxi.DisplayText += Baxi_DisplayText;
            baxi.PrintText += Baxi_PrintText;
            baxi.Result += Baxi_Result;
        }

        public void startTerminal(ApiConnection api)
        {
            started = true;
            connect();
        }

        /// <summary>
        /// On failure this schedules itself again after CONNECT_RETRY_DELAY, repeating until Open
        /// succeeds or the terminal is stopped.
        /// </summary>
        private void connect()
        {
            if (baxi.Open())
            {
                Logger.info("Connection to the Baxi terminal opened");
                return;
            }

            Logger.error("Could not open connection to the Baxi terminal");
            if (config.BaxiRetryConnectingIfFails && started)
            {
                Utils.runDelayed(CONNECT_RETRY_DELAY).ContinueWith((arg) =>
                {
                    // Re-checked after the delay because stopTerminal or another open may have
                    // happened in the meantime.
                    if (started && !baxi.IsOpen)
                    {
                        Logger.info("Retrying connection to the Baxi terminal");
                        connect();
                    }
                });
            }
        }

        public void stopTerminal()
        {
            // Cleared before Close so a pending retry sees it and does not reopen.
            started = false;
            baxi.Close();
        }

        private void Baxi_TerminalReady(object sender, EventArgs e)
        {
            Logger.info("Baxi terminal ready");
            onTerminalReady?.Invoke(this, EventArgs.Empty);
        }

        public void startTransaction(long amount, int paymentDatabaseId)
        {
            // Must run before Purchase so currentStatus and busy are set for the events this
            // operation raises and for finishNotResponding.
            beginOperation(false, Globals.Status.WaitingForPayment);
            Logger.info("Starting Baxi purchase. Amount: " + amount + ", DatabaseID: " + paymentDatabaseId);
            if (!baxi.Purchase(amount))
            {
                // False means the library did not take the purchase. The job ends as
                // TerminalNotResponding.
                finishNotResponding();
            }
        }

        public void startRefund(long amount, int paymentDatabaseId, string paymentTerminalId, DateTime paymentTerminalTimestamp, bool isReversal)
        {
            beginOperation(true, Globals.Status.WaitingForRefunding);
            Logger.info("Starting Baxi refund of transaction " + paymentTerminalId + ". Amount: " + amount + ", DatabaseID: " + paymentDatabaseId);
            if (!baxi.Refund(amount, paymentTerminalId, isReversal))
            {
                finishNotResponding();
            }
        }

        private void beginOperation(bool refund, Globals.Status status)
        {
            busy = true;
            aborting = false;
            refunding = refund;
            // A fresh status per operation, so ids and receipts from the previous operation never
            // carry over.
            currentStatus = new TransactionStatus()
            {
                Terminal = getId(),
                Status = status,
                TerminalVersion = Globals.CONTROLLER_VERSION
            };
        }

        private void Baxi_DisplayText(object sender, DisplayTextEventArgs e)
        {
            Logger.info("Baxi terminal: " + e.Text);
            sendUpdate(refunding ? Globals.TransactionBackendStatusCodes.RefundInProgress : Globals.TransactionBackendStatusCodes.ProcessingPurchase);
        }

        /// <summary>
        /// The customer copy becomes the payer receipt and the merchant copy the payee receipt. A
        /// merchant copy during a purchase is reported as CardCharged.
        /// </summary>
        private void Baxi_PrintText(object sender, PrintTextEventArgs e)
        {
            if (e.CustomerCopy)
            {
                payerReceipt = e.Text;
            }
            else
            {
                payeeReceipt = e.Text;
                if (!refunding)
                {
                    sendUpdate(Globals.TransactionBackendStatusCodes.CardCharged);
                }
            }
        }

        private void Baxi_Result(object sender, ResultEventArgs e)
        {
            Logger.info("Baxi result: " + e.Result + " " + e.Message);
            if (e.Result == OperationResult.Approved)
            {
                // 14 digits, year to second, with no separators.
                currentStatus.TerminalTimestamp = e.Timestamp.ToString("yyyyMMddHHmmss");
                // Kinds other than Credit and Debit are reported as None.
                currentStatus.CardType = e.Card == CardKind.Credit ? Globals.CardType.CreditCard : (e.Card == CardKind.Debit ? Globals.CardType.BankCard : Globals.CardType.None);
                if (refunding)
                {
                    currentStatus.Status = Globals.Status.Refunded;
                    currentStatus.refund_terminal_transaction_id = e.TransactionId;
                    currentStatus.refund_payer_receipt = payerReceipt;
                    currentStatus.refund_payee_receipt = payeeReceipt;
                }
                else
                {
                    currentStatus.Status = Globals.Status.Paid;
                    currentStatus.TerminalTransactionId = e.TransactionId;
                    currentStatus.PayerRecipt = payerReceipt;
                    currentStatus.PayeeReceipt = payeeReceipt;
                }
                // Receipts are cleared only on approval. After a cancel or rejection they stay
                // until the next approval or clear_receipt_buffer.
                payerReceipt = null;
                payeeReceipt = null;
                finishOperation(refunding ? Globals.TransactionBackendStatusCodes.RefundCompleted : Globals.TransactionBackendStatusCodes.PurchaseCompleted);
            }
            else if (e.Result == OperationResult.Cancelled)
            {
                currentStatus.Status = Globals.Status.Aborted;
                finishOperation(aborting ? Globals.TransactionBackendStatusCodes.ApiInitiatedCancellation : Globals.TransactionBackendStatusCodes.ErrorInterrupted);
            }
            else
            {
                currentStatus.Status = Globals.Status.Aborted;
                // Any result other than Approved or Cancelled counts as rejected, except
                // AlreadyRefunded.
                finishOperation(e.Result == OperationResult.AlreadyRefunded ? Globals.TransactionBackendStatusCodes.AlreadyRefunded : Globals.TransactionBackendStatusCodes.TransactionRejected);
            }
        }

        private void finishNotResponding()
        {
            Logger.error("The Baxi terminal did not take the operation");
            currentStatus.Status = Globals.Status.Aborted;
            finishOperation(Globals.TransactionBackendStatusCodes.TerminalNotResponding);
        }

        private void finishOperation(Globals.TransactionBackendStatusCodes terminalStatus)
        {
            // Must come before busy is cleared, because sendUpdate drops updates when not busy.
            // The finish event fires last so listeners see the terminal idle.
            sendUpdate(terminalStatus);
            busy = false;
            aborting = false;
            onTransactionFinish?.Invoke(this, EventArgs.Empty);
        }

        private void sendUpdate(Globals.TransactionBackendStatusCodes terminalStatus)
        {
            // Texts shown or printed outside an operation belong to no payment job
            if (!busy)
            {
                return;
            }
            currentStatus.TerminalStatus = terminalStatus;
            onTransactionUpdate?.Invoke(this, currentStatus);
        }

        public void abortCurrentTransaction()
        {
            Logger.info("Cancelling the current Baxi operation");
            aborting = baxi.Cancel();
        }

        public bool isAbortingCurrentTransaction()
        {
            return aborting;
        }

        public bool isBusy()
        {
            return busy;
        }

        public bool isStarted()
        {
            return started;
        }

        public Task<bool> getTerminalConnectedStatus()
        {
            // Reflects only whether the connection is open, and completes immediately.
            return Task.FromResult(baxi.IsOpen);
        }

        public void runAdminCommand(string command)
        {
            // The only command handled; any other command is ignored.
            if (command == "clear_receipt_buffer")
            {
                payerReceipt = null;
                payeeReceipt = null;
                Logger.info("Baxi receipt buffer cleared");
            }
        }

        public string getId()
        {
            return config.TerminalId;
        }
    }
}
