using System;
using System.Data;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace TLibs
{
    /// <summary>
    /// Connection settings only: each call opens its own pooled connection from TApp's settings and
    /// closes it, so one instance can be shared by concurrent requests.
    /// </summary>
    public class TConnection
    {
        public static uint Port = 3306;

        internal MySqlConnection Open()
        {
            var conn = new MySqlConnection(new MySqlConnectionStringBuilder
            {
                Server = TApp.Server, Database = TApp.Database, UserID = TApp.Uid, Password = TApp.Pwd,
                Port = Port, AllowUserVariables = true
            }.ConnectionString);
            conn.Open();
            return conn;
        }

        public void ExecNonQuery(string sql, params MySqlParameter[] pars)
        {
            ExecAction(cmd => NewNonQuery(cmd, sql, pars));
        }

        /// <summary>
        /// A CALL reports no insert id of its own, so lastId then comes from the session's
        /// LAST_INSERT_ID(), which the pool resets when a connection is given back.
        /// </summary>
        public void ExecNonQuery(string sql, out long lastId, out int rows, params MySqlParameter[] pars)
        {
            long id = 0;
            int count = 0;
            ExecAction(cmd =>
            {
                Prepare(cmd, sql, pars);
                count = cmd.ExecuteNonQuery();
                id = cmd.LastInsertedId;
                if (id <= 0)
                    id = Convert.ToInt64(NewScalar(cmd, "SELECT LAST_INSERT_ID()"));
            });
            lastId = id;
            rows = count;
        }

        public object ExecScalar(string sql, params MySqlParameter[] pars)
        {
            object o = null;
            ExecAction(cmd => o = NewScalar(cmd, sql, pars));
            return o;
        }

        public void ExecAction(Action<MySqlCommand> action)
        {
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                try { action(cmd); }
                finally { cmd.Parameters.Clear(); }
            }
        }

        public static MySqlParameter Parameter(string name, MySqlDbType type, object value)
        {
            return new MySqlParameter(name, type) { Value = value };
        }

        /// <summary>
        /// Null both when there is no row and when the value is NULL.
        /// </summary>
        public static object NewScalar(MySqlCommand cmd, string sql, params MySqlParameter[] pars)
        {
            Prepare(cmd, sql, pars);
            var o = cmd.ExecuteScalar();
            return o == DBNull.Value ? null : o;
        }

        public static void NewNonQuery(MySqlCommand cmd, string sql, params MySqlParameter[] pars)
        {
            Prepare(cmd, sql, pars);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// A bare name runs as that stored procedure (parameters matched by name); "exec name @a, @b"
        /// is sent as "CALL name(@a, @b)".
        /// </summary>
        internal static void Prepare(MySqlCommand cmd, string sql, MySqlParameter[] pars)
        {
            var m = Regex.Match(sql, @"^\s*exec\s+([\w.$`]+)\s*(.*?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (m.Success)
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = "CALL " + m.Groups[1].Value + "(" + m.Groups[2].Value + ")";
            }
            else if (Regex.IsMatch(sql, @"^\s*[\w.$`]+\s*$"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = sql.Trim();
            }
            else
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = sql;
            }
            cmd.Parameters.Clear();
            if (pars != null)
                cmd.Parameters.AddRange(pars);
        }
    }
}
