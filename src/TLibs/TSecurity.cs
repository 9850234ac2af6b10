using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TLibs
{
    public static class TSecurity
    {
        static readonly byte[] seed = Encoding.ASCII.GetBytes("TLibs.TSecurity");

        /// <summary>
        /// SHA-256 of the UTF-8 bytes as lowercase hex.
        /// </summary>
        public static string Hash256(string s)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Base64 AES-256-CBC with PKCS7, key SHA-256 and IV MD5 of "TLibs.TSecurity"; blank input
        /// gives "".
        /// </summary>
        public static string Decrypt256Ex(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return string.Empty;
            using (var sha = SHA256.Create())
            using (var md5 = MD5.Create())
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = sha.ComputeHash(seed);
                aes.IV = md5.ComputeHash(seed);
                var data = Convert.FromBase64String(s.Trim());
                using (var dec = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(dec.TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// Base64 of the UTF-8 bytes, each XORed with the low byte of key.
        /// </summary>
        public static string EncryptXOR(string s, int key)
        {
            return Convert.ToBase64String(Xor(Encoding.UTF8.GetBytes(s), (byte)key));
        }

        public static string DecryptXOR(string s, int key)
        {
            return Encoding.UTF8.GetString(Xor(Convert.FromBase64String(s), (byte)key));
        }

        /// <summary>
        /// The SQL a client sends: each byte XOR 0x5A, then UTF-8; null or empty gives "".
        /// </summary>
        public static string DecryptXpr(byte[] b)
        {
            return b == null ? string.Empty : Encoding.UTF8.GetString(Xor((byte[])b.Clone(), 0x5A));
        }

        static byte[] Xor(byte[] b, byte key)
        {
            for (int i = 0; i < b.Length; i++)
                b[i] ^= key;
            return b;
        }
    }
}
