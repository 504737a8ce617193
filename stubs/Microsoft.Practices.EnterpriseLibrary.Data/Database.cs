// Stand-in for the Enterprise Library data block's Database (not served by NuGet).
// It hands on to Microsoft.Data.Sqlite: each command's T-SQL is turned into SQLite's when it runs (TSql.cs).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public class Database
    {
        private static readonly Dictionary<SqliteConnection, List<string>> globalTemps = new Dictionary<SqliteConnection, List<string>>();
        private readonly string connectionString;

        /// <summary>
        /// Unlike Enterprise Library's abstract Database, which is built from a connection string
        /// and a provider factory, this concrete one always talks to SQLite.
        /// </summary>
        public Database(string connectionString)
        {
            // No pooling: a closed connection really closes, and its #temp tables go with it.
            this.connectionString = new SqliteConnectionStringBuilder(connectionString) { Pooling = false }.ToString();
        }

        public DbConnection CreateConnection()
        {
            SqliteConnection conn = new SqliteConnection(connectionString);
            // Beyond Enterprise Library's plain connection, each open turns on WAL and foreign
            // keys, and each close drops the ## tables this connection created.
            conn.StateChange += (sender, e) =>
            {
                if (e.CurrentState == ConnectionState.Open)
                {
                    using SqliteCommand cmd = conn.CreateCommand();
                    cmd.CommandText = "PRAGMA journal_mode = WAL; PRAGMA foreign_keys = ON;";
                    cmd.ExecuteNonQuery();
                }
                else if (e.CurrentState == ConnectionState.Closed)
                {
                    DropGlobalTemps(conn);
                }
            };
            return conn;
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            return new TSqlCommand(this) { CommandText = query };
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            DbParameter p = command.CreateParameter();
            p.ParameterName = name;
            p.DbType = dbType;
            p.Value = value ?? DBNull.Value;
            command.Parameters.Add(p);
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            return ((TSqlCommand)command).Run(out _);
        }

        public object ExecuteScalar(DbCommand command)
        {
            return command.ExecuteScalar();
        }

        /// <summary>A ##table lives until the connection that made it closes.</summary>
        internal static void TrackGlobalTemp(SqliteConnection conn, string name, bool created)
        {
            lock (globalTemps)
            {
                if (!globalTemps.TryGetValue(conn, out List<string> names))
                    globalTemps[conn] = names = new List<string>();
                names.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (created) names.Add(name);
            }
        }

        private void DropGlobalTemps(SqliteConnection conn)
        {
            List<string> names;
            lock (globalTemps)
            {
                if (!globalTemps.Remove(conn, out names) || names.Count == 0) return;
            }
            using SqliteConnection other = new SqliteConnection(connectionString);
            other.Open();
            foreach (string name in names)
            {
                using SqliteCommand cmd = other.CreateCommand();
                cmd.CommandText = "DROP TABLE IF EXISTS \"" + name.Replace("\"", "\"\"") + "\"";
                cmd.ExecuteNonQuery();
            }
        }
    }
}
