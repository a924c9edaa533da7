using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO.Ports;


namespace SolneNix
{
    public class Utils
    {

        public static Byte[] stringToBytes(String input)
        {

            // Convert a string input to byte array using ASCII encoding
            return Encoding.ASCII.GetBytes(input);
        }

        /// <summary>
        /// Only the first character counts, and an empty string throws on the [0] index.
        /// </summary>
        public static Byte stringToByte(String input)
        {

            // Convert a string input to a single byte using ASCII encoding
            return Encoding.ASCII.GetBytes(input)[0];
        }

        public static String bytesToString(Byte[] input)
        {

            // Convert the byte input to an ASCII encoded string
            return Encoding.ASCII.GetString(input);
        }

        public static String byteToString(Byte input)
        {

            // Convert the byte input to an single ASCII encoded string
            return Encoding.ASCII.GetString(new Byte[] { input });
        }

        public static int asciiByteToInt(Byte input)
        {
            int value = 0;

            // A character that is not a digit fails TryParse and leaves value at 0, so it cannot
            // be told apart from '0'; byte 0x37 ('7') gives 7.
            Int32.TryParse(Encoding.ASCII.GetString(new Byte[] { input }), out value);

            return value;
        }

        public static String bytesFromRangeToString(Byte[] input, int index, int length)
        {

            // Collect a range from a byte array starting at index using length
            Byte[] bytes = new byte[length];
            // Throws when index plus length runs past the end of input.
            Buffer.BlockCopy(input, index, bytes, 0, length);

            // Convert the byte input to an ASCII encoded string
            return bytesToString(bytes);
        }

        public static Byte[] bytesFromRange(Byte[] input, int index, int length)
        {

            // Collect a range from a byte array starting at index using length
            Byte[] bytes = new byte[length];
            Buffer.BlockCopy(input, index, bytes, 0, length);

            return bytes;
        }

        public static Byte calculateLRC(Byte[] bytes)
        {
            // XOR of every byte seeded with 0, so an empty array gives 0; for example {0x01, 0x03}
            // gives 0x02.
            return bytes.Aggregate((byte)0, (x, y) => (byte)(x ^ y));
        }

        /// <summary>
        /// Loop form of calculateLRC that gives the same result for any input, including 0 for an
        /// empty array.
        /// </summary>
        public static Byte calculateLRC2(Byte[] bytes)
        {

            Byte result = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                result ^= bytes[i];
            }

            return result;

        }

        public static async Task runDelayed(int delay)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(delay));
        }
    }
}
