using System;
using SolneNix;

namespace SolneNix.VerifoneTerminalOperations
{
    public class TerminalTest : TerminalSerialCommand
    {
        private byte[] responseBuffer;
        public TerminalTest()
        {
            // ENQ is sent as the probe; a reachable terminal is expected to reply with ACK.
            this.command = Bytes.ENQ;
        }

        /// <summary>
        ///     Serializes the TerminalTest object, using ENQ as data payload.
        ///     This is used to test connectivity to the card terminal.
        /// </summary>
        /// <returns></returns>
        public override byte[] toSerial()
        {
            start();
            // The whole payload is the single ENQ byte, with no framing.
            return new byte[] { command };
        }

        public override TerminalCommandResponse getOperationFailedResponse()
        {
            // The test isn't completed, but backend doesn't need update if the operation fails.
            TerminalCommandResponse response = new TerminalCommandResponse();

            response.finished = false;
            response.updateBackend = false;

            return response;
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
            responseBuffer = data;
            TerminalCommandResponse response = new TerminalCommandResponse();
            // The test finishes on any reply, but counts as failed unless the ACK check below
            // passes.
            response.finished = true;
            response.successful = false;

            // Null or empty data fails the test; only the first byte is checked and any further
            // bytes are ignored.
            if (responseBuffer != null && responseBuffer.Length != 0 && responseBuffer[0] == Bytes.ACK)
            {
                response.successful = true;
                response.updateBackend = false;
            }

            return response;
        }
        override public String ToString()
        {
            return "Testing connection to the card terminal";
        }
    }
}
