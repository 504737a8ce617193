/*
 * Creates Database objects from a connection string in an environment variable, and copies an
 * in-memory DataTable into a new single-'#' temp table so that SQL run later on the same open
 * connection can join against it. The copy first issues CREATE TABLE with column types mapped from
 * the .NET column types, then one parameterised INSERT per row. Both run on the caller's
 * connection, which must be open and stay open while the table is needed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Core
{
    /// <summary>
    /// 数据库服务
    /// </summary>
    public static class DatabaseService
    {
        /// <summary>
        /// 保存连接串的环境变量名
        /// </summary>
        public const string ConnectionStringVariable = "TORVOZA_FGS_DB";

        /// <summary>
        /// 按环境变量 TORVOZA_FGS_DB 的连接串新建数据库对象
        /// </summary>
        public static Database NewDatabase()
        {
            // The variable is read on every call, so a changed value takes effect for the next
            // Database made.
            string connectionString = Environment.GetEnvironmentVariable(ConnectionStringVariable);
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new InvalidOperationException("环境变量 " + ConnectionStringVariable + " 未设置数据库连接串");
            return new Database(connectionString);
        }

        /// <summary>
        /// 新的全局临时表名（其它连接也可读取）
        /// </summary>
        public static string NewTempTableName()
        {
            // A '##' name is visible to other connections, unlike the '#' tables made below; the
            // GUID's 32 hex digits keep names apart.
            return "##" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 把 DataTable 写入该连接上的新临时表，返回临时表名
        /// </summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable table)
        {
            string tableName = "#" + Guid.NewGuid().ToString("N");
            List<string> columns = new List<string>();
            List<string> fields = new List<string>();
            List<string> parameters = new List<string>();
            foreach (DataColumn column in table.Columns)
            {
                // Every column is declared NULL so that DBNull cells can be inserted.
                columns.Add(string.Format("[{0}] {1} NULL", column.ColumnName, GetSqlType(column.DataType)));
                fields.Add("[" + column.ColumnName + "]");
                parameters.Add("@P" + parameters.Count);
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("CREATE TABLE " + tableName + " (" + string.Join(", ", columns) + ")");
            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();

            // The INSERT text is built once and is the same for every row; only the bound values
            // change.
            sb.Length = 0;
            sb.AppendLine("INSERT INTO " + tableName + " (" + string.Join(", ", fields) + ")");
            sb.AppendLine("VALUES (" + string.Join(", ", parameters) + ")");
            foreach (DataRow row in table.Rows)
            {
                // Deleted rows are skipped because reading their current values would throw.
                if (row.RowState == DataRowState.Deleted) continue;
                cmd = db.GetSqlStringCommand(sb.ToString());
                // Parameter types come from GetDbType, which mirrors GetSqlType: a decimal column,
                // for example, is created as NUMERIC(18,4) and bound as DbType.Decimal.
                for (int i = 0; i < table.Columns.Count; i++)
                    db.AddInParameter(cmd, "P" + i, GetDbType(table.Columns[i].DataType), row[i]);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }
            return tableName;
        }

        private static string GetSqlType(Type type)
        {
            if (type == typeof(int) || type == typeof(short) || type == typeof(byte)) return "INT";
            if (type == typeof(long)) return "BIGINT";
            if (type == typeof(decimal) || type == typeof(double) || type == typeof(float)) return "NUMERIC(18,4)";
            if (type == typeof(bool)) return "BIT";
            if (type == typeof(DateTime)) return "DATETIME";
            // Any other type, including string and Guid, becomes NVARCHAR(4000).
            return "NVARCHAR(4000)";
        }

        private static DbType GetDbType(Type type)
        {
            if (type == typeof(int) || type == typeof(short) || type == typeof(byte)) return DbType.Int32;
            if (type == typeof(long)) return DbType.Int64;
            if (type == typeof(decimal) || type == typeof(double) || type == typeof(float)) return DbType.Decimal;
            if (type == typeof(bool)) return DbType.Boolean;
            if (type == typeof(DateTime)) return DbType.DateTime;
            return DbType.String;
        }
    }
}
