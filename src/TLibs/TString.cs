using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MySqlConnector;

namespace TLibs
{
    public static class TString
    {
        /// <summary>
        /// Appends ",field" to fields, ",@field" to values and ",field=@field" to sets, and the
        /// parameter (value, or text when value is null). Empty text with a null or empty value
        /// adds nothing.
        /// </summary>
        public static void AddField(ref string fields, ref string values, ref string sets, List<MySqlParameter> pars, string field, MySqlDbType type, string text, object value)
        {
            if (string.IsNullOrEmpty(text) && (value == null || value as string == string.Empty))
                return;
            fields += "," + field;
            values += ",@" + field;
            sets += "," + field + "=@" + field;
            pars.Add(TConnection.Parameter(field, type, value ?? text));
        }

        public static void AddAnd(ref string where, string condition, bool add, bool or)
        {
            if (add)
                where = where.Length == 0 ? condition : where + (or ? " OR " : " AND ") + condition;
        }

        public static string FormatNum(decimal d)
        {
            return d.ToString("N2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The message followed by each inner exception's message.
        /// </summary>
        public static string Message(Exception e)
        {
            string s = e.Message;
            for (var i = e.InnerException; i != null; i = i.InnerException)
                s += "\r\n" + i.Message;
            return s;
        }

        /// <summary>
        /// Scheme, host and port, e.g. "http://host:8080"; empty when url is not absolute.
        /// </summary>
        public static string UrlRoot(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri u) ? u.GetLeftPart(UriPartial.Authority) : string.Empty;
        }

        /// <summary>
        /// Title case; lowerRest first lowers the text, so upper-case words are changed too.
        /// </summary>
        public static string Proper(string name, bool lowerRest)
        {
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(lowerRest ? name.ToLowerInvariant() : name);
        }

        /// <summary>
        /// The upper-cased first letter of each word, e.g. "de la Cruz" gives "DLC".
        /// </summary>
        public static string Acronym(string text)
        {
            return new string(text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0])).ToArray());
        }
    }
}
