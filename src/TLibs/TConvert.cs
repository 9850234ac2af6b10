/*
 * Converts strings and database values to numbers, and dates to compact integers and back to text,
 * treating null, DBNull and empty input as 0.
 */
using System;
using System.Globalization;

namespace TLibs
{
    public static class TConvert
    {
        static readonly DateTime minuteEpoch = new DateTime(2000, 1, 1);

        public static byte ToByte(string s)
        {
            // Whitespace-only input gives 0; other non-numeric text or values above 255 throw from
            // byte.Parse.
            return string.IsNullOrWhiteSpace(s) ? (byte)0 : byte.Parse(s.Trim(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the digits without checks; empty gives 0.
        /// </summary>
        public static byte FastByte(string s)
        {
            int v = 0;
            foreach (char c in s ?? string.Empty)
                v = v * 10 + (c - '0');
            return (byte)v;
        }

        public static uint ToUInt(object o)
        {
            return o == null || o == DBNull.Value || o as string == string.Empty ? 0 : Convert.ToUInt32(o, CultureInfo.InvariantCulture);
        }

        public static decimal ToDecimal(object o)
        {
            return o == null || o == DBNull.Value ? 0 : Convert.ToDecimal(o, CultureInfo.InvariantCulture);
        }

        public static int ToDateInt(DateTime d)
        {
            return d.Year * 10000 + d.Month * 100 + d.Day;
        }

        /// <summary>
        /// Whole minutes since 2000-01-01 00:00 (local time).
        /// </summary>
        public static int ToDateMin(DateTime d)
        {
            // The cast truncates the fraction, so 90.5 minutes gives 90; dates before the epoch
            // give negative values.
            return (int)(d - minuteEpoch).TotalMinutes;
        }

        /// <summary>
        /// yyyymmdd as "yyyy-MM-dd"; 0 gives an empty string.
        /// </summary>
        public static string DateIntStr(int d)
        {
            return d == 0 ? string.Empty : string.Format("{0:0000}-{1:00}-{2:00}", d / 10000, d / 100 % 100, d % 100);
        }
    }
}
