/*
 * Imports rows from an Excel sheet into a MySQL table, matching table fields to sheet column
 * headers whose names come from the upload parameters. ImportRows passes two callbacks to
 * TExcel.ReadAll. The first resolves each ImportData's column index from the header row. The
 * second reads each row's strings, converts them through each entry's ValueFunc, and inserts the
 * row, or updates it by Name in lookup mode. GetDictArr gathers the distinct upper-cased codes of
 * chosen columns, which InvalidCodes or InvalidValues then check against a table or a fixed list.
 */
using System;
using System.Net.Http;
using System.Web;
using MySqlConnector;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.Http;
using ExcelDataReader;
using System.Text;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using Jil;
using System.Linq;
using TLibs;

namespace TWebApi {
  public class ImportExcel {
    /// <summary>
    /// Order matters: AddRow emits columns in this order, and lookup mode requires the Name entry
    /// at index 0.
    /// </summary>
    private List<ImportData> headers = new List<ImportData>();

    /// <summary>
    /// Every field starts with the same SQL type and converter; SetValueFunc can change single
    /// fields afterwards.
    /// </summary>
    public ImportExcel(NameValueCollection pars, string[] fields, MySqlDbType type = MySqlDbType.VarChar, Func<string, object> valueFunc = null) {
      AddHeaders(pars, fields, type, valueFunc);
    }

    public List<ImportData> Headers {
      get { return headers; }
    }

    /// <summary>
    /// Linear search where the first match wins; a field never added throws, naming the field.
    /// </summary>
    public string GetHeader(string field) {
      foreach( ImportData i in headers ) {
        if( i.Field == field ) {
          return i.Header;
        }
      }
      throw new Exception(string.Format("brak kolumny w pliku Excel: {0}", field));
    }

    public void AddHeader(NameValueCollection pars, string field, MySqlDbType type = MySqlDbType.VarChar, Func<string, object> valueFunc = null) {
      if (valueFunc == null) {
        // The identity converter keeps the raw cell string as the value.
        valueFunc = (a) => a;
      }
      // Index stays -1 until SetIndexes resolves the header against the sheet.
      headers.Add(new ImportData() { Field = field, Header = pars.UploadPar(field), Index = -1, Type = type, Value = null, ValueFunc = valueFunc });
    }

    public void AddHeaders(NameValueCollection pars, string[] fields, MySqlDbType type = MySqlDbType.VarChar, Func<string, object> valueFunc = null) {
      foreach( string field in fields ) {
        AddHeader(pars, field, type, valueFunc);
      }
    }

    /// <summary>
    /// Must run before SetValues, which reads cells by these indexes.
    /// </summary>
    public void SetIndexes(IExcelDataReader reader) {
      foreach( ImportData i in headers ) {
        i.Index = reader.HeaderIndex(i.Header);
      }
    }

    public void SetValues(IExcelDataReader reader) {
      foreach( ImportData i in headers ) {
        string v = reader.ReadString(i.Index);
        i.StrValue = v;
        // StrValue keeps the raw text for AddField and the Name lookup, while Value holds the
        // converted form.
        i.Value = i.ValueFunc(v);
      }
    }

    /// <summary>
    /// Only the first entry with a matching field is changed.
    /// </summary>
    public void SetValueFunc(string field, MySqlDbType type, Func<string, object> valueFunc) {
      foreach( ImportData i in headers ) {
        if( i.Field == field ) {
          i.Type = type;
          i.ValueFunc = valueFunc;
          return;
        }
      }
      throw new Exception(string.Format("brak kolumny w pliku Excel: {0}", field));
    }

    public void SetValueFunc(string[] fields, MySqlDbType type, Func<string, object> valueFunc) {
      foreach (string f in fields) {
        SetValueFunc(f, type, valueFunc);
      }
    }

    /// <summary>
    /// Returns one dictionary per field, in the same order, whose keys are distinct upper-cased
    /// codes and whose values are 0 placeholders for InvalidCodes to fill. Example: if column A
    /// holds "x", "X" and "", then dicts[0] ends with keys "" and "X".
    /// </summary>
    public Dictionary<string, uint>[] GetDictArr(string fileName, string[] fields) {
      //nazwy kolumn z pliku Excel -> colIdxs
      int[] colIdxs;
      //wartości z kolumn Excel -> lista dicts
      Dictionary<string, uint>[] dicts;
      //indeksy, dane
      int i, iMax = fields.Length;

      colIdxs = new int[iMax];
      dicts = new Dictionary<string, uint>[iMax];
      for( i = 0; i < iMax; i++) {
        dicts[i] = new Dictionary<string, uint>();
        // The empty key is always present, so even a column with no codes gives a dictionary of
        // count 1; InvalidCodes skips it.
        dicts[i][string.Empty] = 0;
      }

      TExcel.ReadAll(fileName,
      (reader)=> {
        for (i = 0; i < iMax; i++) {
          colIdxs[i] = reader.HeaderIndex(GetHeader(fields[i]));
        }
      },
      (reader)=> {
        if(iMax > 1) {
          //wiele kolumn Excel
          for (i = 0; i < iMax; i++) {
            // Upper-casing merges codes that differ only in case, and empty cells add nothing.
            string codeUpp = reader.ReadString(colIdxs[i]).ToUpper();
            if (codeUpp.Length > 0) {
              dicts[i][codeUpp] = 0;
            }
          }
        } else {
          //1 kolumna Excel
          string codeUpp = reader.ReadString(colIdxs[0]).ToUpper();
          if (codeUpp.Length > 0) {
            dicts[0][codeUpp] = 0;
          }
        }
      });

      return dicts;
    }

