/*
 * Wraps a MySqlDataReader so callers read columns by index and get a type default instead of
 * DBNull. Each typed getter first fetches the raw value through the indexer. If that value is
 * DBNull, or null in the plain variants, it returns 0, false, an empty string or 1/1/1. Otherwise
 * it hands off to the reader's matching typed getter. Methods ending in X test only for DBNull.
 * The Str methods read the column as text through GetString and parse it, so numbers stored as
 * strings come back as numbers.
 */
using MySqlConnector;

namespace TLibs
{
    public class MyReader
    {
        readonly MySqlDataReader dataReader;
        public MyReader(MySqlDataReader reader) { dataReader = reader; }
        /// <summary>
        /// Advances to the next row and returns false at the end; every getter reads the current
        /// row, so call this first.
        /// </summary>
        public bool Read() { return dataReader.Read(); }
        /// <summary>
        /// Any other value becomes text through ToString, so a numeric column yields its digits.
        /// </summary>
        public string GetString(int index) { object o = dataReader[index]; if (o != null && o != System.DBNull.Value) return o.ToString(); else return string.Empty; }
        /// <summary>
        /// Same as GetString except that only DBNull is tested.
        /// </summary>
        public string GetStringX(int index) { object o = dataReader[index]; if (o != System.DBNull.Value) return o.ToString(); else return string.Empty; }
        /// <summary>
        /// The indexer value serves only for the null test; the conversion itself is left to the
        /// reader's GetInt32.
        /// </summary>
        public int GetInt32(int index) { object o = dataReader[index]; if (o != null && o != System.DBNull.Value) return dataReader.GetInt32(index); else return 0; }
        public int GetInt32X(int index) { if (dataReader[index] != System.DBNull.Value) return dataReader.GetInt32(index); else return 0; }
        public uint GetUInt32(int index) { object o = dataReader[index]; if (o != null && o != System.DBNull.Value) return dataReader.GetUInt32(index); else return 0; }
        public uint GetUInt32X(int index) { if (dataReader[index] != System.DBNull.Value) return dataReader.GetUInt32(index); else return 0; }
        public long GetInt64(int index) { object o = dataReader[index]; if (o != null && o != System.DBNull.Value) return dataReader.GetInt64(index); else return 0; }
        public long GetInt64X(int index) { if (dataReader[index] != System.DBNull.Value) return dataReader.GetInt64(index); else return 0; }
        public ulong GetUInt64(int index) { object o = dataReader[index]; if (o != null && o != System.DBNull.Value) return dataReader.GetUInt64(index); else return 0; }
        public ulong GetUInt64X(int index) { if (dataReader[index] != System.DBNull.Value) return dataReader.GetUInt64(index); else return 0; }
        public ushort GetUInt16(int index) { object o = dataReader[index]; if (o != null && o != System.DBNull.Value) return dataReader.GetUInt16(index); else return 0; }
        public ushort GetUInt16X(int index) { if (dataReader[index] != System.DBNull.Value) return dataReader.GetUInt16(index); else return 0; }
        public byte GetByte(int index) { object o = dataReader[index]; if (o != null && o != System.DBNull.Value) return dataReader.GetByte(index); else return 0; }
        public byte GetByteX(int index) { if (dataReader[index] != System.DBNull.Value) return dataReader.GetByte(index); else return 0; }
        public decimal GetDecimal(int index) { object o = dataReader[index]; if (o != null && o != System.DBNull.Value) return dataReader.GetDecimal(index); else return decimal.Zero; }
        public decimal GetDecimalX(int index) { if (dataReader[index] != System.DBNull.Value) return dataReader.GetDecimal(index); else return decimal.Zero; }
        /// <summary>
        /// DBNull dates give 0; other dates pass through TConvert.ToDateInt.
        /// </summary>
        public int GetDateInt(int index) { object o = dataReader[index]; if (o != null && o != System.DBNull.Value) return TConvert.ToDateInt(dataReader.GetDateTime(index)); else return 0; }
        public int GetDateIntX(int index) { if (dataReader[index] != System.DBNull.Value) return TConvert.ToDateInt(dataReader.GetDateTime(index)); else return 0; }
        /// <summary>
        /// DBNull becomes DateTime(1, 1, 1), which equals DateTime.MinValue.
        /// </summary>
        public System.DateTime GetDateTime(int index) { object o = dataReader[index]; if (o != null && o != System.DBNull.Value) return dataReader.GetDateTime(index); else return new System.DateTime(1, 1, 1); }
        public System.DateTime GetDateTimeX(int index) { if (dataReader[index] != System.DBNull.Value) return dataReader.GetDateTime(index); else return new System.DateTime(1, 1, 1); }
        /// <summary>
        /// Short-circuiting means the reader's GetBoolean runs only for a real value; DBNull reads
        /// as false.
        /// </summary>
        public bool GetBoolean(int index) { object o = dataReader[index]; return o != null && o != System.DBNull.Value && dataReader.GetBoolean(index); }
        public bool GetBooleanX(int index) => dataReader[index] != System.DBNull.Value && dataReader.GetBoolean(index);
        /// <summary>
        /// Maps DBNull to a real null and returns any other value as is.
        /// </summary>
        public object GetValue(int index) { object o = dataReader[index]; if (o != System.DBNull.Value) return o; else return null; }
        /// <summary>
        /// Empty text, from DBNull or an empty string, gives 0; other text goes through byte.Parse,
        /// which throws for non-digits or for values above 255, e.g. "300".
        /// </summary>
        public byte StrByte(int index) { string s = GetString(index); if (s.Length > 0) return byte.Parse(s); else return 0; }
        public ushort StrUShort(int index) { string s = GetString(index); if (s.Length > 0) return ushort.Parse(s); else return 0; }
        public int StrInt(int index) { string s = GetString(index); if (s.Length > 0) return int.Parse(s); else return 0; }
        public uint StrUInt(int index) { string s = GetString(index); if (s.Length > 0) return uint.Parse(s); else return 0; }
        public long StrLong(int index) { string s = GetString(index); if (s.Length > 0) return long.Parse(s); else return 0; }
    }
}
