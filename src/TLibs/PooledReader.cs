/*
 * Ties a pooled MySQL connection, its command and a reader to one using block; Dispose releases
 * the reader, then the command and its connection. PooledReaderCommand pairs a reader with a
 * second command on its own connection.
 */
using System;
using MySqlConnector;

namespace TLibs
{
    /// <summary>
    /// Opens a pooled connection and runs sql as a reader; Dispose closes the reader and gives the
    /// connection back.
    /// </summary>
    public class PooledReader : IDisposable
    {
        readonly PooledCommand command;
        readonly MySqlDataReader dataReader;

        public PooledReader(TConnection conn, out MySqlDataReader reader, string sql, params MySqlParameter[] pars)
        {
            command = new PooledCommand(conn, out MySqlCommand cmd);
            // A throwing constructor leaves nothing for the caller to dispose, so a failed prepare
            // or execute gives the connection back here and rethrows.
            try
            {
                TConnection.Prepare(cmd, sql, pars);
                reader = dataReader = cmd.ExecuteReader();
            }
            catch
            {
                command.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // The reader closes before the command and connection it reads from.
            dataReader.Dispose();
            command.Dispose();
        }
    }

    public class PooledCommand : IDisposable
    {
        readonly MySqlConnection connection;
        readonly MySqlCommand command;

        public PooledCommand(TConnection conn, out MySqlCommand cmd)
        {
            connection = conn.Open();
            cmd = command = connection.CreateCommand();
        }

        public void Dispose()
        {
            // Clearing removes the caller's parameter objects from this command before it and its
            // connection are disposed.
            command.Parameters.Clear();
            command.Dispose();
            connection.Dispose();
        }
    }

    /// <summary>
    /// A reader and, on a second connection, a command that can write while the reader is open.
    /// </summary>
    public class PooledReaderCommand : IDisposable
    {
        readonly PooledReader pooledReader;
        readonly PooledCommand pooledCommand;

        public PooledReaderCommand(TConnection conn, out MyReader reader, out MySqlCommand modify, string sql, params MySqlParameter[] pars)
        {
            pooledReader = new PooledReader(conn, out MySqlDataReader dataReader, sql, pars);
            reader = new MyReader(dataReader);
            // The reader's connection is open by now, so if opening the second connection fails,
            // the reader is disposed before rethrowing.
            try
            {
                pooledCommand = new PooledCommand(conn, out modify);
            }
            catch
            {
                pooledReader.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            pooledReader.Dispose();
            pooledCommand.Dispose();
        }
    }
}
