/*
 * Serial command that starts a card payment on the terminal and follows it to completion. toSerial
 * lays out the amount, the transaction id and the timestamp as a fixed-width digit frame and
 * starts the base timeout. Each later reply goes through handleResponseData, which reassembles
 * multipart frames, maps status updates and completion messages to backend and payment statuses,
 * and tells the caller whether to acknowledge, abort, update the backend or finish. The terminal's
 * transaction id arrives in a phase 'A' update. Subclasses reuse the frame layout by setting the
 * protected fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static SolneNix.Globals;
using static SolneNix.VerifoneOperationResponses.TransctionResultCode;

namespace SolneNix.VerifoneTerminalOperations
{
    class TerminalNewTransaction : TerminalSerialCommand
    {
        /// <summary>
        /// Receives only parsed completion messages, one for each completion reply.
        /// </summary>
        private List<VerifoneOperationResponses.VerifoneOperationResponse> VerifoneOperationResponseHistory = new List<VerifoneOperationResponses.VerifoneOperationResponse>();
        private Int64 commandLength = 48;
        private int commandInt = 1;

        protected Int64 amountTransaction;

        private Int64 amountCashback;
        private int forceAuthorization;
        private int manualCardNumber;
        private int bonusHandled;
        protected byte[] authorizationCode;
        /// <summary>
        /// A single character written at byte 1 of the frame; the refund subclass sets it to '3'.
        /// </summary>
        protected String transactionType = "0";
        /// <summary>
        /// Empty for a new sale, so it is sent as '00000'; it is replaced by the terminal-assigned
        /// id once a phase 'A' update arrives.
        /// </summary>
        protected String transactionId = "";
        protected String timestamp = "";
        public int BackendStatus;

        public TerminalNewTransaction()
        {
        }

        public TerminalNewTransaction(Int64 totalCents, String paymentId, DateTime transactionTime, int paymentDatabaseId)
        {
            this.command = 1;
            this.amountTransaction = totalCents;
            this.amountCashback = 0;
            this.transactionId = "";
            this.manualCardNumber = 0;
            this.bonusHandled = 0;
            this.authorizationCode = new byte[] { 28, 0, 0, 0, 0, 0, 0 };
            // Twelve characters: two digits each for year, month, day, hour, minute and second.
            this.timestamp = transactionTime.ToString("yyMMddHHmmss");
            this.paymentDatabaseId = paymentDatabaseId;
        }

        override public TerminalCommandResponse handleResponseData(byte[] data)
        {
            refresh();
            TerminalCommandResponse response = new TerminalCommandResponse();
            // A bare ACK means the terminal accepted the request; only the backend status changes,
            // with no reply and no backend update flag.
            if (data.Length == 1)
            {
                if (data[0] == Bytes.ACK)
                {
                    response.transactionState = TransactionBackendStatusCodes.WaitingForTransactionId;
                }
            }
            else if (data.Length > 1 && data[data.Length - 2] == Bytes.ETX)
            {
                // Reached only when the second-to-last byte is ETX, that is, for a frame that ends
                // with ETX and then the LRC.
                MessagePayload messagePayload = extractPayload(data);

                // The intermediate parts of a multipart message are only acknowledged; the payload
                // is parsed once the final part arrives.
                if (messagePayload.multipartExpectingMoreData)
                {
                    TerminalCommandResponse ackResponse = new TerminalCommandResponse();
                    ackResponse.replyData = new byte[] { Bytes.ACK };
                    return ackResponse;
                }

                byte[] payload = messagePayload.payload;
                string resultCode = VerifoneOperationResponses.VerifoneOperationResponse.messageIdFromSerial(payload);

                Logger.debug("Result code " + resultCode + ", Payload: " + BitConverter.ToString(payload));

                // Status update
                if (resultCode == "2")
                {
                    VerifoneOperationResponses.TransactionPhase transactionPhase = VerifoneOperationResponses.TransactionPhase.fromSerial(payload);

                    Logger.info(transactionPhase.ToString());
                    // Save transaction ID if we're beginning a
                    // new operation
                    response.transactionPhase = transactionPhase;

                    if (transactionPhase.Phase == "A")
                    {
                        transactionId = transactionPhase.ExtraInfo.Trim();
                        Logger.info("Transaction ID for the current operation received from the card terminal: " + transactionId);
                    }

                    // The phase code's status is applied first, and the result code's status
                    // overrides it when both are set.
                    TransactionBackendStatusCodes phaseStatus = GetPhaseForPhaseCode(transactionPhase.Phase).BackendStatus;
                    TransactionBackendStatusCodes resultStatus = GetResultForResultCode(transactionPhase.ResultCode).BackendStatus;

                    if (phaseStatus != TransactionBackendStatusCodes.NoChange)
                    {
                        response.transactionState = phaseStatus;
                    }

                    if (resultStatus != TransactionBackendStatusCodes.NoChange)
                    {
                        response.transactionState = resultStatus;
                    }

                    // If response is of error type it means the operation has failed
                    // and doesn't expect any further comms
                    if (GetResultForResultCode(transactionPhase.ResultCode).Type == ResultCodeTypes.Error)
                    {
                        // An error result always takes the result code's own status, even
                        // NoChange, which discards any status set from the phase code above.
                        response.transactionState = GetResultForResultCode(transactionPhase.ResultCode).BackendStatus;
                        response.state = Status.Aborted;
                        response.finished = true;
                    }
                    // If the response is abort type, request should be aborted
                    else if (GetResultForResultCode(transactionPhase.ResultCode).Type == ResultCodeTypes.Abort)
                    {
                        // The caller is asked to send an abort; the transaction only ends here
                        // when the result code is one that finishes on abort.
                        response.sendAbort = true;

                        if (GetResultForResultCode(transactionPhase.ResultCode).FinishesOnAbort)
                        {
                            response.transactionState = TransactionBackendStatusCodes.ErrorInterruptedStopKeyPressed;
                            response.state = Status.Aborted;
                            response.finished = true;
                        }
                    }
                }

                // Transaction completion (finished)
                else if (resultCode == "4")
                {
                    VerifoneOperationResponses.TransactionCompletion transactionCompletion = VerifoneOperationResponses.TransactionCompletion.fromSerial(payload);
                    VerifoneOperationResponseHistory.Add(transactionCompletion);
                    Logger.info(transactionCompletion.ToString());
                    // A completion marks the payment as paid and finished, and the parsed
                    // completion is passed on to the caller.
                    response.transactionState = TransactionBackendStatusCodes.ReceiptRead;
                    response.state = Status.Paid;
                    response.finished = true;
                    response.transactionCompletion = transactionCompletion;
                }
                // Every full, non-partial frame is acknowledged and flagged for backend update,
                // whatever its result code; codes other than '2' and '4' add nothing else.
                response.updateBackend = true;
                response.replyData = new byte[] { Bytes.ACK };

                return response;
            }

            // Empty input, a single non-ACK byte or a frame that does not end in ETX and LRC gets
            // a response with every field at its default.
            return response;
        }

        public String getTerminalTransactionId()
        {
            // For a sale this is empty until a phase 'A' update arrives; a refund returns the id
            // it was built with.
            return this.transactionId;
        }

        override public Byte[] toSerial()
        {
            // Start the response timeout handler timer
            start();

            // Fields are zero-padded but never truncated: 1250 cents becomes '0001250', while an
            // amount above 9999999 cents yields eight digits and shifts every later field, so the
            // final ETX write falls outside the 49-byte buffer.
            byte[] amountTransactionBytes = Utils.stringToBytes(amountTransaction.ToString().PadLeft(7, '0'));
            byte[] amountCashbackBytes = Utils.stringToBytes(amountCashback.ToString().PadLeft(7, '0'));
            byte[] transactionIdBytes = Utils.stringToBytes(transactionId.PadLeft(5, '0'));
            byte[] timestampBytes = Utils.stringToBytes(timestamp);
            byte[] fillerBytes = new byte[5];

            byte[] serial = new byte[commandLength + 1];
            int i = 0;

            // Layout, with one byte per character: command at 0, type at 1, amount at 2, cashback
            // at 9, id at 16, the three flag digits at 21 to 23, authorization code at 24,
            // timestamp at 31, zero filler at 43 and ETX at 48.
            serial[0] = Utils.stringToByte(commandInt.ToString());
            serial[1] = Utils.stringToByte(transactionType);
            amountTransactionBytes.CopyTo(serial, 2);

            i = 2 + amountTransactionBytes.Length;
            amountCashbackBytes.CopyTo(serial, i);
            i += amountCashbackBytes.Length;
            transactionIdBytes.CopyTo(serial, i);
            i += transactionIdBytes.Length;
            serial[i] = Utils.stringToByte(forceAuthorization.ToString());
            i++;
            serial[i] = Utils.stringToByte(manualCardNumber.ToString());
            i++;
            serial[i] = Utils.stringToByte(bonusHandled.ToString());
            i++;

            authorizationCode.CopyTo(serial, i);
            i += authorizationCode.Length;
            timestampBytes.CopyTo(serial, i);
            i += timestampBytes.Length;
            fillerBytes.CopyTo(serial, i);
            i += fillerBytes.Length;

            serial[i] = Bytes.ETX;

            // The LRC is taken over the whole serial buffer, including ETX but not STX, and the
            // frame is 51 bytes.
            Byte lrc = Utils.calculateLRC(serial);
            Byte[] frame = new Byte[serial.Length + 2];
            serial.CopyTo(frame, 1);
            frame[0] = Bytes.STX;
            frame[frame.Length - 1] = lrc;

            return frame;
        }

        override public String ToString()
        {
            return "Starting new transaction. Type: " + transactionType + ", Amount: " + amountTransaction.ToString() + ", DatabaseID: " + paymentDatabaseId.ToString();
        }

        public override TerminalCommandResponse getOperationFailedResponse()
        {
            // NewTransaction isn't completed, and the backend is updated as aborted.
            TerminalCommandResponse response = new TerminalCommandResponse();

            response.finished = false;
            // A failed sale is written to the backend as aborted but not marked finished.
            response.updateBackend = true;
            response.transactionState = TransactionBackendStatusCodes.ErrorCommunicatingControllerAborted;
            response.state = Status.Aborted;

            return response;
        }
    }
}
