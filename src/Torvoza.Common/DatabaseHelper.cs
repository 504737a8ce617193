/*
 * Runs one SQL string on a connection the caller has already opened, first binding the parameters
 * of any conditions registered in the query manager, and returns the affected-row count.
 */
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Report.Server;

namespace Torvoza.Common
{
    /// <summary>
    /// 数据库命令
    /// </summary>
    public static class DatabaseHelper
    {
        /// <summary>
        /// 在该连接上执行 SQL（带查询管理器的参数），返回影响行数
        /// </summary>
        public static int ExecuteCommand(Database db, DbConnection conn, string sql, QueryManager queryManager = null)
        {
            DbCommand cmd = db.GetSqlStringCommand(sql);
            cmd.Connection = conn;
            if (queryManager != null) queryManager.AddParameters(cmd);
            return cmd.ExecuteNonQuery();
        }
    }
}
