/*
 * Turns a terminal's transaction-completion message into an object. fromSerial walks a fixed-width
 * header of 138 bytes with a running offset, then splits the remaining bytes into a payer receipt
 * and, when the header asks for one, a payee receipt, cutting at record-separator bytes. ToString
 * flattens the parsed fields into one comma-separated line followed by both receipts.
 */
using SolneNix.VerifoneOperationResponses;

namespace SolneNix.VerifoneOperationResponses
{
    public class TransactionCompletion : VerifoneOperationResponse
    {
        public string MessageID;
        public string TransactionType;
        public Globals.CardType PaymentMethod;
        public string CardType;
        public string TransactionUsage;
        public string SettlementId;
        public string CardNumber;
        public string AID;
        public string TC;
        public string TVR;
        public string TSI;
        public int TransactionID;
        public string FilingCode;
        public string DateAndTime;
        public long Amount;
        public string Currency;
        public string ReaderSerialNumber;
        public int PrintPayeeReceipt = -1;
        public string Flags;
        public string PayerReceipt;
        public string PayeeReceipt;

        /// <summary>
        /// Precondition: input holds at least the whole header. Every field sits at a fixed offset,
        /// so resizing one field shifts all that follow: card number is at 7 to 25, AID at 26 to
        /// 57, amount at 117 to 123, and receipts start at 138.
        /// </summary>
        public static TransactionCompletion fromSerial(byte[] input)
        {
            int currentPos = 0;

            TransactionCompletion TransactionCompletionObject = new TransactionCompletion();
            TransactionCompletionObject.MessageID = Utils.byteToString(input[currentPos]);
            currentPos++;

            TransactionCompletionObject.TransactionType = Utils.byteToString(input[currentPos]);
            currentPos++;

            // The enum cast does no range check, so a number outside the declared CardType members
            // still becomes an unnamed enum value.
            TransactionCompletionObject.PaymentMethod = (Globals.CardType)Utils.asciiByteToInt(input[currentPos]);
            currentPos++;

            TransactionCompletionObject.CardType = Utils.byteToString(input[currentPos]);
            currentPos++;

            TransactionCompletionObject.TransactionUsage = Utils.byteToString(input[currentPos]);
            currentPos++;

            TransactionCompletionObject.SettlementId = Utils.bytesFromRangeToString(input, currentPos, 2);
            currentPos += 2;

            TransactionCompletionObject.CardNumber = Utils.bytesFromRangeToString(input, currentPos, 19);
            currentPos += 19;

            TransactionCompletionObject.AID = Utils.bytesFromRangeToString(input, currentPos, 32);
            currentPos += 32;

            TransactionCompletionObject.TC = Utils.bytesFromRangeToString(input, currentPos, 16);
            currentPos += 16;

            TransactionCompletionObject.TVR = Utils.bytesFromRangeToString(input, currentPos, 10);
            currentPos += 10;
            TransactionCompletionObject.TSI = Utils.bytesFromRangeToString(input, currentPos, 4);
            currentPos += 4;
            // int.Parse throws on a field that is not a plain number, so a malformed
            // TransactionID, Amount or PrintPayeeReceipt aborts the whole parse and no partial
            // object comes back.
            TransactionCompletionObject.TransactionID = int.Parse(Utils.bytesFromRangeToString(input, currentPos, 5));
            currentPos += 5;
            TransactionCompletionObject.FilingCode = Utils.bytesFromRangeToString(input, currentPos, 12);
            currentPos += 12;
            TransactionCompletionObject.DateAndTime = Utils.bytesFromRangeToString(input, currentPos, 12);
            currentPos += 12;
            TransactionCompletionObject.Amount = int.Parse(Utils.bytesFromRangeToString(input, currentPos, 7));
            currentPos += 7;
            TransactionCompletionObject.Currency = Utils.bytesFromRangeToString(input, currentPos, 3);
            currentPos += 3;
            TransactionCompletionObject.ReaderSerialNumber = Utils.bytesFromRangeToString(input, currentPos, 9);
            currentPos += 9;

            // This replaces the -1 field default. Only a value above zero makes the code below
            // look for a payee receipt.
            TransactionCompletionObject.PrintPayeeReceipt = int.Parse(Utils.bytesFromRangeToString(input, currentPos, 1));
            currentPos++;
            TransactionCompletionObject.Flags = Utils.bytesFromRangeToString(input, currentPos, 1);
            currentPos++;



            // ers1 and ers2 hold the indexes of the first and second RS bytes after the header, or
            // -1 if absent. The second is recorded only when a payee receipt is expected, so with
            // PrintPayeeReceipt 0 everything after the first RS is ignored.
            int ers1 = -1;
            int ers2 = -1;
            for (int i = currentPos; i < input.Length; i++)
            {
                if (input[i] == Bytes.RS)
                {
                    if (ers1 < 0)
                    {
                        ers1 = i;
                    }
                    else if (ers2 < 0 && TransactionCompletionObject.PrintPayeeReceipt > 0)
                    {
                        ers2 = i;
                    }

                }
            }

            // Example: with an RS at index 300, the payer receipt is bytes 138 to 299 and parsing
            // resumes at 301. With no RS, PayerReceipt stays null and the offset stays at 138.
            if (ers1 >= 0)
            {
                TransactionCompletionObject.PayerReceipt = Utils.bytesFromRangeToString(input, currentPos, ers1 - currentPos);
                currentPos = ers1 + 1;
            }

            if (TransactionCompletionObject.PrintPayeeReceipt > 0)
            {
                if (ers2 >= 0)
                {
                    TransactionCompletionObject.PayeeReceipt = Utils.bytesFromRangeToString(input, currentPos, ers2 - currentPos);
                    currentPos = ers2 + 1;
                }
                else
                {
                    // Without a closing RS the payee receipt runs to the end of the input, but
                    // only when at least two bytes remain. A single trailing byte leaves
                    // PayeeReceipt null.
                    if (currentPos < input.Length - 1)
                    {
                        TransactionCompletionObject.PayeeReceipt = Utils.bytesFromRangeToString(input, currentPos, input.Length - currentPos);
                    }
                }
            }


            return TransactionCompletionObject;
        }

        /// <summary>
        /// Null fields concatenate as empty text, so an object without receipts still prints,
        /// ending in blank lines.
        /// </summary>
        public override string ToString()
        {
            return MessageID + ", " + TransactionType + ", " + PaymentMethod.ToString() + ", " + CardType + ", " + TransactionUsage + ", " + SettlementId + ", " + CardNumber + ", " + AID + ", " + TC + ", " + TVR + ", " + TSI + ", " + TransactionID.ToString() + ", " + FilingCode + ", " + DateAndTime + ", " + Amount.ToString() + ", " + Currency + ", " + ReaderSerialNumber + ", " + PrintPayeeReceipt.ToString() + ", " + Flags +
                " , " + System.Environment.NewLine + PayerReceipt
                + System.Environment.NewLine + PayeeReceipt;
        }
    }
}
