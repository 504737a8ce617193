// Part of the SQL Server stand-in: a command whose T-SQL text is translated for SQLite when it runs.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    internal sealed class TSqlCommand : DbCommand
    {
        private readonly Database database;
        private readonly SqliteCommand holder = new SqliteCommand();

        public TSqlCommand(Database database)
        {
            this.database = database;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection => holder.Parameters;

        /// <summary>
        /// Empty here, while SqlClient's SqlCommand.Cancel tries to stop a running batch;
        /// SqlCommand also enforces CommandTimeout, which this stub stores but never applies.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new SqliteParameter();

        /// <summary>Runs the batch on the command's connection and transaction, or on a connection of its own.</summary>
        internal DataSet Run(out int affected)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (DbParameter p in holder.Parameters)
                values[p.ParameterName.TrimStart('@')] = TSql.ToDbValue(p.Value, p.DbType);
            SqliteConnection conn = (SqliteConnection)Connection;
            bool own = conn == null;
            if (own)
            {
                conn = (SqliteConnection)database.CreateConnection();
                conn.Open();
            }
            try
            {
                return new TSql(conn, (SqliteTransaction)Transaction, values).Execute(CommandText, out affected);
            }
            finally
            {
                if (own) conn.Dispose();
            }
        }

        public override int ExecuteNonQuery()
        {
            Run(out int affected);
            return affected;
        }

        public override object ExecuteScalar()
        {
            DataSet ds = Run(out _);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0 || ds.Tables[0].Columns.Count == 0) return null;
            return ds.Tables[0].Rows[0][0];
        }

        /// <summary>
        /// The behavior flags are ignored, so CloseConnection never closes the connection; the
        /// batch has fully run before the reader exists.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Run(out _).CreateDataReader();
        }
    }
}
