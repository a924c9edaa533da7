/*
 * Serial command that asks the card terminal to abort its current operation. toSerial builds a
 * fixed five-byte frame and starts the base timeout. handleResponseData acknowledges the
 * terminal's reply frame and sets the finished flag to tell the caller whether the interrupted
 * operation is done.
 */
using System;
using SolneNix;

namespace SolneNix.VerifoneTerminalOperations
{
    class TerminalAbort : TerminalSerialCommand
    {
        /// <summary>
        /// When false, a reply never marks the response finished, even if the terminal confirms the
        /// abort.
        /// </summary>
        private bool finishOperationAfterAbort = true;
        public TerminalAbort()
        {

        }
        public TerminalAbort(bool finishAfterAbort)
        {
            finishOperationAfterAbort = finishAfterAbort;
        }
        /// <summary>
        ///     Handle the data returned from the Card terminal ( PaymentServer.cs's read() method ),
        ///     this checks the data sent from card terminal and returns instructions what to do next
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public override TerminalCommandResponse handleResponseData(byte[] data)
        {
            refresh();
            // A lone ACK only confirms receipt of the abort frame, and null tells the caller there
            // is nothing to answer yet.
            if (data.Length == 1)
            {
                if (data[0] == Bytes.ACK)
                {
                    return null;
                }
            }

            if (data.Length < 3)
            {
                // Not a whole frame: wait for the reply
                return null;
            }

            // The payload drops STX at the start and the ETX and LRC bytes at the end, so a
            // five-byte reply gives a two-byte payload.
            byte[] payload = new byte[data.Length - 3];
            // 1 first byte is STX, last 3 bytes are ETX, <LRC>

            Buffer.BlockCopy(data, 1, payload, 0, data.Length - 3);
            TerminalCommandResponse response = new TerminalCommandResponse();

            Logger.debug("Abort response " + BitConverter.ToString(payload) + " " + Utils.bytesToString(payload));

            if (payload.Length >= 3)
            {
                if (Utils.byteToString(payload[2]) == "1" && finishOperationAfterAbort)
                {
                    response.finished = true;
                }
                else
                {
                    response.finished = false;
                }
            }

            response.updateBackend = false;
            response.replyData = new byte[] { Bytes.ACK };
            // onFinished fires with success for every full reply frame, whatever the finished flag
            // says.
            finished(true);
            return response;
        }

        override public Byte[] toSerial()
        {
            start();
            // 7 = abort transaction
            byte[] payload = new byte[3] {
                Utils.stringToByte("7"),
                Utils.stringToByte("2"),
                Bytes.ETX
            };

            // The LRC covers the two command characters and ETX but not STX, which gives the frame
            // STX, '7', '2', ETX, LRC.
            Byte lrc = Utils.calculateLRC(payload);

            Byte[] frame = new Byte[payload.Length + 2];
            payload.CopyTo(frame, 1);
            frame[0] = Bytes.STX;
            frame[frame.Length - 1] = lrc;

            return frame;
        }

        override public String ToString()
        {
            return "Current operation abort requested";
        }

        public override TerminalCommandResponse getOperationFailedResponse()
        {
            TerminalCommandResponse response = new TerminalCommandResponse();

            response.finished = false;
            // Unlike a failed sale, the backend is not flagged for update here, because
            // updateBackend keeps its default false.
            response.transactionState = Globals.TransactionBackendStatusCodes.ErrorCommunicatingControllerAborted;
            response.state = Globals.Status.Aborted;

            return response;
        }
    }
}
