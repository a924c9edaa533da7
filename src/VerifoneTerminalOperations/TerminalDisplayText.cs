/*
 * Serial command that writes two fixed text lines to the card terminal display. Any reply at all
 * completes it, and a failed send is also reported as finished, so the caller does not wait on it.
 */
using System;
using System.Collections.Generic;

namespace SolneNix.VerifoneTerminalOperations
{
    class TerminalDisplayText : TerminalSerialCommand
    {
        public TerminalDisplayText()
        {
        }


        public override TerminalCommandResponse getOperationFailedResponse()
        {
            TerminalCommandResponse response = new TerminalCommandResponse();

            response.finished = true;

            return response;
        }

        public override TerminalCommandResponse handleResponseData(byte[] data)
        {
            refresh();
            TerminalCommandResponse response = new TerminalCommandResponse();

            finished(true);
            response.finished = true;

            return response;
        }

        public override byte[] toSerial()
        {
            start();

            // Layout, with one byte per character: 'Z' and '2' at 0 and 1, each line padded to 21
            // characters at 2 and 23, four zero filler bytes at 44, and ETX replacing the last
            // filler byte at 47.
            byte[] serial = new byte[48];
            serial[0] = Utils.stringToByte("Z");
            serial[1] = Utils.stringToByte("2");

            byte[] line1Bytes = Utils.stringToBytes("Brivavik".PadRight(21, ' '));
            byte[] line2Bytes = Utils.stringToBytes("Maksupaate".PadRight(21, ' '));
            byte[] fillerBytes = new byte[4];

            int i = 2;
            line1Bytes.CopyTo(serial, i);
            i += line1Bytes.Length;
            line2Bytes.CopyTo(serial, i);
            i += line2Bytes.Length;
            fillerBytes.CopyTo(serial, i);
            i += fillerBytes.Length;

            serial[47] = Bytes.ETX;

            // The LRC covers all 48 bytes but not STX, and the framed result is 50 bytes.
            Byte lrc = Utils.calculateLRC(serial);
            Byte[] frame = new Byte[serial.Length + 2];
            serial.CopyTo(frame, 1);
            frame[0] = Bytes.STX;
            frame[frame.Length - 1] = lrc;

            return frame;
        }

        override public String ToString()
        {
            return "Set terminal text";
        }
    }
}
