using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace SolneNix.VerifoneTerminalOperations
{
    /// <summary>
    /// When multipartExpectingMoreData is true, payload is null.
    /// </summary>
    public class MessagePayload
    {
        public byte[] payload;
        public bool multipart;
        public bool multipartExpectingMoreData;
    }

    /// <summary>
    /// Base for terminal commands. One timer covers the wait for the first response (startTimeout)
    /// and the waits between later responses (timeout), both in milliseconds.
    /// </summary>
    public abstract class TerminalSerialCommand
    {
        protected byte command;
        public int retryCount = 0;
        public int paymentDatabaseId = 0;

        private Timer timeoutTimer;
        public Int64 timeout;
        public Int64 startTimeout;

        public event EventHandler onFinished;
        public event EventHandler onTimeout;

        /// <summary>
        /// Holds the payloads of the parts received so far. It is empty when no multipart message
        /// is pending.
        /// </summary>
        protected byte[] multipartMessageBuffer = new byte[] { };

        public abstract TerminalCommandResponse getOperationFailedResponse();

        public class OnFinished : EventArgs
        {
            public bool success;
        }

        /// <summary>
        ///     Returns a byte array, which contains the data this object represents,
        ///     according to Verifone's specs.
        /// </summary>
        /// <returns> Byte array of serialized form. </returns>
        public virtual byte[] toSerial()
        {
            // The timeout only runs if toSerial or an override calls start().
            start();
            return new byte[] { };
        }

        public virtual TerminalCommandResponse handleResponseData(byte[] data)
        {
            refresh();

            // Default, do nothing.
            return null;
        }

        protected void start()
        {
            // First start should start the timeout & set it to timeout on the set time
            if (startTimeout > 0 && timeoutTimer == null)
            {
                this.timeoutTimer = new Timer(startTimeout);
                // Elapsed is raised on a thread-pool thread, so onTimeout handlers run off the
                // caller's thread.
                this.timeoutTimer.Elapsed += (sender, e) => {
                    if (this.onTimeout != null)
                    {
                        this.onTimeout(this, new EventArgs());
                    }

                    // System.Timers.Timer repeats by default. Disposing it here makes it fire
                    // once, and refresh() then finds no timer to restart.
                    stopTimeout();
                };

                this.timeoutTimer.Start();
            }
        }

        protected void refresh()
        {
            if (this.timeoutTimer != null)
            {
                this.timeoutTimer.Stop();
            }

            // If we don't have a transaction specific timeout override set
            // (as in transactions which can go on for a while between response messages),
            // we don't re-start the timeout
            // Nor once it has fired or when it never started
            if (timeout > 0 && this.timeoutTimer != null)
            {
                // With startTimeout 5000 and timeout 60000, the first response has 5 s to arrive
                // and each later one 60 s.
                this.timeoutTimer.Interval = timeout;
                this.timeoutTimer.Start();
            }
            else
            {
                stopTimeout();
            }       
        }

        /// <summary>
        /// Once the field is null, start() can create a new timer.
        /// </summary>
        protected void stopTimeout()
        {
            if (this.timeoutTimer != null)
            {
                this.timeoutTimer.Stop();
                this.timeoutTimer.Dispose();
                this.timeoutTimer = null;
            }
        }

        public void finished(bool success)
        {
            stopTimeout();

            if (this.onFinished != null)
            {
                this.onFinished(this, new OnFinished { success = success });
            }
        }
        
        protected MessagePayload extractPayload(byte[] data)
        {
            // Check for multi-part message from the card terminal server
            bool multipart = false;

            // A part followed by more parts ends ETB, ETX, LRC. A single or last part ends ETX,
            // LRC.
            if (data[data.Length - 3] == Bytes.ETB)
            {
                multipart = true;
            }

            // Both cases drop the leading STX. A 10-byte part frame gives 6 payload bytes, and a
            // 10-byte single frame gives 7.
            int dataHeaderLength = data[data.Length - 3] == Bytes.ETB ? 4 : 3; // multipart?
            byte[] payloadBytes = new byte[data.Length - dataHeaderLength];

            // 1 first byte is STX, last 3 bytes are ETX, <LRC>
            Buffer.BlockCopy(data, 1, payloadBytes, 0, data.Length - dataHeaderLength);

            MessagePayload messagePayload = new MessagePayload();

            // A last part arriving with the buffer non-empty is appended, and the whole joined
            // message is returned. The buffer is then emptied so the next message starts fresh.
            if (multipart || this.multipartMessageBuffer.Length > 0)
            {
                byte[] newMultipartMessageBuffer = new byte[this.multipartMessageBuffer.Length + payloadBytes.Length];

                this.multipartMessageBuffer.CopyTo(newMultipartMessageBuffer, 0);
                payloadBytes.CopyTo(newMultipartMessageBuffer, this.multipartMessageBuffer.Length);
                this.multipartMessageBuffer = newMultipartMessageBuffer;

                if (multipart)
                {
                    // More data is coming, return early with only the extracted multipart state
                    return new MessagePayload { multipart = true, multipartExpectingMoreData = true };
                } else {
                    payloadBytes = this.multipartMessageBuffer;
                    this.multipartMessageBuffer = new byte[] { };
                    messagePayload.multipart = true;
                }
            }

            messagePayload.payload = payloadBytes;

            return messagePayload;
        }
    }
}
