// STAND-IN for a Verifone card terminal on a serial line. It sits on the far end of a
// pseudo-terminal pair (made by socat) and speaks the framing the program's TerminalSerialPort
// and TerminalXxx commands use: STX payload ETX LRC, answered with ACK or NAK, ENQ answered with ACK.
// Purchases ('1', type '0') and refunds ('1', type '3') report their phases ('2') and end in a
// completion ('4') built from the request; an abort ('7') ends a running purchase.
// Run it with the pty shim preloaded (stubs/ptyshim), since Mono's SerialPort needs it on a pty.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolneNixVerifoneStandIn
{
    public class VerifoneStandIn
    {
        public const byte STX = 0x02, ETX = 0x03, ENQ = 0x05, ACK = 0x06, NAK = 0x15, ETB = 0x17, RS = 0x1E;
        private const int MaxFramePayload = 200;

        private readonly SerialPort port;
        private readonly int pause;
        private readonly object sendLock = new object();
        private readonly AutoResetEvent answered = new AutoResetEvent(false);
        private bool lastAnswerAck;
        private bool running;
        private volatile bool operationRunning;
        private volatile bool abortRequested;

        // Approved purchases: transaction id -> refunded
        private readonly Dictionary<int, bool> approved = new Dictionary<int, bool>();
        private int nextTransactionId = 10000 + new Random().Next(0, 80000);

        public VerifoneStandIn(string portName, int pause)
        {
            port = new SerialPort(portName, 19200, Parity.None, 8, StopBits.One);
            port.ReadTimeout = 200;
            this.pause = pause;
        }

        public void Start()
        {
            port.Open();
            running = true;
            new Thread(readLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            running = false;
            abortRequested = true;
            Thread.Sleep(300);
            port.Close();
        }

        public static byte Lrc(IEnumerable<byte> bytes)
        {
            return bytes.Aggregate((byte)0, (x, y) => (byte)(x ^ y));
        }

        private void readLoop()
        {
            List<byte> frame = null;
            bool expectLrc = false;
            while (running)
            {
                int b;
                try
                {
                    b = port.ReadByte();
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    return;
                }

                if (expectLrc)
                {
                    expectLrc = false;
                    bool valid = Lrc(frame) == (byte)b;
                    port.Write(new[] { valid ? ACK : NAK }, 0, 1);
                    if (valid)
                    {
                        byte[] payload = frame.Take(frame.Count - 1).ToArray();
                        Task.Run(() => dispatch(payload));
                    }
                    else
                    {
                        Console.WriteLine("Frame with a wrong LRC: NAK");
                    }
                    frame = null;
                }
                else if (frame != null)
                {
                    frame.Add((byte)b);
                    expectLrc = b == ETX;
                }
                else if (b == STX)
                {
                    frame = new List<byte>();
                }
                else if (b == ENQ)
                {
                    port.Write(new[] { ACK }, 0, 1);
                }
                else if (b == ACK || b == NAK)
                {
                    lastAnswerAck = b == ACK;
                    answered.Set();
                }
            }
        }

        private void dispatch(byte[] payload)
        {
            string text = Encoding.ASCII.GetString(payload);
            if (text.StartsWith("7"))
            {
                Console.WriteLine("Abort requested");
                if (operationRunning)
                {
                    abortRequested = true;
                }
                else
                {
                    sendFrame("720");
                }
            }
            else if (text.StartsWith("1") && payload.Length >= 43)
            {
                long amount = long.Parse(text.Substring(2, 7));
                int transactionId = int.Parse(text.Substring(16, 5));
                Console.WriteLine("Transaction type " + text[1] + ", amount " + amount + ", transaction id " + transactionId);
                operationRunning = true;
                abortRequested = false;
                try
                {
                    if (text[1] == '3')
                    {
                        refund(amount, transactionId);
                    }
                    else
                    {
                        purchase(amount);
                    }
                }
                finally
                {
                    operationRunning = false;
                }
            }
        }

        private void purchase(long amount)
        {
            if (amount <= 0)
            {
                sendPhase('A', "1010", "");
                return;
            }

            int id = Interlocked.Increment(ref nextTransactionId);
            // In this stub a purchase is approved after timed phases alone, with no card
            // presented, unlike a real card terminal, which waits for the customer's card and the
            // authorisation answer before completing.
            foreach (char phase in new[] { 'A', '0', '7', '8' })
            {
                sendPhase(phase, "0000", phase == 'A' ? id.ToString() : "");
                if (waitOrAbort())
                {
                    sendFrame("721");
                    Console.WriteLine("Purchase " + id + " aborted");
                    return;
                }
            }
            lock (approved)
            {
                approved[id] = false;
            }
            sendCompletion('0', id, amount);
        }

        private void refund(long amount, int originalId)
        {
            bool refunded;
            bool known;
            lock (approved)
            {
                known = approved.TryGetValue(originalId, out refunded);
                if (known && !refunded)
                {
                    approved[originalId] = true;
                }
            }
            if (!known || refunded)
            {
                sendPhase('A', known ? "1009" : "1008", "");
                return;
            }

            int id = Interlocked.Increment(ref nextTransactionId);
            sendPhase('A', "0000", id.ToString());
            waitOrAbort();
            sendCompletion('3', id, amount);
        }

        private bool waitOrAbort()
        {
            for (int waited = 0; waited < pause; waited += 50)
            {
                Thread.Sleep(50);
                if (abortRequested)
                {
                    return true;
                }
            }
            return false;
        }

        private void sendPhase(char phase, string resultCode, string extraInfo)
        {
            sendFrame("2" + phase + resultCode + extraInfo.PadRight(20) + "    " + "  ");
        }

        private void sendCompletion(char type, int id, long amount)
        {
            string time = DateTime.Now.ToString("yyMMddHHmmss");
            string operation = type == '3' ? "PALAUTUS" : "OSTO";
            string receipt = operation + "\n" + "SUMMA " + (amount / 100) + "," + (amount % 100).ToString("00") + " EUR\n" + "TAPAHTUMA " + id + "\n" + time + "\n";
            string completion = "4" + type + "1" + "D" + "0" + "01"
                + "************1234".PadRight(19) + "A0000000031010".PadRight(32) + "0123456789ABCDEF" + "0000000000" + "E800"
                + id.ToString("00000") + time + time + amount.ToString().PadLeft(7, '0') + "978" + "STANDIN01" + "1" + "0"
                + "ASIAKKAAN KAPPALE\n" + receipt + (char)RS + "KAUPPIAAN KAPPALE\n" + receipt + (char)RS;
            sendFrame(completion);
            Console.WriteLine((type == '3' ? "Refund " : "Purchase ") + id + " approved");
        }

        // Sends a message, in parts of at most MaxFramePayload bytes, each waiting for its ACK
        private void sendFrame(string message)
        {
            byte[] data = Encoding.ASCII.GetBytes(message);
            lock (sendLock)
            {
                for (int start = 0; start < data.Length; start += MaxFramePayload)
                {
                    bool last = start + MaxFramePayload >= data.Length;
                    List<byte> body = data.Skip(start).Take(MaxFramePayload).ToList();
                    if (!last)
                    {
                        body.Add(ETB);
                    }
                    body.Add(ETX);
                    List<byte> frame = new List<byte> { STX };
                    frame.AddRange(body);
                    frame.Add(Lrc(body));

                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        answered.Reset();
                        port.Write(frame.ToArray(), 0, frame.Count);
                        if (answered.WaitOne(2000) && lastAnswerAck)
                        {
                            break;
                        }
                    }
                }
            }
        }
    }

    public class Program
    {
        public static void Main(string[] args)
        {
            string portName = args.Length > 0 ? args[0] : "/tmp/solnenix-verifone-terminal";
            int pause = args.Length > 1 ? int.Parse(args[1]) : 1000;
            VerifoneStandIn terminal = new VerifoneStandIn(portName, pause);
            terminal.Start();
            Console.WriteLine("Verifone terminal stand-in on " + portName);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
