/*
 * Refund variant of the new-transaction command. The constructor fills the inherited fields with
 * type '3', the amount and the id of the terminal transaction to refund, so the inherited
 * toSerial, timeout handling, failure response and ToString are used unchanged. Only reply
 * handling differs: it maps status updates and completion to refund statuses.
 */
using System;
using static SolneNix.Globals;
using static SolneNix.VerifoneOperationResponses.TransctionResultCode;

namespace SolneNix.VerifoneTerminalOperations
{
    class TerminalRefund : TerminalNewTransaction
    {
        private String transactionIdentifier;

        /// <summary>
        /// Runs the parameterless base constructor, so cashback and the three flag digits stay 0;
        /// the refunded id is sent zero-padded to five characters.
        /// </summary>
        public TerminalRefund(Int64 totalCents, String transactionIdToRefund, DateTime transactionTime, int paymentDatabaseId)
        {
            this.transactionId = transactionIdToRefund;
            this.timestamp = transactionTime.ToString("yyMMddHHmmss");
            this.paymentDatabaseId = paymentDatabaseId;
            this.amountTransaction = totalCents;
            this.transactionType = "3"; // The refund transaction
            authorizationCode = new byte[] { 28, 0, 0, 0, 0, 0, 0 };
        }

        override public TerminalCommandResponse handleResponseData(byte[] data)
        {
            refresh();
            TerminalCommandResponse response = new TerminalCommandResponse();

            // A bare ACK marks the refund as started.
            if (data.Length == 1)
            {
                if (data[0] == Bytes.ACK)
                {
                    response.transactionState = TransactionBackendStatusCodes.RefundStarted;
                }
            }

            else if (data.Length > 1 && data[data.Length - 2] == Bytes.ETX)
            {
                // Multipart reassembly and acknowledgement work as they do for a sale.
                MessagePayload messagePayload = extractPayload(data);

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
                    // There is no phase 'A' handling, so transactionId keeps the id being
                    // refunded.
                    response.transactionPhase = transactionPhase;

                    // As for a sale, a result code status overrides a phase code status.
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
                        // Unlike a sale, the error's status is only applied when transactionState
                        // still holds the enum's zero value, so a non-zero status already taken
                        // from the phase or result code is kept.
                        if (response.transactionState == default(TransactionBackendStatusCodes))
                        {
                            response.transactionState = GetResultForResultCode(transactionPhase.ResultCode).BackendStatus;
                        }
                        response.state = Status.Aborted;
                        response.finished = true;
                    }
                    // If the response is abort type, request should be aborted
                    else if (GetResultForResultCode(transactionPhase.ResultCode).Type == ResultCodeTypes.Abort)
                    {
                        // Abort-type results only request an abort; the refund is never finished
                        // here, whatever the result code's finish-on-abort setting.
                        response.sendAbort = true;
                    }
                }

                // Transaction completion (finished)
                else if (resultCode == "4")
                {
                    // The completion is not added to the base class history, which is private to
                    // that class.
                    VerifoneOperationResponses.TransactionCompletion transactionCompletion = VerifoneOperationResponses.TransactionCompletion.fromSerial(payload);
                    Logger.info(transactionCompletion.ToString());
                    response.transactionState = TransactionBackendStatusCodes.RefundCompleted;
                    response.state = Status.Refunded;
                    response.finished = true;
                    response.transactionCompletion = transactionCompletion;
                }
                // Every full frame is acknowledged and flagged for backend update.
                response.updateBackend = true;
                response.replyData = new byte[] { Bytes.ACK };

                return response;
            }

            // Empty input, a lone non-ACK byte or an incomplete frame returns a default response.
            return response;
        }
    }
}
