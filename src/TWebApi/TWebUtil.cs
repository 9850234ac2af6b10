using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Configuration;
using System.Web.Hosting;
using MySqlConnector;
using TLibs;

namespace TWebApi {
  public static class TWebUtil {
    public class Progress {
      public uint Index;
      public uint MaxIndex;
    }

    public const string CustomVersion = "1.0.0";

    private static readonly JilFormatter1.JilMediaTypeFormatter _jilFormatter = new JilFormatter1.JilMediaTypeFormatter();
    private static readonly ConcurrentDictionary<int, Progress> _progress = new ConcurrentDictionary<int, Progress>();

    // RequestParam.Type: 0 string, 1 int, 2 uint, 3 decimal, 4 date (int yyyymmdd), 5 byte, 6 ushort, 7 long.
    public static readonly MySqlDbType[] SqlDataTypes = {
      MySqlDbType.VarChar, MySqlDbType.Int32, MySqlDbType.UInt32, MySqlDbType.NewDecimal,
      MySqlDbType.Int32, MySqlDbType.UByte, MySqlDbType.UInt16, MySqlDbType.Int64
    };

    /// <summary>
    /// Numbers are parsed with the invariant culture; empty text gives 0.
    /// </summary>
    public static readonly Func<string, object>[] ParamValue = {
      s => s,
      s => IsBlank(s) ? 0 : int.Parse(s, CultureInfo.InvariantCulture),
      s => IsBlank(s) ? 0u : uint.Parse(s, CultureInfo.InvariantCulture),
      s => IsBlank(s) ? 0m : decimal.Parse(s, NumberStyles.Number, CultureInfo.InvariantCulture),
      s => IsBlank(s) ? 0 : int.Parse(s, CultureInfo.InvariantCulture),
      s => IsBlank(s) ? (byte)0 : byte.Parse(s, CultureInfo.InvariantCulture),
      s => IsBlank(s) ? (ushort)0 : ushort.Parse(s, CultureInfo.InvariantCulture),
      s => IsBlank(s) ? 0L : long.Parse(s, CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Text is empty when it is ""; a number also when it is "0".
    /// </summary>
    public static readonly Func<string, bool>[] ParamEmpty = {
      s => string.IsNullOrEmpty(s),
      IsZero, IsZero, IsZero, IsZero, IsZero, IsZero, IsZero
    };

    private static bool IsBlank(string s) {
      return string.IsNullOrWhiteSpace(s);
    }

    private static bool IsZero(string s) {
      return IsBlank(s) || s.Trim() == "0";
    }

    /// <summary>
    /// Connection settings come from the MySqlConnector connection string in the setting
    /// userDbSetting; the general database is named in the SQL itself.
    /// </summary>
    public static void Initialize(string generalDbSetting, string userDbSetting, string arg3, string arg4) {
      MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder(AppSettings(userDbSetting, string.Empty));
      TApp.Server = csb.Server;
      TApp.Database = csb.Database;
      TApp.Uid = csb.UserID;
      TApp.Pwd = csb.Password;
      TConnection.Port = csb.Port;

      string baseDir = HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory;
      TApp.AppDir = Path.Combine(baseDir, "App_Data") + Path.DirectorySeparatorChar;
      TApp.TempDir = TApp.AppDir + "temp" + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// With key "" the whole setting, else the value of key in its "key=value;..." pairs; "" when
    /// either is missing.
    /// </summary>
    public static string AppSettings(string name, string key) {
      string value = WebConfigurationManager.AppSettings[name] ?? string.Empty;
      if (key.Length == 0)
        return value;
      foreach (string pair in value.Split(';')) {
        int at = pair.IndexOf('=');
        if (at > 0 && string.Equals(pair.Substring(0, at).Trim(), key, StringComparison.OrdinalIgnoreCase))
          return pair.Substring(at + 1).Trim();
      }
      return string.Empty;
    }

    public static JsonResult<object> OkNull() {
      return new JsonResult<object>(null);
    }

    public static JsonResult<T> OkJson<T>(T value) {
      return new JsonResult<T>(value);
    }

    public static async Task<T> RequestJson<T>(HttpRequestMessage request) {
      Stream stream = await request.Content.ReadAsStreamAsync();
      return (T)await _jilFormatter.ReadFromStreamAsync(typeof(T), stream, request.Content, null);
    }

    public static Task<string> RequestString(HttpRequestMessage request) {
      return request.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// One parameter per RequestParam, named by it, then extra empty places; an empty array for null.
    /// </summary>
    public static MySqlParameter[] GetPars(RequestParam[] pars, int extra = 0) {
      if (pars == null)
        return new MySqlParameter[0];
      MySqlParameter[] ps = new MySqlParameter[pars.Length + extra];
      for (int i = 0; i < pars.Length; i++) {
        ps[i] = NewPar(pars[i].Name, pars[i]);
      }
      return ps;
    }

    /// <summary>
    /// For pars[start..start+count): fields "a,b", values "VALUES (@a,@b" (the caller closes it);
    /// ps has extra empty places after the parameters.
    /// </summary>
    public static void InsertSql(RequestParam[] pars, int start, int count, int extra, out MySqlParameter[] ps, out StringBuilder fields, out StringBuilder values) {
      ps = new MySqlParameter[count + extra];
      fields = new StringBuilder();
      values = new StringBuilder("VALUES (");
      for (int i = 0; i < count; i++) {
        RequestParam p = pars[start + i];
        if (i > 0) {
          fields.Append(',');
          values.Append(',');
        }
        fields.Append(p.Name);
        values.Append('@').Append(p.Name);
        ps[i] = NewPar("@" + p.Name, p);
      }
    }

    /// <summary>
    /// For pars[start..start+count): sets "a=@a,b=@b"; ps has extra empty places after the parameters.
    /// </summary>
    public static void UpdateSql(RequestParam[] pars, int start, int count, int extra, out MySqlParameter[] ps, out StringBuilder sets) {
      ps = new MySqlParameter[count + extra];
      sets = new StringBuilder();
      for (int i = 0; i < count; i++) {
        RequestParam p = pars[start + i];
        if (i > 0)
          sets.Append(',');
        sets.Append(p.Name).Append("=@").Append(p.Name);
        ps[i] = NewPar("@" + p.Name, p);
      }
    }

    /// <summary>
    /// Turns sets into "UPDATE table SET " + sets + where.
    /// </summary>
    public static void UpdateSql(string table, StringBuilder sets, string where) {
      sets.Insert(0, "UPDATE " + table + " SET ");
      sets.Append(where);
    }

    private static MySqlParameter NewPar(string name, RequestParam p) {
      return TConnection.Parameter(name, SqlDataTypes[p.Type], ParamValue[p.Type](p.Value));
    }

    public static string UploadPar(this NameValueCollection pars, string name) {
      return pars.Get(name) ?? string.Empty;
    }

    public static void InitProgress(int id, uint index, uint maxIndex) {
      _progress[id] = new Progress { Index = index, MaxIndex = maxIndex };
    }

    public static void SetProgress(int id, uint index) {
      if (_progress.TryGetValue(id, out Progress p))
        p.Index = index;
    }

    public static void CloseProgress(int id) {
      _progress.TryRemove(id, out _);
    }

    public static Progress GetProgress(int id) {
      return _progress.TryGetValue(id, out Progress p) ? p : null;
    }
  }
}
