/*
 * Declares constants and plain holders with no logic: media type strings, two-character message
 * prefixes, a request parameter of name, type index and text value, five kinds of SQL change, and
 * an import column pairing field and header with a MySQL type and value.
 */
using System;
using MySqlConnector;

namespace TWebApi {
  public static class TapUtil {
    public const string APLIK_JSON = "application/json";
    public const string TEXT_HTML = "text/html";
    public const string TEXT_PLAIN = "text/plain";
    public const string INFO_PREFIX = "I:";
    public const string WARN_PREFIX = "W:";
    public const string DANG_PREFIX = "D:";
    public const string ERR_PREFIX = "E:";
  }

  /// <summary>
  /// Type indexes TWebUtil.ParamValue, ParamEmpty and SqlDataTypes.
  /// </summary>
  public class RequestParam {
    public string Name;
    public int Type;
    public string Value;
  }

  public enum SqlTranType : byte {
    Insert,
    Update,
    UpdateField,
    Delete,
    Execute
  }

  public class ImportData {
    public string Field;
    public string Header;
    public int Index;
    public MySqlDbType Type;
    public object Value;
    public Func<string, object> ValueFunc;
    public string StrValue;
  }
}