    /// <summary>
    /// With isLookup, rows are matched by Name and updated instead of inserted; Name must be the
    /// first header because AddRow reads headers[0].
    /// </summary>
    public void ImportRows(TConnection conn, string tableName, string fileName, bool isLookup) {
      TExcel.ReadAll(fileName, (reader) => {
        this.SetIndexes(reader);
        // Checked in the header callback, so a wrong order fails before any row is written.
        if(isLookup && (headers[0].Field != "Name")) {
          throw new Exception("NameLookup: pierwsza kolumna musi mieć pole Name");
        }
      },
      (reader) => {
        this.SetValues(reader);
        // Each row is written to the database as soon as it is read.
        this.AddRow(conn, tableName, isLookup);
      });
    }

    /// <summary>
    /// Substring(1) below drops the first character of each list built by AddField, so every entry
    /// AddField appends must begin with one separator character.
    /// </summary>
    private uint AddRow(TConnection conn, string tableName, bool isLookup) {
      string fields = string.Empty, values = string.Empty, sets = string.Empty;
      List<MySqlParameter> pars = new List<MySqlParameter>();
      int i, iMax = headers.Count;

      // Field -> Header+Value
      for (i = 0; i < iMax; i++) {
        // Nazwy kolumn SQL
        TString.AddField(ref fields, ref values, ref sets, pars, headers[i].Field, headers[i].Type, headers[i].StrValue, headers[i].Value);
      }

      object id;
      if (isLookup) {
        //NameLookup: sprawdź czy wpis istnieje w tabeli:
        string name = headers[0].StrValue;
        //NameLookup: nie importuj pustej nazwy
        if (name.Length == 0) {
          // 0 signals that nothing was written, because a row with an empty name is skipped.
          return 0;
        }
        // A null result means no row has this Name yet, which falls through to the insert.
        id = conn.ExecScalar($"SELECT Id FROM {tableName} WHERE Name=@Name",
          TConnection.Parameter("Name", MySqlDbType.VarChar, name));
      } else {
        id = null;
      }

      if (id == null) {
        long lastId;
        int rows;

        // Insert
        conn.ExecNonQuery($"INSERT INTO {tableName} ({fields.Substring(1)}) VALUES ({values.Substring(1)})", out lastId, out rows, pars.ToArray());

        return (uint)lastId;
      } else {
        // Added after the field parameters so the UPDATE's WHERE clause can bind @Id.
        pars.Add(TConnection.Parameter("Id", MySqlDbType.UInt32, id));
        // Update
        conn.ExecNonQuery($"UPDATE {tableName} SET {sets.Substring(1)} WHERE Id=@Id", pars.ToArray());

        return Convert.ToUInt32(id);
      }
    }

    /// <summary>
    /// Reports dictionary keys absent from validArr. Array.IndexOf compares exactly, so validArr
    /// must match the upper-cased keys from GetDictArr.
    /// </summary>
    public string InvalidValues(string[] validArr, Dictionary<string, uint> valuesDict, string info = "") {
      if( valuesDict.Count == 0 ) 
        return string.Empty;
      StringBuilder invalidStr = new StringBuilder();

      foreach( string code in valuesDict.Keys ) {
        if (Array.IndexOf(validArr, code) == -1) {
          invalidStr.Append(", " + code);
        }
      }

      // Remove(0, 2) drops the leading ", ", for example turning ", A, B" into "A, B".
      string invalid = invalidStr.Length == 0 ? string.Empty : invalidStr.Remove(0, 2).ToString();

      // Given a non-empty info, invalid entries raise an exception instead of being returned.
      if(info.Length > 0 && invalid.Length > 0)
        throw new Exception(string.Format("Błędne wartości dla wyliczenia «{0}»: {1}.", info, invalid));

      return invalid;
    }

    public string InvalidCodes(TConnection conn, string tableName, Dictionary<string, uint> codesDict, string info = "") {
      StringBuilder invalidStr = new StringBuilder();

      // One parameter object is reused, and its value is reset for each code.
      MySqlParameter code = TConnection.Parameter("Code", MySqlDbType.VarChar, string.Empty);
      string query = "SELECT Id FROM " + tableName + " WHERE Code=@Code";

      // A single pooled command serves every lookup in the loop.
      using (PooledCommand pooledCmd = new PooledCommand(conn, out MySqlCommand cmd)) {
        // ToList snapshots the keys because the loop writes into codesDict, which would otherwise
        // break enumeration; the empty key is skipped.
        foreach (string codeUpp in codesDict.Keys.Where(key => key.Length > 0).ToList()) {
          code.Value = codeUpp;

          object scalar = TConnection.NewScalar(cmd, query, code);
          if (scalar == null) {
            invalidStr.Append(", " + codeUpp);
          } else {
            // Each valid code's placeholder 0 is replaced by the Id found in the table.
            codesDict[codeUpp] = Convert.ToUInt32(scalar);
          }
        }
      }

      string invalid = invalidStr.Length == 0 ? string.Empty : invalidStr.Remove(0, 2).ToString();

      if (info.Length > 0 && invalid.Length > 0)
        throw new Exception(string.Format("Brak definicji «{0}»: {1}.", info, invalid));

      return invalid;
    }
  }
}
