using System;
using System.Collections.Generic;
using System.Globalization;
using MySqlConnector;

namespace TLibs
{
    public static class TSql
    {
        /// <summary>
        /// The current row as strings: NULL gives null, dates "yyyy-MM-dd HH:mm:ss", numbers in
        /// invariant culture.
        /// </summary>
        public static string[] ReadRow(MySqlDataReader reader, int fieldCount)
        {
            var row = new string[fieldCount];
            for (int i = 0; i < fieldCount; i++)
            {
                var o = reader.GetValue(i);
                row[i] = o == DBNull.Value ? null : o is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(o, CultureInfo.InvariantCulture);
            }
            return row;
        }

        public static void ReadAll(MySqlDataReader reader, List<string[]> rows)
        {
            int n = reader.FieldCount;
            while (reader.Read())
                rows.Add(ReadRow(reader, n));
        }

        /// <summary>
        /// code when the table's code column does not hold it, else the first free of code+"1",
        /// code+"2", ...
        /// </summary>
        public static string UniqueCode(TConnection conn, string table, string code)
        {
            var result = code;
            var par = TConnection.Parameter("@code", MySqlDbType.VarChar, code);
            conn.ExecAction(cmd =>
            {
                for (int i = 1; TConnection.NewScalar(cmd, $"SELECT 1 FROM {table} WHERE code=@code LIMIT 1", par) != null; i++)
                    par.Value = result = code + i;
            });
            return result;
        }

        /// <summary>
        /// CHECK TABLE for each comma-separated table and REPAIR TABLE for those whose last message
        /// is not OK; gives every result row (Table, Op, Msg_type, Msg_text).
        /// </summary>
        public static List<string[]> CheckRepairTables(TConnection conn, string tables)
        {
            var rows = new List<string[]>();
            foreach (var t in tables.Split(','))
            {
                var table = t.Trim();
                if (table.Length == 0)
                    continue;
                int first = rows.Count;
                using (new PooledReader(conn, out MySqlDataReader reader, "CHECK TABLE " + table))
                    ReadAll(reader, rows);
                if (rows.Count == first || !string.Equals(rows[rows.Count - 1][3], "OK", StringComparison.OrdinalIgnoreCase))
                {
                    using (new PooledReader(conn, out MySqlDataReader reader, "REPAIR TABLE " + table))
                        ReadAll(reader, rows);
                }
            }
            return rows;
        }
    }
}
