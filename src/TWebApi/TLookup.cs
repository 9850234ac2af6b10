/*
 * Caches database lookup rows and code-to-id mappings in process memory, using table and field
 * enum values as indexes into fixed arrays. Initialize must run first: it sizes the Tables,
 * Fields, row and code arrays from the counts, stores the three callbacks and signals ready.
 * Before that the arrays are null and any lookup throws NullReferenceException. A read checks the
 * table's dictionary and, on a miss, runs one query through a single shared TConnection. A found
 * row is then stored and reported through the row-loaded callback. The delete methods evict one
 * entry and pass its key to the matching callback.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using TLibs;

namespace TWebApi {
  public enum TableIndex { }

  public enum FieldIndex { }

  public enum CacheKey { }

  public class TableData {
    public string TableName;
    public FieldIndex[] FieldIndexes;
  }

  /// <summary>
  /// In-process cache of lookup rows (by table and id) and of code ids (by table and code); a row
  /// holds the table's FieldIndexes columns as strings. Misses are not cached.
  /// </summary>
  public static class TLookup {
    /// <summary>
    /// Values are positional: _values[i] belongs to _fields[i], in the order of the table's
    /// FieldIndexes, so a lookup is a linear search over that small array.
    /// </summary>
    public class TableRow {
      private readonly FieldIndex[] _fields;
      private readonly string[] _values;

      public TableRow(FieldIndex[] fields, string[] values) {
        _fields = fields;
        _values = values;
      }

      /// <summary>
      /// "" for a field the row lacks.
      /// </summary>
      public string GetString(FieldIndex field) {
        int at = Array.IndexOf(_fields, field);
        return at < 0 ? string.Empty : _values[at];
      }

      public string GetNumericString(FieldIndex field) {
        string s = GetString(field);
        // A missing field or a NULL column (held as "") reads as "0", so GetByte and GetUShort
        // give 0 instead of failing to parse an empty string.
        return s.Length == 0 ? "0" : s;
      }
    }

    public static (TableIndex, TableData)[] Tables;
    public static (FieldIndex, string)[] Fields;

    private static readonly TConnection _conn = new TConnection();
    private static readonly TableRow _emptyRow = new TableRow(new FieldIndex[0], new string[0]);
    private static ConcurrentDictionary<uint, TableRow>[] _rows;
    private static ConcurrentDictionary<string, uint>[] _codes;
    private static Action<TableIndex, uint> _rowLoaded, _rowDeleted;
    private static Action<TableIndex, string> _codeDeleted;

    /// <summary>
    /// Tables and Fields are stored at their enum values. The cache is in this process, so the
    /// cache keys, name and cacheUrl are not used; ready is called with branchId once set up.
    /// </summary>
    public static Task Initialize(byte branchId, TableIndex tableCount, FieldIndex fieldCount, CacheKey idCache, CacheKey codeCache, CacheKey objectCache,
        (TableIndex, TableData)[] tables, (FieldIndex, string)[] fields, Action<TableIndex, uint> rowLoaded, Action<TableIndex, uint> rowDeleted,
        Action<TableIndex, string> codeDeleted, Action<byte> ready, string name, string cacheUrl) {
      // Any entry whose enum value is at or beyond tableCount throws IndexOutOfRangeException, and
      // any index that no entry names keeps a default tuple with null TableData.
      Tables = new (TableIndex, TableData)[(int)tableCount];
      foreach ((TableIndex, TableData) t in tables)
        Tables[(int)t.Item1] = t;
      Fields = new (FieldIndex, string)[(int)fieldCount];
      foreach ((FieldIndex, string) f in fields)
        Fields[(int)f.Item1] = f;
      _rows = new ConcurrentDictionary<uint, TableRow>[(int)tableCount];
      _codes = new ConcurrentDictionary<string, uint>[(int)tableCount];
      for (int i = 0; i < (int)tableCount; i++) {
        _rows[i] = new ConcurrentDictionary<uint, TableRow>();
        // Code keys compare ignoring case, so "ab1" and "AB1" share one cached id.
        _codes[i] = new ConcurrentDictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
      }
      _rowLoaded = rowLoaded;
      _rowDeleted = rowDeleted;
      _codeDeleted = codeDeleted;
      ready(branchId);
      return Task.CompletedTask;
    }

    /// <summary>
    /// An empty row when the table has no row with that id.
    /// </summary>
    public static TableRow GetTableRowX(TableIndex table, uint id) {
      if (_rows[(int)table].TryGetValue(id, out TableRow row))
        return row;

      TableData data = Tables[(int)table].Item2;
      // With FieldIndexes {2, 5}, Fields[2] = "name" and Fields[5] = "qty", this gives
      // "`name`,`qty`", so reader column i matches FieldIndexes[i].
      string columns = string.Join(",", data.FieldIndexes.Select(f => "`" + Fields[(int)f].Item2 + "`"));
      using (new PooledReader(_conn, out MySqlDataReader reader, $"SELECT {columns} FROM {data.TableName} WHERE id=@id",
          TConnection.Parameter("@id", MySqlDbType.UInt32, id))) {
        // The shared empty row is returned without being cached, so a row inserted later under
        // this id is found on the next call.
        if (!reader.Read())
          return _emptyRow;
        string[] values = new string[data.FieldIndexes.Length];
        for (int i = 0; i < values.Length; i++)
          values[i] = ToText(reader.GetValue(i));
        row = new TableRow(data.FieldIndexes, values);
      }
      // The row is stored before _rowLoaded runs, so the callback already finds it in the cache.
      _rows[(int)table][id] = row;
      _rowLoaded(table, id);
      return row;
    }

    public static TableRow GetRowX(TableIndex table, uint id) {
      return GetTableRowX(table, id);
    }

    public static string GetStringX(TableIndex table, FieldIndex field, uint id) {
      return GetTableRowX(table, id).GetString(field);
    }

    public static string GetString(TableRow row, TableIndex table, FieldIndex field) {
      return row.GetString(field);
    }

    /// <summary>
    /// byte.Parse throws OverflowException for text above 255, e.g. a stored 300.
    /// </summary>
    public static byte GetByte(TableRow row, TableIndex table, FieldIndex field) {
      return byte.Parse(row.GetNumericString(field), CultureInfo.InvariantCulture);
    }

    public static ushort GetUShort(TableRow row, TableIndex table, FieldIndex field) {
      return ushort.Parse(row.GetNumericString(field), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 0 when no row has that code.
    /// </summary>
    public static uint GetCodeId(TableIndex table, string code) {
      if (_codes[(int)table].TryGetValue(code, out uint id))
        return id;
      // The query has no LIMIT, and ExecScalar keeps the first column of the first row returned.
      object o = _conn.ExecScalar($"SELECT id FROM {Tables[(int)table].Item2.TableName} WHERE code=@code",
        TConnection.Parameter("@code", MySqlDbType.VarChar, code));
      // An unknown code is not cached, so each lookup of it queries the database again.
      if (o == null)
        return 0;
      id = Convert.ToUInt32(o);
      _codes[(int)table][code] = id;
      return id;
    }

    /// <summary>
    /// The callback runs even when the id was not cached, and DeleteCode behaves the same way for
    /// codes.
    /// </summary>
    public static void DeleteRow(TableIndex table, uint id) {
      _rows[(int)table].TryRemove(id, out _);
      _rowDeleted(table, id);
    }

    public static void DeleteCode(TableIndex table, string code) {
      _codes[(int)table].TryRemove(code, out _);
      _codeDeleted(table, code);
    }

    /// <summary>
    /// NULL gives ""; a tinyint(1) read as bool gives "1" or "0".
    /// </summary>
    private static string ToText(object value) {
      if (value == DBNull.Value)
        return string.Empty;
      if (value is bool b)
        return b ? "1" : "0";
      return Convert.ToString(value, CultureInfo.InvariantCulture);
    }
  }
}
