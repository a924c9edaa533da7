/*
 * Result that a serial command returns after handling terminal data: reply bytes to send, finish,
 * abort and backend-update flags, parsed messages, and status codes that default to NoChange, with
 * successful defaulting to true.
 */
using SolneNix.VerifoneOperationResponses;

namespace SolneNix.VerifoneTerminalOperations
{
    public class TerminalCommandResponse
    {
        public TransactionPhase transactionPhase;
        public TransactionCompletion transactionCompletion;
        public byte[] replyData;
        public bool finished;
        public bool sendAbort;
        public bool updateBackend;
        public bool successful = true;
        public Globals.TransactionBackendStatusCodes transactionState = Globals.TransactionBackendStatusCodes.NoChange;
        public Globals.Status state = Globals.Status.NoChange;
    }
}
