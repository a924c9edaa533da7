using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SolneNix.Tests
{
    // Baxi jobs driven as the program drives them: CardTerminalController against the backend stand-in
    [Collection("SolneNix")]
    public class BaxiJobTests : IDisposable
    {
        private readonly TestEnvironment env;
        private CardTerminalController controller;

        public BaxiJobTests(TestEnvironment env)
        {
            this.env = env;
            // Tests in this collection share one static flag that SettingsTests sets to true. Each
            // test sets it again here, and the collection keeps the classes from running at the
            // same time.
            Globals.IS_DESKTOP = false;
        }

        private void start(string terminalId, string userConfig = "")
        {
            // The extra user settings are appended inside the same JSON object, so userConfig must
            // be empty or start with a comma.
            env.WriteSettings(terminalId, ", \"TerminalApi\": \"Baxi\"" + userConfig);
            controller = new CardTerminalController();
            controller.startController();
        }

        public void Dispose()
        {
            // The controller is null when a test never called start, as the receipt-buffer test
            // does not.
            controller?.closeController();
        }

        private JObject pay(string terminalId, string amount)
        {
            // The amount is spliced in as raw JSON, so it must be number text such as "19.99", not
            // a quoted string.
            int id = env.AddJob("{ \"terminal\": \"" + terminalId + "\", \"amount\": " + amount + " }");
            return env.WaitForJob(id, j => (int)j["card_payment_status"] == 1);
        }

        [Fact]
        public void PurchaseIsPaidWithBothReceipts()
        {
            start("BAXI-PURCHASE");
            JObject job = pay("BAXI-PURCHASE", "19.99");

            Assert.Equal(101, (int)job["reported_terminal_statuses"][0]);
            Assert.Equal((int)Globals.TransactionBackendStatusCodes.PurchaseCompleted, (int)job["terminal_status"]);
            // The receipt writes the amount with a decimal comma, so a job of 19.99 prints
            // "19,99".
            Assert.Contains("SUMMA 19,99 EUR", (string)job["payer_receipt"]);
            Assert.Contains("KAUPPIAAN KAPPALE", (string)job["payee_receipt"]);
            Assert.Contains("TAPAHTUMA " + (string)job["terminal_transaction_id"], (string)job["payee_receipt"]);
            // Baxi stores card_type as the enum's number in text. The Verifone job tests expect
            // the name "BankCard" instead.
            Assert.Equal(((int)Globals.CardType.BankCard).ToString(), (string)job["card_type"]);
        }

        [Fact]
        public void RefundIsRefundedOnceOnly()
        {
            start("BAXI-REFUND");
            int paid = (int)pay("BAXI-REFUND", "19.99")["card_payment_id"];

            int refund = env.AddJob("{ \"refund_of\": " + paid + " }");
            JObject job = env.WaitForJob(refund, j => (int)j["card_payment_status"] == (int)Globals.Status.Refunded);
            Assert.Equal(103, (int)job["reported_terminal_statuses"][0]);
            Assert.Equal((int)Globals.TransactionBackendStatusCodes.RefundCompleted, (int)job["terminal_status"]);
            Assert.Contains("PALAUTUS", (string)job["refund_payer_receipt"]);
            Assert.Contains("TAPAHTUMA " + (string)job["refund_terminal_transaction_id"], (string)job["refund_payee_receipt"]);

            // Refunding the same payment a second time must end Aborted with AlreadyRefunded, not
            // pay out again.
            int again = env.AddJob("{ \"refund_of\": " + paid + " }");
            job = env.WaitForJob(again, j => (int)j["card_payment_status"] == (int)Globals.Status.Aborted);
            Assert.Equal((int)Globals.TransactionBackendStatusCodes.AlreadyRefunded, (int)job["terminal_status"]);
        }

        [Fact]
        public void CancelFromTheBackendAbortsThePurchase()
        {
            start("BAXI-CANCEL");
            int id = env.AddJob("{ \"terminal\": \"BAXI-CANCEL\", \"amount\": 5.00 }");
            // The cancel is sent only after the program has marked the job received, so it reaches
            // a purchase already under way.
            env.WaitForJob(id, j => (bool)j["received"]);
            env.Backend.Cancel(id);

            // The cast is nullable because terminal_status has no value until the terminal reports
            // one.
            JObject job = env.WaitForJob(id, j => (int?)j["terminal_status"] == (int)Globals.TransactionBackendStatusCodes.ApiInitiatedCancellation);
            Assert.Null(job["payer_receipt"]);
        }

        [Fact]
        public void HealthReportsTheTerminalConnected()
        {
            start("BAXI-HEALTH");
            // The indexer gives null until the program has sent a health report for this terminal
            // id.
            TestEnvironment.WaitUntil(() => env.Backend.Terminals["BAXI-HEALTH"] != null);
            Assert.True((bool)env.Backend.Terminals["BAXI-HEALTH"]["terminal_connected"]);
        }

        [Fact]
        public void ZeroAmountAndUnknownRefundAreRejected()
        {
            start("BAXI-REJECT");
            int zero = env.AddJob("{ \"terminal\": \"BAXI-REJECT\", \"amount\": 0.00 }");
            JObject job = env.WaitForJob(zero, j => (int)j["card_payment_status"] == (int)Globals.Status.Aborted);
            Assert.Equal((int)Globals.TransactionBackendStatusCodes.TransactionRejected, (int)job["terminal_status"]);

            // No controller runs for BAXI-NOBODY, so this job is never paid and a refund of it
            // must be rejected.
            int neverPaid = env.AddJob("{ \"terminal\": \"BAXI-NOBODY\", \"amount\": 3.00 }");
            int refund = env.AddJob("{ \"refund_of\": " + neverPaid + ", \"terminal\": \"BAXI-REJECT\" }");
            job = env.WaitForJob(refund, j => (int)j["card_payment_status"] == (int)Globals.Status.Aborted);
            Assert.Equal((int)Globals.TransactionBackendStatusCodes.TransactionRejected, (int)job["terminal_status"]);
        }

        [Fact]
        public void OpeningIsRetriedWhileItFails()
        {
            // Port 0 gives no connection. With retrying on, the failure must be logged at least
            // twice within 15 seconds.
            start("BAXI-RETRY", ", \"BaxiSocketPort\": 0, \"BaxiRetryConnectingIfFails\": true");
            string log = Path.Combine(Globals.GetLocalLogBaseDir(), "solnenix_baxi_log", "solnenix_baxi_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            TestEnvironment.WaitUntil(() => File.Exists(log) && File.ReadAllLines(log).Count(l => l.Contains("socket port 0: no connection")) >= 2, 15);
        }

        [Fact]
        public void ClearingTheReceiptBufferDropsTheKeptReceipts()
        {
            // No TerminalApi is written here, because BaxiTerminal is built directly and not
            // chosen by the controller.
            env.WriteSettings("BAXI-CLEAR");
            BaxiTerminal terminal = new BaxiTerminal(Config.GetConfig(), SystemConfig.GetConfig());
            TransactionStatus final = null;
            terminal.onTransactionUpdate += (sender, e) =>
            {
                TransactionStatus status = (TransactionStatus)e;
                if (status.TerminalStatus == Globals.TransactionBackendStatusCodes.CardCharged)
                {
                    // The buffer is cleared after the card is charged but before Paid, so the
                    // final status keeps the transaction id and loses both receipts.
                    terminal.runAdminCommand("clear_receipt_buffer");
                }
                if (status.Status == Globals.Status.Paid)
                {
                    final = status;
                }
            };
            // The transaction may start only once the terminal reports it is ready.
            terminal.onTerminalReady += (sender, e) => terminal.startTransaction(1999, 1);
            terminal.startTerminal(null);

            // final is set from the terminal's event handler, so it is polled here rather than
            // awaited.
            TestEnvironment.WaitUntil(() => final != null);
            terminal.stopTerminal();
            Assert.NotNull(final.TerminalTransactionId);
            Assert.Null(final.PayerRecipt);
            Assert.Null(final.PayeeReceipt);
        }
    }
}
