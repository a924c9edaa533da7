/*
 * Holds process-wide settings and lookup tables for the terminal integration. Two static
 * dictionaries translate terminal result codes and phase codes into a result type, a readable
 * description and a backend status. GetResultForResultCode and GetPhaseForPhaseCode wrap them with
 * fallbacks, so an unknown code yields a fresh object rather than null. The enums define the card,
 * payment and backend status numbers. The remaining helpers build descriptive strings for logs and
 * resolve the per-user config and log folders, creating them on first use.
 */
using SolneNix.VerifoneOperationResponses;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Forms;
using static SolneNix.VerifoneOperationResponses.TransctionPhaseCode;
using static SolneNix.VerifoneOperationResponses.TransctionResultCode;

namespace SolneNix
{
    public class Globals
    {
        /// <summary>
        /// Both version fields feed GetPlatformString: here 4.1.5 pairs with 415 and prints as
        /// "4.1.5 (415)".
        /// </summary>
        public static string CONTROLLER_VERSION = "4.1.5";
        public static int CONTROLLER_VERSION_CODE = 415; //Update this on releases

        public static string BackendOperationTransaction = "transaction";
        public static string BackendOperationRefund = "refund";
        /// <summary>
        /// Chooses between the words Desktop and Standalone in GetPlatformString.
        /// </summary>
        public static bool IS_DESKTOP = true;


        public static string CLIENT_PUBLIC_IP = null;
        /// <summary>
        /// Keyed by the four-character result code as text, including non-numeric codes such as
        /// 91Z3. Entries that set no BackendStatus keep the NoChange default from
        /// TransctionResultCode. Only 2005 and 2006 set FinishesOnAbort to false, and their
        /// descriptions ask for the transaction request to be sent again. Success also covers
        /// entries whose descriptions report conditions, such as 1019 and 1020. Codes starting with
        /// 9 that appear here take priority over the generic decline in GetResultForResultCode.
        /// </summary>
        private static Dictionary<string, TransctionResultCode> results = new Dictionary<string, TransctionResultCode>() {
            {"0000", new TransctionResultCode() {Type= ResultCodeTypes.Success, Description="OK" } },
            {"0001", new TransctionResultCode() {Type= ResultCodeTypes.Success, Description="Bonus card detected" } },
            {"0002", new TransctionResultCode() {Type= ResultCodeTypes.Success, Description="Unable to read the card, transaction continues by fallback operation."} },
            {"0003", new TransctionResultCode() {Type= ResultCodeTypes.Success, Description="(phase B) Blacklist missing or incorrect, suggesting reload" } },
            {"0004", new TransctionResultCode() {Type= ResultCodeTypes.Success, Description="(phase C) CAPK missing or incorrect, suggesting reload" } },

            {"9400", new TransctionResultCode() {Type= ResultCodeTypes.Error, Description="The card has declined the transaction after successful authorization", BackendStatus = TransactionBackendStatusCodes.SpecialCaseDeclinedAfterAuth } },

            {"0015", new TransctionResultCode() {Type= ResultCodeTypes.Warning, Description="Incorrect PIN, Retry." } },
            {"0021", new TransctionResultCode() {Type= ResultCodeTypes.Warning, Description="Unable to process NFC, fallback to chip", BackendStatus=TransactionBackendStatusCodes.UseChip } },
            {"0023", new TransctionResultCode() {Type= ResultCodeTypes.Warning, Description="Unknown Card (NFC), terminal will request next card.", BackendStatus=TransactionBackendStatusCodes.UseChip } },

            {"1003", new TransctionResultCode() {Type= ResultCodeTypes.Error, Description="Transaction interrupted, Card removed from the reader" } },
            {"1004", new TransctionResultCode() {Type= ResultCodeTypes.Error, Description="Transaction interrupted, Stop key pressed by the payer" } },
            {"1005", new TransctionResultCode() {Type= ResultCodeTypes.Error, Description="Card is not valid", BackendStatus = TransactionBackendStatusCodes.ErrorCardInvalid } },
            {"1006", new TransctionResultCode() {Type= ResultCodeTypes.Error, Description="Card expired", BackendStatus=TransactionBackendStatusCodes.ErrorCardExpired } },
            {"1007", new TransctionResultCode() {Type= ResultCodeTypes.Error, Description="Card in blacklist" } },
            {"1008", new TransctionResultCode() {Type= ResultCodeTypes.Error, Description="Original transaction not found (reversal, retrieve)" } },
            {"1009", new TransctionResultCode() {Type= ResultCodeTypes.Error, Description="Reversal/Refund not allowed", BackendStatus=TransactionBackendStatusCodes.ErrorReverslaRefundNotAllowed } },
            {"1010", new TransctionResultCode() {Type= ResultCodeTypes.Error, Description="Message syntax error (e.g. zero amount from ECR)" } },
            {"1012", new TransctionResultCode() {Type= ResultCodeTypes.Error, Description="Terminal error (terminal not configured etc)" , BackendStatus = TransactionBackendStatusCodes.TerminalError } },
            {"1013", new TransctionResultCode() {Type= ResultCodeTypes.Error, Description="Operation Timed out (application selection, PIN entry)", BackendStatus = TransactionBackendStatusCodes.OperationTimedOut } },
            {"1018", new TransctionResultCode() {Type= ResultCodeTypes.Error, Description="Authorization code checkdigit error, transaction aborted.", BackendStatus = TransactionBackendStatusCodes.TerminalError }},

            {"1019", new TransctionResultCode() {Type= ResultCodeTypes.Success, Description="Amount less than min. limit of application used" } },
            {"1020", new TransctionResultCode() {Type= ResultCodeTypes.Success, Description=" Amount exceeds max. limit of application used"} },
            {"91Z3", new TransctionResultCode() {Type= ResultCodeTypes.Error, Description="Special case ‘transaction declined’ prior getting online", BackendStatus = TransactionBackendStatusCodes.SpecialCaseDeclinedAfterAuth} },
            {"91Z1", new TransctionResultCode() {Type= ResultCodeTypes.Error, Description="Special case ‘card application expired’" } },

            {"2003", new TransctionResultCode() {Type= ResultCodeTypes.Error, Description="Perform manual authorization." } },
            {"2004", new TransctionResultCode() {Type= ResultCodeTypes.Abort, Description="PIN Bypass" } },
            {"2005", new TransctionResultCode() {Type= ResultCodeTypes.Abort, Description="Personal identification should be checked, Accept by sending transactionRequest again.", FinishesOnAbort = false } },
            {"2006", new TransctionResultCode() {Type= ResultCodeTypes.Abort, Description="Chip read failed. Accept fallback to mag.stripe by sending TransactionRequest again.", FinishesOnAbort = false } }
        };

