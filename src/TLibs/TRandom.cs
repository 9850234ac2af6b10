/*
 * Builds a string of count random decimal digits from a cryptographic random generator.
 */
using System.Security.Cryptography;

namespace TLibs
{
    public static class TRandom
    {
        public static string GetDigits(int count)
        {
            var b = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(b);
            var c = new char[count];
            for (int i = 0; i < count; i++)
                c[i] = (char)('0' + b[i] % 10);
            return new string(c);
        }
    }
}
