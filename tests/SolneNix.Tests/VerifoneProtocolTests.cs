using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using SolneNix.StatusMonitor;
using SolneNix.VerifoneOperationResponses;
using SolneNix.VerifoneTerminalOperations;
using Xunit;
using Codes = SolneNix.Globals.TransactionBackendStatusCodes;

namespace SolneNix.Tests
{
    // The rules the Verifone jobs rest on: framing, LRC and retries, phase and result codes, completions
    [Collection("SolneNix")]
    public class VerifoneProtocolTests
    {
        private readonly TestEnvironment env;

        public VerifoneProtocolTests(TestEnvironment env)
        {
            this.env = env;
        }

        /// <summary>
        /// A frame is STX, then the payload, an optional ETB, ETX, and the LRC of everything after
        /// STX through ETX. XOR with 0x55 always changes the LRC.
        /// </summary>
        private static byte[] frame(string payload, bool morePartsFollow = false, bool wrongLrc = false)
        {
            List<byte> body = Encoding.ASCII.GetBytes(payload).ToList();
            if (morePartsFollow)
            {
                body.Add(Bytes.ETB);
            }
            body.Add(Bytes.ETX);
            byte lrc = (byte)(Utils.calculateLRC(body.ToArray()) ^ (wrongLrc ? 0x55 : 0));
            return new[] { Bytes.STX }.Concat(body).Concat(new[] { lrc }).ToArray();
        }

        private static string phase(char phaseCode, string resultCode, string extraInfo = "")
        {
            // The phase message is "2", the phase code, a 4-character result code, extra info
            // padded to 20, and 6 spaces, 32 characters in all.
            return "2" + phaseCode + resultCode + extraInfo.PadRight(20) + "      ";
        }

        private static string completion(int printPayeeReceipt, string receipts)
        {
            // Fixed-width fields that fromSerial reads by position. 12345, the 1999 amount and the
            // date are the values the completion test asserts. The single digit printPayeeReceipt
            // decides whether the second receipt is kept.
            return "4010001" + "************1234".PadRight(19) + "A0000000031010".PadRight(32) + "0123456789ABCDEF" + "0000000000" + "E800"
                + "12345" + "261210120000" + "261210120000" + "0001999" + "978" + "STANDIN01" + printPayeeReceipt + "0" + receipts;
        }

        private static byte[] readFrame(SerialPort port)
        {
            List<byte> data = new List<byte>();
            // The loop stops when the second-to-last byte read is ETX, that is, one LRC byte after
            // ETX.
            while (data.Count < 2 || data[data.Count - 2] != Bytes.ETX)
            {
                data.Add((byte)port.ReadByte());
            }
            return data.ToArray();
        }

        [Fact]
        public void RejectedFrameIsResentAndAFrameWithAWrongLrcIsAnsweredWithNak()
        {
            using (PtyPair line = new PtyPair())
            using (SerialPort terminalEnd = new SerialPort(line.TerminalEnd, 19200))
            {
                // A missing reply fails after 5 seconds instead of hanging the test.
                terminalEnd.ReadTimeout = 5000;
                terminalEnd.Open();
                Config config = new Config { TerminalId = "VF-LRC", Key = TestEnvironment.Key, Port0 = line.ProgramEnd };
                SystemConfig sysConfig = new SystemConfig { APIAddress = env.Url("/api/") };
                VerifoneTerminal terminal = new VerifoneTerminal(new ApiConnection(config, sysConfig), config, sysConfig, new DummyStatusMonitor());
                terminal.startTransaction(1999, 0);

                byte[] request = readFrame(terminalEnd);
                // "10" is followed by the amount as seven digits: 1999 becomes "0001999".
                Assert.Equal("10" + "0001999", Encoding.ASCII.GetString(request, 1, 9));
                // The LRC covers the bytes between STX and the LRC, ETX included.
                Assert.Equal(Utils.calculateLRC(request.Skip(1).Take(request.Length - 2).ToArray()), request.Last());

                // A NAK must bring back the same frame, byte for byte.
                terminalEnd.Write(new[] { Bytes.NAK }, 0, 1);
                Assert.Equal(request, readFrame(terminalEnd));
                terminalEnd.Write(new[] { Bytes.ACK }, 0, 1);

                // A stray byte before an ACK is no frame either
                terminalEnd.Write(new[] { (byte)'x', Bytes.ACK }, 0, 2);
                // Anything other than a lone ACK is answered with NAK.
                Assert.Equal(Bytes.NAK, terminalEnd.ReadByte());

                byte[] phaseA = frame(phase('A', "0000", "12345"));
                byte[] corrupted = frame(phase('A', "0000", "12345"), wrongLrc: true);
                terminalEnd.Write(corrupted, 0, corrupted.Length);
                Assert.Equal(Bytes.NAK, terminalEnd.ReadByte());
                terminalEnd.Write(phaseA, 0, phaseA.Length);
                Assert.Equal(Bytes.ACK, terminalEnd.ReadByte());
                terminal.stopTerminal();
            }
        }