        /// <summary>
        /// Public and keyed by a single-character phase code; TransactionPhase.ToString reads it
        /// directly for descriptions. Phases without a distinct status map explicitly to Idle
        /// rather than to NoChange.
        /// </summary>
        public static Dictionary<string, TransctionPhaseCode> transactionPhases = new Dictionary<string, TransctionPhaseCode>()
        {
            {"0", new TransctionPhaseCode() {Description="Waiting for card",  BackendStatus=TransactionBackendStatusCodes.WaitingForCard }},
            {"1", new TransctionPhaseCode() {Description="Chip-card inserted" , BackendStatus=TransactionBackendStatusCodes.CardInserted} },
            {"2", new TransctionPhaseCode() {Description="Waiting for mag.stripe", BackendStatus=TransactionBackendStatusCodes.Idle} },
            {"3", new TransctionPhaseCode() {Description="Mag.stripe read" , BackendStatus=TransactionBackendStatusCodes.Idle} },
            {"4", new TransctionPhaseCode() {Description="Manually entered card number", BackendStatus=TransactionBackendStatusCodes.Idle} },
            {"5", new TransctionPhaseCode() {Description="Language selection", BackendStatus=TransactionBackendStatusCodes.Idle} },
            {"6", new TransctionPhaseCode() {Description="Application selection" , BackendStatus=TransactionBackendStatusCodes.WaitingForApplicationSelection} },
            {"7", new TransctionPhaseCode() {Description="CVM (PIN entry)" , BackendStatus=TransactionBackendStatusCodes.WaitingForPin} },
            {"8", new TransctionPhaseCode() {Description="Authorization", BackendStatus=TransactionBackendStatusCodes.RemoveCard} },
            {"9", new TransctionPhaseCode() {Description="Contactless (NFC) card read" , BackendStatus=TransactionBackendStatusCodes.ContactlessUsed} },
            {"A", new TransctionPhaseCode() {Description="Transaction initialization" ,BackendStatus=TransactionBackendStatusCodes.WaitingForTransactionId} },
            {"B", new TransctionPhaseCode() {Description="Transaction preparation", BackendStatus=TransactionBackendStatusCodes.Idle} },
            {"C", new TransctionPhaseCode() {Description="Data authentication" , BackendStatus=TransactionBackendStatusCodes.Idle} },
            {"#", new TransctionPhaseCode() {Description="ExtraInfo and ExtraInfo 2 contains max 22 character long PreauthorizationID", BackendStatus=TransactionBackendStatusCodes.Idle} },
            {"$", new TransctionPhaseCode() {Description="Transaction acceptance, waiting for AcceptTransaction",  BackendStatus=TransactionBackendStatusCodes.Idle} },
            {"Q", new TransctionPhaseCode() {Description="Question for acceptance" , BackendStatus=TransactionBackendStatusCodes.Idle} },
            {"R", new TransctionPhaseCode() {Description="Transaction Ready, waiting for card removal" , BackendStatus=TransactionBackendStatusCodes.Idle} }
        };
        /// <summary>
        /// Resolution runs in three ordered steps: an exact table match, then any other
        /// four-character code beginning with 9 as an issuer decline, then an unknown-code
        /// fallback. Examples: "9400" and "91Z3" hit the table, "9123" becomes
        /// AuthorisationDeclined, and "123" or "A000" becomes ErrorUnknownTerminalAborted with the
        /// code in the description. A null code throws from ContainsKey.
        /// </summary>
        public static TransctionResultCode GetResultForResultCode(string resultCode)
        {
            if (results.ContainsKey(resultCode))
            {
                // Table hits return the shared instance held by the dictionary, so changing the
                // returned object changes every later lookup of that code. Only the two fallbacks
                // below create new objects.
                return results[resultCode];
            }
            else if (resultCode.Length == 4 && resultCode[0] == '9')  //9XXX Issuer decline reason
            {
                return new TransctionResultCode(ResultCodeTypes.Error, "Authorisation declined", TransactionBackendStatusCodes.AuthorisationDeclined);
            }
            return new TransctionResultCode(ResultCodeTypes.Error, "Unknown result code " + resultCode, TransactionBackendStatusCodes.ErrorUnknownTerminalAborted);
        }

