/*
 * Parses the terminal's transaction-phase message into text fields and defines the small value
 * types that describe result and phase codes. TransactionPhase.ToString turns its raw codes into
 * readable text through the lookup tables and methods in Globals. The base class reads a message
 * ID from the first byte of any raw message.
 */
using SolneNix.VerifoneOperationResponses;
using Newtonsoft.Json.Linq;

namespace SolneNix.VerifoneOperationResponses
{
    public class TransactionPhase : VerifoneOperationResponse
    {
        /// <summary>
        /// These constants match keys of Globals.transactionPhases; for example, "8" is the
        /// Authorization phase.
        /// </summary>
        public const string StatusWaitingForCard = "0";
        public const string StatusCardInserted = "1";
        public const string StatusContactless = "9";
        public const string StatusAuthorization = "8";
        public const string StatusInitialized = "A";

        public string MessageID;
        public string Phase;
        public string ResultCode;
        public string ExtraInfo;
        public string ExtraInfo2;
        public string RFU;

        /// <summary>
        /// Reads a fixed layout with a running offset: ID at 0, phase at 1, result code at 2 to 5,
        /// ExtraInfo at 6 to 25, ExtraInfo2 at 26 to 29, RFU at 30 to 31. Input shorter than 32
        /// bytes makes BlockCopy throw ArgumentException, and bytes past 32 are ignored.
        /// </summary>
        public static TransactionPhase fromSerial(byte[] input)
        {
            int dataBufferOffset = 0;
            byte MessageID = input[dataBufferOffset];
            dataBufferOffset++;
            byte Phase = input[dataBufferOffset];
            dataBufferOffset++;
            byte[] ResultCode = new byte[4];
            System.Buffer.BlockCopy(input, dataBufferOffset, ResultCode, 0, 4);
            dataBufferOffset += 4;
            byte[] ExtraInfo = new byte[20];
            System.Buffer.BlockCopy(input, dataBufferOffset, ExtraInfo, 0, 20);
            dataBufferOffset += 20;
            byte[] ExtraInfo2 = new byte[4];
            System.Buffer.BlockCopy(input, dataBufferOffset, ExtraInfo2, 0, 4);
            dataBufferOffset += 4;
            byte[] RFU = new byte[2];
            System.Buffer.BlockCopy(input, dataBufferOffset, RFU, 0, 2);
            dataBufferOffset += 2;

            TransactionPhase transactionPhase = new TransactionPhase()
            {
                MessageID = Utils.byteToString(MessageID),
                Phase = Utils.byteToString(Phase),
                ResultCode = Utils.bytesToString(ResultCode),
                ExtraInfo = Utils.bytesToString(ExtraInfo),
                ExtraInfo2 = Utils.bytesToString(ExtraInfo2),
                RFU = Utils.bytesToString(RFU),
            };
            return transactionPhase;
        }

        public override string ToString()
        {
            string phase = Phase;
            // Falls back to the raw phase character when it is not in the table. The result text
            // comes from GetResultForResultCode, so an unknown code reads "Unknown result code
            // ..." rather than failing.
            if (Globals.transactionPhases.ContainsKey(Phase))
            {
                phase = Globals.transactionPhases[Phase].Description;
            }

            string resultCodeText = Globals.GetResultForResultCode(ResultCode).Description;
            return MessageID + ", " + phase + ", " + resultCodeText + ", " + ExtraInfo + ", " + ExtraInfo2 + ", " + RFU;
        }
    }

    /// <summary>
    /// When built with the parameterless constructor and no Type set, an instance reports Info (0).
    /// BackendStatus defaults to NoChange and FinishesOnAbort to true unless an initializer says
    /// otherwise.
    /// </summary>
    public class TransctionResultCode
    {
        public ResultCodeTypes Type;
        public string Description = "";
        public Globals.TransactionBackendStatusCodes BackendStatus = Globals.TransactionBackendStatusCodes.NoChange;
        public enum ResultCodeTypes { Info = 0, Success = 1, Warning = 2, Error = 3, Abort = 4 }
        public bool FinishesOnAbort = true;

        public TransctionResultCode()
        {

        }

        public TransctionResultCode(ResultCodeTypes type, string description)
        {
            this.Description = description;
            this.Type = type;
        }

        public TransctionResultCode(ResultCodeTypes type, string description, Globals.TransactionBackendStatusCodes backendStatus)
        {
            this.Description = description;
            this.Type = type;
            this.BackendStatus = backendStatus;
        }
    }

    public class TransctionPhaseCode
    {
        public string Description = "";
        public Globals.TransactionBackendStatusCodes BackendStatus = Globals.TransactionBackendStatusCodes.NoChange;

        public TransctionPhaseCode()
        {

        }

        /// <summary>
        /// The arguments come status first, then description, which is the reverse of
        /// TransctionResultCode's constructors.
        /// </summary>
        public TransctionPhaseCode(Globals.TransactionBackendStatusCodes backendStatus, string description)
        {
            this.Description = description;
            this.BackendStatus = backendStatus;
        }
    }


    public class VerifoneOperationResponse
    {
        public static string messageIdFromSerial(byte[] input)
        {
            string retMessageId = "";

            // Empty input yields an empty ID instead of an index error.
            if (input.Length > 0)
            {
                retMessageId = Utils.byteToString(input[0]);
            }
            return retMessageId;
        }
    }
}
