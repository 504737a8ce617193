/*
 * Small shared helpers. They give a user's goods-column list for a module, the SQL type of the
 * quantity column and an end-of-day timestamp string, and they stamp PostedDate inside a
 * transaction.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 公共方法
    /// </summary>
    public static class Commons
    {
        /// <summary>
        /// 用户在该模块设置的货品列，格式为 ", g.列1, g.列2"；没有设置时返回默认值
        /// </summary>
        public static string GetGoodsSchemeField(string userNo, string moduleID, string defaultField)
        {
            Database myDb = DatabaseService.NewDatabase();
            DbCommand cmd = myDb.GetSqlStringCommand("SELECT FieldName FROM UserGoodsScheme WHERE UserNo = @UserNo AND ModuleID = @ModuleID ORDER BY DisplayIndex");
            myDb.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
            myDb.AddInParameter(cmd, "ModuleID", DbType.AnsiString, moduleID);
            DataTable table = myDb.ExecuteDataSet(cmd).Tables[0];
            // No rows means the user has no scheme for this module, and defaultField is returned
            // as given.
            if (table.Rows.Count == 0) return defaultField;
            StringBuilder sb = new StringBuilder();
            foreach (DataRow row in table.Rows)
                sb.AppendFormat(", g.[{0}]", ConvertService.ConvertToString(row["FieldName"]).Trim());
            return sb.ToString();
        }

        /// <summary>
        /// 数量列的SQL类型（与数据库结构一致）
        /// </summary>
        public static string GetQuantityFieldType()
        {
            return "INT";
        }

        /// <summary>
        /// 日期加上当天最后的毫秒（23:59:59.997）
        /// </summary>
        public static string AppendDateMaxMillisecond(object date)
        {
            // SQL Server datetime rounds .998 down and .999 up to the next day, so .997 is the
            // last moment of the date; the input's own time is dropped.
            return ConvertService.ConvertToDateTime(date).ToString("yyyy-MM-dd") + " 23:59:59.997";
        }

        /// <summary>
        /// 审核日期更新为当前日期和时间
        /// </summary>
        public static void UpdatePostDateByFullTimeFormat(Database db, DbConnection conn, DbTransaction trans, string table, string keyField, string keyValue)
        {
            // The table and key column names go into the SQL text; only the key value is a
            // parameter.
            DbCommand cmd = db.GetSqlStringCommand(string.Format("UPDATE [{0}] SET PostedDate = GETDATE() WHERE [{1}] = @KeyValue", table, keyField));
            db.AddInParameter(cmd, "KeyValue", DbType.AnsiString, keyValue);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            cmd.ExecuteNonQuery();
        }
    }
}