        /// <summary>
        /// Unknown phases come back as Idle with "Unknown " plus the code, for example "Unknown Z",
        /// rather than throwing.
        /// </summary>
        public static TransctionPhaseCode GetPhaseForPhaseCode(string phaseCode)
        {
            if (transactionPhases.ContainsKey(phaseCode))
            {
                return transactionPhases[phaseCode];
            }
            else
            {
                return new TransctionPhaseCode() { Description = "Unknown " + phaseCode, BackendStatus = TransactionBackendStatusCodes.Idle };
            }
        }

        /// <summary>
        /// TransactionCompletion casts a parsed number straight to this enum, so changing a number
        /// here changes which member a parsed value becomes.
        /// </summary>
        public enum CardType
        {
            None = 0,
            BankCard = 1,
            BanksCredit = 2,
            CreditCard = 3
        }

        /// <summary>
        /// NoChange uses the same -9999 sentinel as TransactionBackendStatusCodes.
        /// </summary>
        public enum Status
        {
            WaitingForPayment = 0,
            Paid = 1,
            Aborted = 2,
            WaitingForRefunding = 3,
            Refunded = 4,
            PaymentNotFound = 5,
            PaymentVerified = 6,
            NoChange = -9999
        }

        /// <summary>
        /// Members carry explicit numbers, so declaration order carries no meaning:
        /// WaitingForTransactionId 102 is declared after RefundRequestReceived 103. Progress states
        /// are zero or positive, in the 1 to 22 and 101 to 111 ranges. Failure states are negative.
        /// NoChange -9999 is the default BackendStatus of TransctionResultCode and
        /// TransctionPhaseCode.
        /// </summary>
        public enum TransactionBackendStatusCodes
        {
            Idle = 0,
            RequestReceived = 101,
            RefundRequestReceived = 103,
            WaitingForTransactionId = 102,
            WaitingForCard = 1,
            CardInserted = 2,
            WaitingForApplicationSelection = 3,
            ApplicationSelected = 104,
            WaitingForPin = 4,
            PinOk = 5,
            ProcessingPurchase = 105,
            RemoveCard = 6,
            ReadingReceipt = 7,
            ReceiptRead = 8,
            PurchaseCompleted = 106,
            ApiInitiatedCancellation = 107,
            CardCharged = 108,
            ReinsertCard = 109,
            UseMagStripe = 110,
            PinBypassRequested = 111,
            RefundStarted = 9,
            RefundInProgress = 10,
            RefundPrintingReceipt = 11,
            RefundCompleted = 12,
            ContactlessUsed = 20,
            UseChip = 21,
            ContactlessNotRecognized = 22,
            ErrorUnknownTerminalAborted = -1,
            ErrorAPICancelled = -2,
            ErrorPaymentNotFoundCouldNotCancel = -3,
            ErrorLRC = -4,
            ErrorCommunicatingControllerAborted = -5,
            ErrorInterruptedCardRemoved = -12,
            ErrorInterruptedStopKeyPressed = -13,
            ErrorCardInvalid = -14,
            ErrorCardExpired = -15,
            ErrorReverslaRefundNotAllowed = -18,
            TerminalError = -20,
            OperationTimedOut = -21,
            AuthorisationDeclined = -35,
            SpecialCaseDeclinedAfterAuth = -37,
            AlreadyRefunded = -101,
            ErrorUnknownCard = -102,
            IncorrectPin = -103,
            TransactionDenied = -104,
            ErrorInterrupted = -105,
            TerminalNotResponding = -106,
            TransactionRejected = -107,