        [Fact]
        public void PhaseAndResultCodesDecideTheBackendStatus()
        {
            TerminalNewTransaction purchase = new TerminalNewTransaction(1999, "", DateTime.Now, 7);
            purchase.timeout = 120000; // a response timeout, and no start timeout
            // An ACK alone moves the purchase to WaitingForTransactionId.
            Assert.Equal(Codes.WaitingForTransactionId, purchase.handleResponseData(new[] { Bytes.ACK }).transactionState);

            // Phase A with 0000 carries the terminal transaction id in its extra info. It is ACKed
            // but does not finish the purchase.
            TerminalCommandResponse response = purchase.handleResponseData(frame(phase('A', "0000", "12345")));
            Assert.Equal("12345", purchase.getTerminalTransactionId());
            Assert.False(response.finished);
            Assert.Equal(new[] { Bytes.ACK }, response.replyData);
            Assert.Equal(Codes.WaitingForPin, purchase.handleResponseData(frame(phase('7', "0000"))).transactionState);

            // The result code decides the outcome: phase A with 1010 finishes as Aborted.
            response = purchase.handleResponseData(frame(phase('A', "1010")));
            Assert.True(response.finished);
            Assert.Equal(Globals.Status.Aborted, response.state);

            // 2004 asks for an abort and finishes. 2006 asks for an abort but keeps waiting.
            response = purchase.handleResponseData(frame(phase('7', "2004")));
            Assert.True(response.sendAbort && response.finished);
            Assert.Equal(Codes.ErrorInterruptedStopKeyPressed, response.transactionState);
            response = purchase.handleResponseData(frame(phase('1', "2006")));
            Assert.True(response.sendAbort && !response.finished);

            Assert.Equal(Codes.AuthorisationDeclined, Globals.GetResultForResultCode("9123").BackendStatus);
            Assert.Equal(Codes.ErrorUnknownTerminalAborted, Globals.GetResultForResultCode("7777").BackendStatus);
        }

        [Fact]
        public void AbortWaitsForAWholeReplyFrame()
        {
            // Partial bytes give no response yet, so the caller keeps reading.
            Assert.Null(new TerminalAbort().handleResponseData(new[] { (byte)'x', Bytes.ACK }));
        }

        [Fact]
        public void CompletionIsParsedWithAndWithoutThePayeeReceipt()
        {
            // Each receipt ends with RS.
            string receipts = "ASIAKAS" + (char)Bytes.RS + "KAUPPIAS" + (char)Bytes.RS;
            TransactionCompletion both = TransactionCompletion.fromSerial(Encoding.ASCII.GetBytes(completion(1, receipts)));
            Assert.Equal(12345, both.TransactionID);
            Assert.Equal(1999, both.Amount);
            Assert.Equal("261210120000", both.DateAndTime);
            Assert.Equal(Globals.CardType.BankCard, both.PaymentMethod);
            Assert.Equal("ASIAKAS", both.PayerReceipt);
            Assert.Equal("KAUPPIAS", both.PayeeReceipt);

            // With printPayeeReceipt 0, the second receipt text is dropped and PayeeReceipt stays
            // null.
            TransactionCompletion payerOnly = TransactionCompletion.fromSerial(Encoding.ASCII.GetBytes(completion(0, receipts)));
            Assert.Equal("ASIAKAS", payerOnly.PayerReceipt);
            Assert.Null(payerOnly.PayeeReceipt);
        }

        [Fact]
        public void MultipartCompletionIsJoinedBeforeItIsRead()
        {
            string message = completion(1, "ASIAKAS" + (char)Bytes.RS + "KAUPPIAS" + (char)Bytes.RS);
            TerminalNewTransaction purchase = new TerminalNewTransaction(1999, "", DateTime.Now, 7);

            // A part ending in ETB is ACKed without finishing or parsing. Only the last part
            // completes the joined message.
            TerminalCommandResponse first = purchase.handleResponseData(frame(message.Substring(0, 100), morePartsFollow: true));
            Assert.False(first.finished);
            Assert.Null(first.transactionCompletion);
            Assert.Equal(new[] { Bytes.ACK }, first.replyData);

            TerminalCommandResponse last = purchase.handleResponseData(frame(message.Substring(100)));
            Assert.True(last.finished);
            Assert.Equal(Globals.Status.Paid, last.state);
            Assert.Equal("KAUPPIAS", last.transactionCompletion.PayeeReceipt);
        }
    }
}
