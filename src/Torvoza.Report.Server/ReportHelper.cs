/*
 * Names and removes the ordinary table that holds a report's results, deriving the name from the
 * report ID.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Report.Server
{
    /// <summary>
    /// 报表结果表
    /// </summary>
    public static class ReportHelper
    {
        /// <summary>
        /// 报表结果表名（普通表，报表服务在 Query 之后读取）
        /// </summary>
        public static string GetTempDatabaseTable(string id)
        {
            // Characters other than ASCII letters, digits and '_' become '_': "sales-2/q" gives
            // "Report_sales_2_q", and a null ID gives "Report_".
            return "Report_" + Regex.Replace(id ?? string.Empty, "[^0-9A-Za-z_]", "_");
        }

        /// <summary>
        /// 删除该报表以前的结果表
        /// </summary>
        public static void DropReportData(string id)
        {
            string tableName = GetTempDatabaseTable(id);
            // A missing table returns early; the DROP uses its own new connection.
            if (!Generic.ExistsTable(tableName)) return;
            Database myDb = DatabaseService.NewDatabase();
            using (DbConnection myConn = myDb.CreateConnection())
            {
                myConn.Open();
                DbCommand cmd = myDb.GetSqlStringCommand("DROP TABLE [" + tableName + "]");
                cmd.Connection = myConn;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