            NoChange = -9999
        }
        /// <summary>
        /// With the values above, the text reads "... Desktop version 4.1.5 (415) running on ",
        /// followed by the OS version string.
        /// </summary>
        public static string GetPlatformString()
        {
            return "SolneNix " + (Globals.IS_DESKTOP ? "Desktop" : "Standalone") + " version " + Globals.CONTROLLER_VERSION + " (" + Globals.CONTROLLER_VERSION_CODE.ToString() + ") running on " + System.Environment.OSVersion.ToString();
        }

        /// <summary>
        /// Builds one log line of the form "Terminal API type &lt;type&gt;, terminal model
        /// &lt;model&gt;, connected using &lt;details&gt;". A null or empty model prints
        /// "unspecified".
        /// </summary>
        public static string GetTerminalString(Config config)
        {
            string ret = "Terminal API type " + config.TerminalApi.ToString();
            ret += ", terminal model ";
            if (config.TerminalModel != null && config.TerminalModel.Length > 0)
            {
                ret += config.TerminalModel;
            }
            else
            {
                ret += "unspecified";
            }

            ret += ", connected using ";


            // Only two API types add connection details, and the first does so only for its Serial
            // or Socket connection types; any other combination leaves the text ending in
            // "connected using ". Port0 is printed as stored, while the first branch prefixes its
            // port number with COM.
            if (config.TerminalApi == Config.TerminalAPIType.Baxi)
            {
                if (config.BaxiConnectionType == Config.BaxiConnectionTypes.Serial)
                {
                    ret += "serial on COM" + config.BaxiComPort.ToString() + " at baud rate " + config.BaxiComBaudRate.ToString();
                }
                else if (config.BaxiConnectionType == Config.BaxiConnectionTypes.Socket)
                {
                    ret += "socket on port " + config.BaxiSocketPort.ToString();
                }
            }
            else if (config.TerminalApi == Config.TerminalAPIType.Verifone)
            {
                ret += "serial on " + config.Port0 + " at baud rate " + config.Port0BaudRate.ToString();
            }
            return ret;
        }

        /// <summary>
        /// Per-user folder under the roaming ApplicationData location. It is created on demand, so
        /// callers can write into the returned path straight away.
        /// </summary>
        public static string GetConfigBaseDir()
        {
            string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string configFolder = folder + Path.DirectorySeparatorChar + "SolneNix";

            // Directory.CreateDirectory does nothing when the folder already exists, so the check
            // only skips a redundant call.
            if (!Directory.Exists(configFolder))
                Directory.CreateDirectory(configFolder);

            return configFolder;
        }

        /// <summary>
        /// Builds on GetConfigBaseDir, so asking for the log folder also creates the config folder
        /// that contains it.
        /// </summary>
        public static string GetLocalLogBaseDir()
        {
            string folder = Globals.GetConfigBaseDir();
            string logFolder = folder + Path.DirectorySeparatorChar + "Log";
            if (!Directory.Exists(logFolder))
                Directory.CreateDirectory(logFolder);

            return logFolder;
        }

        /// <summary>
        /// The folder of the running executable as reported by Windows Forms, not the current
        /// working directory.
        /// </summary>
        public static string GetBinaryBaseDir()
        {
            return System.Windows.Forms.Application.StartupPath;
        }
    }
}
