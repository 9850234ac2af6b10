/*
 * Converts text to Base64 through its UTF-8 bytes and back, and raw bytes to Base64.
 */
using System;
using System.Text;

namespace TLibs
{
    /// <summary>
    /// Base64 of text as UTF-8.
    /// </summary>
    public static class Base64Encoder
    {
        public static string ToBase64(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        public static string FromBase64(string s)
        {
            // Convert.FromBase64String throws FormatException for text that is not valid Base64.
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }

        public static string ToBase64String(byte[] b)
        {
            return Convert.ToBase64String(b);
        }
    }
}
