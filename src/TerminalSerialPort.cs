/*
 * Wraps a serial port to a payment terminal. The constructor sets up the port from config, and
 * open starts a background thread that reads one byte at a time into a buffer. Single ACK or NAK
 * bytes and complete frames are reported through onData and onFail. A frame counts as complete
 * when its second-to-last byte is ETX or its last byte is ACK, and it is passed on only if its LRC
 * checks out. Read and write errors raise onFail with communicationError set, and after 50
 * consecutive read exceptions the thread closes the port and exits.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SolneNix
{
    class TerminalSerialPort
    {
        private SerialPort port;
        public event EventHandler onData;
        public event EventHandler onFail;
        /// <summary>
        /// Used only by the read thread; write never touches it.
        /// </summary>
        private List<Byte> buffer = new List<byte>();
        private Boolean running;
        private Thread readThread;

        /// <summary>
        /// Counts consecutive non-timeout read exceptions; it resets on every successful
        /// BytesToRead, and timeouts do not add to it.
        /// </summary>
        private long readFailCounter = 0;
        private const long READ_FAILS_UNTIL_ABORT = 50;


        public TerminalSerialPort(Config config)
        {

            port = new SerialPort();
            port.PortName = config.Port0;
            port.BaudRate = config.Port0BaudRate;
            port.DataBits = config.Port0DataBits;

            Parity par = Parity.None;
            // When parsing fails, TryParse sets the out value to its default, which for Parity is
            // None, the same as the starting value.
            Enum.TryParse<Parity>(config.Port0Parity, out par);
            port.Parity = par;

            //StopBits None = 0,One = 1,Two = 2,OnePointFive = 3
            StopBits stopbits = StopBits.One;
            // Here the parse-failure default would be StopBits.None, which SerialPort rejects, so
            // the value is reset to One.
            if (!Enum.TryParse<StopBits>(config.Port0StopBits, out stopbits))
            {
                stopbits = StopBits.One;
            }
            port.StopBits = stopbits;

            // Set the read/write timeouts
            port.ReadTimeout = 120;
            port.WriteTimeout = 120;

        }

        /// <summary>
        /// The thread object is created before the port opens, but it is started only after Open
        /// succeeds. A failed open is logged, not thrown, and leaves no read thread running;
        /// opening a port that is already open throws.
        /// </summary>
        public void open()
        {

            if (port == null)
            {
                throw new System.NullReferenceException("The serial port has not been initialised");
            }

            if (!port.IsOpen)
            {
                try
                {
                    readThread = new Thread(readPort);
                    port.Open();
                    // Set before the thread starts so that its loop does not exit at once.
                    running = true;
                    readThread.Start();
                }
                catch (Exception e)
                {
                    Logger.error("Could not open serial port " + port.PortName);
                    Logger.debug(e.ToString());
                }
            }
            else
            {
                throw new System.Exception("The serial port is already open");
            }

        }

        /// <summary>
        /// The read thread calls this with join false, because a thread joining itself would block
        /// forever; other callers wait for the read loop to end.
        /// </summary>
        public void close(bool join = true)
        {
            if (port.IsOpen)
            {
                running = false;
                port.Close();
                if(join)
                {
                    readThread.Join();
                }
            }
        }

        /// <summary>
        /// A write to a closed port tries to reopen it, but onFail is still raised in every failure
        /// path and the data is not resent here.
        /// </summary>
        public void write(byte[] dataBuffer)
        {
            try
            {
                port.Write(dataBuffer, 0, dataBuffer.Length);
            }
            catch (InvalidOperationException e)
            {
                if(!port.IsOpen)
                {
                    Logger.error("Could not write to serial port " + port.PortName + ". The port is not open. Trying to open the port...");
                    open();
                }
                else
                {
                    Logger.error("Could not write to serial port " + port.PortName + Environment.NewLine + e.ToString());
                }
                onFail?.Invoke(this, new OnFail()
                {
                    terminalReject = false,
                    communicationError = true
                });
            }
            catch (Exception e)
            {
                Logger.error("Could not write to serial port " + port.PortName + Environment.NewLine + e.ToString());
                onFail?.Invoke(this, new OnFail()
                {
                    terminalReject = false,
                    communicationError = true
                });
            }
        }
        private void readPort()
        {
            while(running)
            {
                // After 50 straight failures the port is closed from this thread without joining,
                // and the loop ends.
                if(readFailCounter >= READ_FAILS_UNTIL_ABORT)
                {
                    readFailCounter = 0;
                    close(false);
                    return;
                }

                try
                {

                    int numOfBytesToRead = port.BytesToRead;
                    readFailCounter = 0;

                    if (numOfBytesToRead > 0)
                    {
                        // Only one byte is read per pass, so the frame checks below run after
                        // every byte; when nothing is waiting, the loop sleeps 50 ms.
                        byte[] readByte = new byte[1];

                        port.Read(readByte, 0, 1);
                        buffer.AddRange(readByte);

                    }
                    else
                    {
                        Thread.Sleep(50);
                    }


                    // A lone ACK or NAK is recognised only as the first byte in the buffer, before
                    // any frame data has been collected.
                    if (buffer.Count == 1 && buffer[0] == Bytes.NAK)
                    {
                        // We got a NAK reply from the terminal
                        onFail?.Invoke(this, new OnFail()
                        {
                            terminalReject = true
                        });
                        buffer.Clear();

                    }
                    else if (buffer.Count == 1 && buffer[0] == Bytes.ACK)
                    {
                        // We got a ACK reply from the terminal
                        onData?.Invoke(this, new OnData()
                        {
                            data = buffer.ToArray()
                        });
                        buffer.Clear();
                    }
                    else if (buffer.Count >= 2)
                    {
                        // For example, STX, two data bytes, ETX and then the LRC byte end with ETX
                        // in the second-to-last position, so the buffer is checked and then
                        // cleared either way.
                        if (buffer[buffer.Count - 2] == Bytes.ETX || buffer[buffer.Count - 1] == Bytes.ACK)
                        {

                            // Data received from terminal
                            // Confirm the checksum to see that we can actually use this data
                            if (!verifyReadBufferChecksum(buffer.ToArray()))
                            {
                                // Checksum does not match
                                onFail?.Invoke(this, new OnFail()
                                {
                                    terminalReject = false
                                });
                                buffer.Clear();
                            }
                            else
                            {
                                // Checksum matches
                                onData?.Invoke(this, new OnData()
                                {
                                    data = buffer.ToArray()
                                });
                                buffer.Clear();
                            }
                        }
                    }
                    
                }
                catch (TimeoutException e)
                {
                    Logger.error("Timeout on " + port.PortName + Environment.NewLine + e.ToString());
                    onFail?.Invoke(this, new OnFail()
                    {
                        terminalReject = false,
                        communicationError = true
                    });
                    buffer.Clear();
                }
                catch (Exception e)
                {
                    // Some other error
                    Logger.error("Unable to read " + port.PortName + Environment.NewLine + e.ToString());
                    onFail?.Invoke(this, new OnFail()
                    {
                        terminalReject = false,
                        communicationError = true
                    });
                    readFailCounter++;
                    buffer.Clear();
                }
            }
        }

        /// <summary>
        /// The checked payload runs from index 1 up to and including ETX, leaving out the first
        /// byte and the final LRC. For example, for [STX, 0x41, ETX, LRC] the payload is [0x41,
        /// 0x03], and its XOR is 0x42.
        /// </summary>
        private bool verifyReadBufferChecksum(byte[] input)
        {

            // We need a minimum of 2 bytes after the STX to include the ETX + LRC
            // Verifies the checksum.
            if (input.Length < 3)
            {
                // Buffer is too short so we'll just re-try
                // Can not verify any checksum
                return false;
            }

            // The checksum is everything between starting after STX and the ETX character
            byte[] payload = Utils.bytesFromRange(input, 1, input.Length - 2);

            // Grab the given checksum, which is last
            Byte checkSumReceived = input[input.Length - 1];
            // Calculate the check sum of the payload
            Byte checkSum = Utils.calculateLRC(payload);

            // Grab checksums from the terminal
            if (checkSumReceived == checkSum)
            {
                // Checksum is valid. This is can be trustworthy!
                return true;
            }

            // Logged as hex pairs through BitConverter; for example, 0x42 appears as 42.
            Logger.warning("LRC mismatch. Expected " + BitConverter.ToString(new byte[] { checkSumReceived })
                           + ", got " + BitConverter.ToString(new byte[] { checkSum }));
            // Checksum does not match,
            return false;
        }
    }

    /// <summary>
    /// Carries a copy of the buffer, made before the buffer is cleared.
    /// </summary>
    public class OnData : EventArgs
    {
        public Byte[] data;
    }

    /// <summary>
    /// terminalReject is true for a NAK; communicationError is true for I/O errors and timeouts;
    /// both are false for a checksum mismatch.
    /// </summary>
    public class OnFail : EventArgs
    {
        public Boolean terminalReject;
        public Boolean communicationError;
    }

    /// <summary>
    /// Single-byte ASCII control codes used to frame and answer terminal messages.
    /// </summary>
    public class Bytes
    {
        public static byte ENQ = 0x05;
        public static byte ACK = 0x06;
        public static byte NAK = 0x15;
        public static byte STX = 0x02;
        public static byte ETX = 0x03;
        public static byte ETB = 0x17; // Ilmoitusviesti
        public static byte LF = 0x0A;  // Ilmoitusviesti
        public static byte RS = 0x1E;  // Vastausviesti

    }
}
