using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SolneNix.Tests
{
    // Verifone jobs driven as the program drives them: CardTerminalController and its VerifoneTerminal on a
    // serial line to the terminal stand-in, against the backend stand-in
    [Collection("SolneNix")]
    public class VerifoneJobTests : IDisposable
    {
        private readonly TestEnvironment env;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own serial line.
        /// </summary>
        private readonly PtyPair line = new PtyPair();
        private CardTerminalController controller;

        public VerifoneJobTests(TestEnvironment env)
        {
            this.env = env;
            Globals.IS_DESKTOP = false;
        }

        private void start(string terminalId, int pause = 300)
        {
            line.StartTerminal(pause);
            env.WriteSettings(terminalId, ", \"TerminalApi\": \"Verifone\", \"Port0\": \"" + line.ProgramEnd + "\"");
            controller = new CardTerminalController();
            controller.startController();
        }

        public void Dispose()
        {
            controller?.closeController();
            // The controller closes its port before socat is killed.
            line.Dispose();
        }

        private JObject pay(string terminalId, string amount)
        {
            int id = env.AddJob("{ \"terminal\": \"" + terminalId + "\", \"amount\": " + amount + " }");
            return env.WaitForJob(id, j => (int)j["card_payment_status"] == (int)Globals.Status.Paid && j["payer_receipt"] != null);
        }

        [Fact]
        public void PurchaseIsPaidWithBothReceipts()
        {
            start("VF-PURCHASE");
            JObject job = pay("VF-PURCHASE", "19.99");

            // Verifone reports 101 and then 102, while the Baxi purchase test checks only the
            // first status.
            Assert.Equal(new[] { 101, 102 }, job["reported_terminal_statuses"].Take(2).Select(s => (int)s));
            Assert.Contains("SUMMA 19,99 EUR", (string)job["payer_receipt"]);
            Assert.Contains("KAUPPIAAN KAPPALE", (string)job["payee_receipt"]);
            // Here the transaction id is in the payer receipt, whereas the Baxi test finds it in
            // the payee receipt.
            Assert.Contains("TAPAHTUMA " + (string)job["terminal_transaction_id"], (string)job["payer_receipt"]);
            // card_type is stored as the enum name here, not the number Baxi stores.
            Assert.Equal("BankCard", (string)job["card_type"]);
            TestEnvironment.WaitUntil(() => env.Logged("VF-PURCHASE", "FULL COMMUNICATION HISTORY"));
        }

        [Fact]
        public void RefundOfAPaidPurchaseIsStored()
        {
            start("VF-REFUND");
            JObject paid = pay("VF-REFUND", "19.99");

            int refund = env.AddJob("{ \"refund_of\": " + paid["card_payment_id"] + " }");
            JObject job = env.WaitForJob(refund, j => (int)j["card_payment_status"] == (int)Globals.Status.Refunded);
            Assert.Equal((int)Globals.TransactionBackendStatusCodes.RefundCompleted, (int)job["terminal_status"]);
            Assert.Contains("PALAUTUS", (string)job["refund_payee_receipt"]);
            // The refund gets its own terminal transaction id, separate from the purchase's.
            Assert.NotEqual((string)paid["terminal_transaction_id"], (string)job["refund_terminal_transaction_id"]);
        }

        [Fact]
        public void CancelFromTheBackendAbortsThePurchaseOnTheTerminal()
        {
            // A 1500 pause keeps the purchase running on the terminal long enough for the cancel
            // to arrive during it.
            start("VF-CANCEL", 1500);
            int id = env.AddJob("{ \"terminal\": \"VF-CANCEL\", \"amount\": 5.00 }");
            env.WaitForJob(id, j => (bool)j["received"]);
            env.Backend.Cancel(id);

            TestEnvironment.WaitUntil(() => env.Logged("VF-CANCEL", "Command TerminalNewTransaction failed"));
            // A condition that is always true just returns the latest snapshot of the job.
            Assert.Null(env.WaitForJob(id, j => true)["payer_receipt"]);
        }

        [Fact]
        public void ZeroAmountIsReportedAborted()
        {
            start("VF-ZERO");
            int id = env.AddJob("{ \"terminal\": \"VF-ZERO\", \"amount\": 0.00 }");
            env.WaitForJob(id, j => (int)j["card_payment_status"] == (int)Globals.Status.Aborted);
        }

        [Fact]
        public void HealthFindsASilentTerminalAndFindsItAgain()
        {
            start("VF-HEALTH");
            TestEnvironment.WaitUntil(() => env.Backend.Terminals["VF-HEALTH"] != null);
            Assert.True((bool)env.Backend.Terminals["VF-HEALTH"]["terminal_connected"]);

            line.Terminal.Stop();
            TestEnvironment.WaitUntil(() => env.Logged("VF-HEALTH", "Unable to communicate with the card terminal"), 60);
            line.StartTerminal(300);
            TestEnvironment.WaitUntil(() => env.Logged("VF-HEALTH", "Serial port reconnected"), 60);
        }
    }
}
