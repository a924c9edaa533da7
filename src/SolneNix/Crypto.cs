/*
 * Encrypts a string into AES cipher bytes and decrypts such bytes back to the string, using
 * whatever key and IV the caller passes. The static fields hold two fixed key and IV pairs for
 * callers to hand in. Each call builds and disposes its own Aes object and streams, so the two
 * methods share no state.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SolneNix
{
    /// <summary>
    ///     AES encryption of the settings files (system_config.v2ec and user.ecauth)
    /// </summary>
    public class Crypto
    {
        /// <summary>
        /// Each key is 32 ASCII bytes, so Aes runs as AES-256, and each IV is 16 bytes, the AES
        /// block size; a key or IV of another length makes CreateEncryptor or CreateDecryptor
        /// throw.
        /// </summary>
        public static readonly byte[] SysKey = Encoding.ASCII.GetBytes("SolneNix-system-config-key-2019!");
        public static readonly byte[] SysIV = Encoding.ASCII.GetBytes("SolneNixSysIV201");
        public static readonly byte[] AuthKey = Encoding.ASCII.GetBytes("SolneNix-user-auth-key-2019-aes!");
        public static readonly byte[] AuthIV = Encoding.ASCII.GetBytes("SolneNixAuthIV21");

        public static byte[] EncryptStringToBytes_Aes(string plainText, byte[] key, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(key, iv))
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                using (StreamWriter writer = new StreamWriter(cs))
                {
                    writer.Write(plainText);
                }
                // ToArray runs only after the writer and CryptoStream are disposed, because
                // disposing them writes the final padded block; a MemoryStream still allows
                // ToArray once it is closed.
                return ms.ToArray();
            }
        }

        public static string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] key, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(key, iv))
            using (MemoryStream ms = new MemoryStream(cipherText))
            using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
            using (StreamReader reader = new StreamReader(cs))
            {
                // A wrong key or IV, or damaged input, usually fails the padding check on the last
                // block and throws a CryptographicException here instead of returning text.
                return reader.ReadToEnd();
            }
        }
    }
}
