// Stands in for Jil (JSON, Options and its enums); the work is done by Newtonsoft.Json.
using System.IO;
using Newtonsoft.Json;

namespace Jil
{
    public enum DateTimeFormat { ISO8601 }

    public enum UnspecifiedDateTimeKindBehavior { IsLocal }

    public enum SerializationNameFormat { Verbatim }

    public class Options
    {
        internal readonly JsonSerializerSettings Settings = new JsonSerializerSettings();

        /// <summary>
        /// This stub applies only prettyPrint and excludeNulls; Jil also honours jsonp, the date
        /// format, inherited members, unspecified-kind dates and the name format.
        /// </summary>
        public Options(bool prettyPrint, bool excludeNulls, bool jsonp, DateTimeFormat dateFormat, bool includeInherited,
            UnspecifiedDateTimeKindBehavior unspecifiedDateTimeKindBehavior, SerializationNameFormat serializationNameFormat)
        {
            Settings.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
            Settings.NullValueHandling = excludeNulls ? NullValueHandling.Ignore : NullValueHandling.Include;
        }
    }

    public static class JSON
    {
        public static string Serialize(object data)
        {
            return JsonConvert.SerializeObject(data);
        }

        public static void Serialize(object data, TextWriter output, Options options)
        {
            JsonSerializer.Create(options.Settings).Serialize(output, data);
        }

        public static T Deserialize<T>(TextReader reader, Options options)
        {
            return (T)JsonSerializer.Create(options.Settings).Deserialize(reader, typeof(T));
        }
    }
}
