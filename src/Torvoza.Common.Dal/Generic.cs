/*
 * Shared SQL helpers for bills. They check whether a table or column exists, read Options values,
 * make serial bill numbers and sum goods quantities onto bill headers. They also copy customer
 * rows for printing and turn size columns S1..Sn into one row per size through vGoodsSize. The
 * size helpers all use the CASE expression from GetSizeQuantitySql, and those that create tables
 * use SELECT INTO. Methods that take a connection or transaction run on it; the rest open their
 * own Database.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Regent.DB;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 通用数据方法
    /// </summary>
    public static class Generic
    {
        /// <summary>
        /// 表中是否有该列
        /// </summary>
        public static bool ExistColumn(string table, string column)
        {
            // False both when the table is missing and when the table lacks the column.
            DataTable empty = GetEmptyTable(table);
            return empty != null && empty.Columns.Contains(column);
        }

        /// <summary>
        /// 数据库中是否有该表
        /// </summary>
        public static bool ExistsTable(string table)
        {
            return GetEmptyTable(table) != null;
        }

        private static DataTable GetEmptyTable(string table)
        {
            Database myDb = DatabaseService.NewDatabase();
            // WHERE 1 = 0 returns no rows but still brings back the table's full column schema.
            DbCommand cmd = myDb.GetSqlStringCommand("SELECT * FROM [" + table + "] WHERE 1 = 0");
            try
            {
                return myDb.ExecuteDataSet(cmd).Tables[0];
            }
            catch (DbException)
            {
                // A missing table raises a DbException, which becomes null so callers get false
                // instead of an error.
                return null;
            }
        }

        /// <summary>
        /// 系统最大尺码数
        /// </summary>
        public static int GetMaxSizeCount()
        {
            // PostBill.WriteStock uses this as the number of size columns S1..Sn it adds up.
            return ConvertService.ConvertToInt(GetOptions("MaxSizeCount"));
        }

        /// <summary>
        /// 单据货品ID宽度（单号10位加流水号）
        /// </summary>
        public static int GetBillGoodsIDWidth()
        {
            return ConvertService.ConvertToInt(GetOptions("BillGoodsIDWidth"));
        }

        public static string GetTempTableName()
        {
            return DatabaseService.NewTempTableName();
        }

        /// <summary>
        /// 读取系统选项
        /// </summary>
        public static string GetOptions(string name)
        {
            Database myDb = DatabaseService.NewDatabase();
            DbCommand cmd = myDb.GetSqlStringCommand("SELECT OptionValue FROM Options WHERE OptionName = @OptionName");
            myDb.AddInParameter(cmd, "OptionName", DbType.AnsiString, name);
            // ExecuteScalar returns the first column of the first row, or null when no option has
            // that name.
            return ConvertService.ConvertToString(myDb.ExecuteScalar(cmd));
        }

        /// <summary>
        /// 引用该单号的单据数
        /// </summary>
        public static int CheckBillReferenceCount(Database db, DbConnection conn, DbTransaction trans, string table, string field, string value)
        {
            // Counts the rows in the given table whose column equals value, inside the caller's
            // transaction.
            DbCommand cmd = db.GetSqlStringCommand(string.Format("SELECT COUNT(1) FROM [{0}] WHERE [{1}] = @Value", table, field));
            db.AddInParameter(cmd, "Value", DbType.AnsiString, value);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            return ConvertService.ConvertToInt(cmd.ExecuteScalar());
        }

        /// <summary>
        /// 新单号：前缀 + 年月日(yyMMdd) + 流水号，共10位
        /// </summary>
        public static string GetNewBillNo(string code, string table, string keyField, string customerId)
        {
            string prefix = code + DateTime.Now.ToString("yyMMdd");
            Database myDb = DatabaseService.NewDatabase();
            // Only keys exactly 10 characters long with today's prefix count; zero-padding to
            // equal length lets the string MAX find the highest serial.
            DbCommand cmd = myDb.GetSqlStringCommand(string.Format("SELECT MAX([{1}]) FROM [{0}] WHERE [{1}] LIKE @Prefix AND LEN([{1}]) = 10", table, keyField));
            myDb.AddInParameter(cmd, "Prefix", DbType.AnsiString, prefix + "%");
            string maxNo = ConvertService.ConvertToString(myDb.ExecuteScalar(cmd));
            // With a one-letter code the prefix has 7 characters and the serial 3. A highest key
            // ending in 007 gives 8 and so 008, no key gives 001, and 999 gives 1000, which makes
            // an 11-character number.
            int next = maxNo.Length == 10 ? ConvertService.ConvertToInt(maxNo.Substring(prefix.Length)) + 1 : 1;
            return prefix + next.ToString().PadLeft(10 - prefix.Length, '0');
        }

        /// <summary>
        /// 单据数量 = 明细数量合计，写入指定列（默认 Quantity）
        /// </summary>
        public static void UpdateBillQuantity(Database db, DbConnection conn, string billTable, string goodsTable, string keyField, string findTable, string quantityField = "Quantity")
        {
            // Both overloads run the SQL from GetBillQuantitySql: this one on the given
            // connection, the other through the DataAccess connection.
            DbCommand cmd = db.GetSqlStringCommand(GetBillQuantitySql(billTable, goodsTable, keyField, findTable, quantityField));
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();
        }

        public static void UpdateBillQuantity(DataAccess da, string billTable, string goodsTable, string keyField, string findTable, string quantityField = "Quantity")
        {
            da.ExecuteNonQuery(GetBillQuantitySql(billTable, goodsTable, keyField, findTable, quantityField));
        }

        private static string GetBillQuantitySql(string billTable, string goodsTable, string keyField, string findTable, string quantityField)
        {
            StringBuilder sb = new StringBuilder();
            // Each bill whose key appears in findTable gets the sum of its goods rows' Quantity,
            // with NULL counted as 0, so goods of 2 and NULL give 2. Because of the inner join,
            // bills with no goods rows keep their old value.
            sb.AppendFormat(" UPDATE A SET [{0}] = B.Quantity \n", quantityField);
            sb.AppendFormat(" FROM [{0}] A \n", billTable);
            sb.AppendFormat("      INNER JOIN ( SELECT G.[{0}], SUM(ISNULL(G.Quantity,0)) AS Quantity FROM [{1}] G \n", keyField, goodsTable);
            sb.AppendFormat("                   WHERE EXISTS (SELECT 1 FROM [{0}] F WHERE F.[{1}] = G.[{1}]) \n", findTable, keyField);
            sb.AppendFormat("                   GROUP BY G.[{0}] ) B ON A.[{0}] = B.[{0}] \n", keyField);
            return sb.ToString();
        }

        /// <summary>
        /// 在事务中读取单据的某个字段值
        /// </summary>
        public static object GetScaleData(Database db, DbTransaction trans, string table, string keyField, string keyValue, string field)
        {
            // The command runs on the transaction's own connection; the result is null when no row
            // matches.
            DbCommand cmd = db.GetSqlStringCommand(string.Format("SELECT [{0}] FROM [{1}] WHERE [{2}] = @KeyValue", field, table, keyField));
            db.AddInParameter(cmd, "KeyValue", DbType.AnsiString, keyValue);
            cmd.Connection = trans.Connection;
            cmd.Transaction = trans;
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// 打印用客户信息：单据该客户字段对应的客户资料，加入数据集的 tableName 表
        /// </summary>
        public static void GetBillPrintCustomerInfoByOption(DataSet ds, Database db, string table, string keyField, string keyValue, string customerField, string tableName)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SELECT C.* FROM Customer C");
            sb.AppendFormat("     INNER JOIN [{0}] A ON C.Customer_ID = A.[{1}] \n", table, customerField);
            sb.AppendFormat("WHERE A.[{0}] = @KeyValue", keyField);
            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "KeyValue", DbType.AnsiString, keyValue);
            // Copy makes a table that belongs to no DataSet, since a DataTable can belong to only
            // one. A tableName already in ds makes Add throw.
            DataTable customer = db.ExecuteDataSet(cmd).Tables[0].Copy();
            customer.TableName = tableName;
            ds.Tables.Add(customer);
        }

        /// <summary>
        /// 尺码横排(S1..Sn)转竖排：每个非零尺码一行，带 Size 与 Quantity
        /// </summary>
        public static void GetColDataFromSize(Database db, DbConnection conn, string sourceTable, string targetTable)
        {
            DbCommand cmd = db.GetSqlStringCommand("SELECT * FROM [" + sourceTable + "] WHERE 1 = 0");
            cmd.Connection = conn;
            StringBuilder fields = new StringBuilder();
            int sizeCount = 0;
            // Columns named S plus digits, in any case, count as sizes and the rest are copied.
            // The count is used as the highest size number, so the S columns are taken to be
            // S1..Sn. Columns Goods_No, ColorID, S1, S2 and S3 give sizeCount 3 and fields
            // "A.[Goods_No], A.[ColorID], ".
            foreach (DataColumn column in db.ExecuteDataSet(cmd).Tables[0].Columns)
                if (Regex.IsMatch(column.ColumnName, @"^S\d+$", RegexOptions.IgnoreCase))
                    sizeCount++;
                else
                    fields.AppendFormat("A.[{0}], ", column.ColumnName);
            string quantity = GetSizeQuantitySql("A", sizeCount);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SELECT " + fields + "GS.Size, " + quantity + " AS Quantity");
            // SELECT INTO creates the target table, so that table must not already exist.
            sb.AppendLine("INTO [" + targetTable + "]");
            sb.AppendLine("FROM [" + sourceTable + "] A");
            sb.AppendLine("     INNER JOIN vGoodsSize GS ON GS.Goods_No = A.Goods_No");
            // Gives one row per source row and vGoodsSize entry for its goods item, kept only when
            // that size's quantity is not zero.
            sb.AppendLine("WHERE " + quantity + " <> 0");
            cmd = db.GetSqlStringCommand(sb.ToString());
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 单据尺码明细的竖排表（Goods_No, ColorID, Long, Size, Quantity），返回表名
        /// </summary>
        public static string GetBillSizeVerticalTable(Database db, DbConnection conn, DbTransaction trans, string billTable, string goodsTable, string detailTable,
            string keyField, string goodsKeyField, string id, int maxSizeCount)
        {
            // A new name for the SELECT INTO table, returned so the caller can read its rows.
            string tableName = DatabaseService.NewTempTableName();
            string quantity = GetSizeQuantitySql("D", maxSizeCount);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SELECT G.Goods_No, D.ColorID, D.Long, GS.Size, " + quantity + " AS Quantity");
            sb.AppendLine("INTO [" + tableName + "]");
            sb.AppendFormat("FROM [{0}] B \n", billTable);
            sb.AppendFormat("     INNER JOIN [{0}] G ON G.[{1}] = B.[{1}] \n", goodsTable, keyField);
            sb.AppendFormat("     INNER JOIN [{0}] D ON D.[{1}] = G.[{1}] \n", detailTable, goodsKeyField);
            sb.AppendLine("     INNER JOIN vGoodsSize GS ON GS.Goods_No = G.Goods_No");
            // Rows come from bill id, joined through goods to detail rows and to each size of the
            // goods item, with zero quantities dropped.
            sb.AppendFormat("WHERE B.[{0}] = @ID AND {1} <> 0", keyField, quantity);
            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "ID", DbType.AnsiString, id);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            cmd.ExecuteNonQuery();
            return tableName;
        }

        /// <summary>
        /// 按 vGoodsSize 的 FieldName 取该尺码列数量的表达式
        /// </summary>
        private static string GetSizeQuantitySql(string alias, int maxSizeCount)
        {
            // For alias D and maxSizeCount 2 this gives ISNULL(CASE GS.FieldName WHEN 'S1' THEN
            // D.S1 WHEN 'S2' THEN D.S2 END, 0). A size column past maxSizeCount, or a NULL cell,
            // gives 0.
            StringBuilder sb = new StringBuilder("ISNULL(CASE GS.FieldName");
            for (int i = 1; i <= maxSizeCount; i++)
                sb.AppendFormat(" WHEN 'S{0}' THEN {1}.S{0}", i, alias);
            return sb.Append(" END, 0)").ToString();
        }
    }
}
