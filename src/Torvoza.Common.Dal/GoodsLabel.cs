/*
 * Keeps goods labels and their links to bills. GoodsLabel holds one row per label number with its
 * goods, color, length and size, plus the Status, Customer_ID and Position columns set by the
 * update methods. GoodsLabelBill links labels to a bill name and bill number with a scan time.
 * Every method runs its commands on the caller's connection and transaction, so label changes
 * commit together with the bill.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 商品标签
    /// </summary>
    public static class GoodsLabel
    {
        /// <summary>
        /// 标签所属单据
        /// </summary>
        public enum GoodsLabelBill
        {
            ShopTin
        }

        /// <summary>
        /// 标签状态：在库
        /// </summary>
        public const int LabelStatus_Stock = 1;

        public static string GetGoodsLabelBillName(GoodsLabelBill bill)
        {
            // Returns the enum name as text, so GoodsLabelBill.ShopTin gives "ShopTin".
            return bill.ToString();
        }

        /// <summary>
        /// 保存单据的标签（LabelNo, Goods_No, ColorID, Long, Size, ScanTime）；修改时先删除原有标签
        /// </summary>
        public static void SaveGoodsLabelForBill(Database db, DbConnection conn, DbTransaction trans, string billName, string billNo, DataTable table, bool isModify)
        {
            // When modifying, the bill's old links are removed first, so the rows in table replace
            // them rather than add to them.
            if (isModify) DeleteGoodsLabelForBill(db, conn, trans, billName, billNo);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("INSERT INTO GoodsLabel (LabelNo, Goods_No, ColorID, Long, Size)");
            sb.AppendLine("SELECT @LabelNo, @Goods_No, @ColorID, @Long, @Size");
            // A label number already in GoodsLabel is not inserted again and keeps its stored
            // goods, color, length and size.
            sb.AppendLine("WHERE NOT EXISTS (SELECT 1 FROM GoodsLabel WHERE LabelNo = @LabelNo)");
            sb.AppendLine("INSERT INTO GoodsLabelBill (BillName, BillNo, LabelNo, ScanTime)");
            // A link row is added for every table row, so a label number listed twice gives two
            // links.
            sb.AppendLine("VALUES (@BillName, @BillNo, @LabelNo, @ScanTime)");
            foreach (DataRow row in table.Rows)
            {
                // Reading the fields of a Deleted DataRow throws, so deleted rows are skipped.
                if (row.RowState == DataRowState.Deleted) continue;
                // A new command is built for each row because each command holds that row's
                // parameter values.
                DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
                foreach (string field in new[] { "LabelNo", "Goods_No", "ColorID", "Long", "Size" })
                    db.AddInParameter(cmd, field, DbType.AnsiString, row[field]);
                db.AddInParameter(cmd, "ScanTime", DbType.DateTime, row["ScanTime"]);
                db.AddInParameter(cmd, "BillName", DbType.AnsiString, billName);
                db.AddInParameter(cmd, "BillNo", DbType.AnsiString, billNo);
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
        }

        public static void DeleteGoodsLabelForBill(Database db, DbConnection conn, DbTransaction trans, string billName, string billNo)
        {
            // Removes only the links; the GoodsLabel rows stay.
            DbCommand cmd = db.GetSqlStringCommand("DELETE FROM GoodsLabelBill WHERE BillName = @BillName AND BillNo = @BillNo");
            db.AddInParameter(cmd, "BillName", DbType.AnsiString, billName);
            db.AddInParameter(cmd, "BillNo", DbType.AnsiString, billNo);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            cmd.ExecuteNonQuery();
        }

        public static void UpdateGoodsLabelStatusByBill(Database db, DbConnection conn, DbTransaction trans, string billName, string billNo, int status)
        {
            // Status, Customer_ID and Position all go through the same UPDATE, each with its own
            // column and DbType.
            UpdateGoodsLabelByBill(db, conn, trans, billName, billNo, "Status", DbType.Int32, status);
        }

        public static void UpdateGoodsLabelCustomerByBill(Database db, DbConnection conn, DbTransaction trans, string billName, string billNo, string customerId)
        {
            UpdateGoodsLabelByBill(db, conn, trans, billName, billNo, "Customer_ID", DbType.AnsiString, customerId);
        }

        public static void UpdateGoodsLabelPositionByBill(Database db, DbConnection conn, DbTransaction trans, string billName, string billNo, int position)
        {
            UpdateGoodsLabelByBill(db, conn, trans, billName, billNo, "Position", DbType.Int32, position);
        }

        private static void UpdateGoodsLabelByBill(Database db, DbConnection conn, DbTransaction trans, string billName, string billNo, string field, DbType dbType, object value)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("UPDATE GoodsLabel SET [{0}] = @Value \n", field);
            // Every label linked to this bill gets the value; labels linked only to other bills
            // are left as they are.
            sb.AppendLine("WHERE EXISTS (SELECT 1 FROM GoodsLabelBill B WHERE B.LabelNo = GoodsLabel.LabelNo AND B.BillName = @BillName AND B.BillNo = @BillNo)");
            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "Value", dbType, value);
            db.AddInParameter(cmd, "BillName", DbType.AnsiString, billName);
            db.AddInParameter(cmd, "BillNo", DbType.AnsiString, billNo);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 单据已扫描标签明细的新表（LabelNo, ScanTime, Goods_No, ColorID, Long, Size, Quantity），返回表名
        /// </summary>
        public static string GetBillGoodsLabelDetail(Database db, DbConnection conn, DbTransaction trans, string billName, string billNo)
        {
            string tableName = DatabaseService.NewTempTableName();
            StringBuilder sb = new StringBuilder();
            // Each link counts as quantity 1, cast to INT so the new column is INT; a label linked
            // twice to the bill gives two rows.
            sb.AppendLine("SELECT L.LabelNo, B.ScanTime, L.Goods_No, L.ColorID, L.Long, L.Size, CAST(1 AS INT) AS Quantity");
            // SELECT INTO creates the table under the new name, which is returned for the caller
            // to read.
            sb.AppendLine("INTO [" + tableName + "]");
            sb.AppendLine("FROM GoodsLabelBill B");
            sb.AppendLine("     INNER JOIN GoodsLabel L ON L.LabelNo = B.LabelNo");
            sb.AppendLine("WHERE B.BillName = @BillName AND B.BillNo = @BillNo");
            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "BillName", DbType.AnsiString, billName);
            db.AddInParameter(cmd, "BillNo", DbType.AnsiString, billNo);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            cmd.ExecuteNonQuery();
            return tableName;
        }
    }
}
