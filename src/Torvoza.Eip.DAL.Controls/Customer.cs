/*
 * Collects the values chosen for one customer kind from a report's condition table, whose rows
 * carry ID and Data, into a one-column temp table on the caller's open connection, and returns its
 * name, or "" when nothing was chosen.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Eip.DAL.Controls
{
    /// <summary>
    /// 客户选择控件的数据
    /// </summary>
    public static class Customer
    {
        /// <summary>
        /// 条件中选择的客户（M_C_Customer_ID）写入临时表（Customer_ID），返回表名；没有选择时返回空串
        /// </summary>
        public static string GetCustomerTable(Database db, DbConnection conn, DataTable condition, bool isRight)
        {
            return GetCustomerTable(db, conn, condition, "Customer", isRight);
        }

        /// <summary>
        /// 条件中选择的该类客户（M_C_{kind}_ID，如 outcustomer）写入临时表（Customer_ID），返回表名；没有选择时返回空串
        /// </summary>
        public static string GetCustomerTable(Database db, DbConnection conn, DataTable condition, string kind, bool isRight)
        {
            // For kind "outcustomer" the ID looked up is "M_C_outcustomer_ID"; the column is
            // Customer_ID for every kind.
            return GetChosenTable(db, conn, condition, "M_C_" + kind + "_ID", "Customer_ID");
        }

        internal static string GetChosenTable(Database db, DbConnection conn, DataTable condition, string id, string column)
        {
            DataTable chosen = new DataTable();
            chosen.Columns.Add(column, typeof(string));
            // IDs match ignoring case; each matching row with non-blank Data adds a row, so
            // repeated conditions give repeated values.
            foreach (DataRow row in condition.Rows)
                if (string.Equals(ConvertService.ConvertToString(row["ID"]), id, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(ConvertService.ConvertToString(row["Data"])))
                    chosen.Rows.Add(ConvertService.ConvertToString(row["Data"]));
            if (chosen.Rows.Count == 0) return string.Empty;
            return DatabaseService.DataTableToSqlTmpTable(db, conn, chosen);
        }
    }
}
