/*
 * Posts a transfer-in bill inside a transaction the caller owns, and every statement runs on that
 * transaction's connection. Post marks the ShopTin row as posted and returns how many rows
 * changed. WriteStock adds the bill's per-size and total quantities into the receiving shop's
 * Stock rows. The class commits nothing, so the caller's commit or rollback covers both steps.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 单据登账（店铺调入单）：在调用者的事务中审核单据并写库存
    /// </summary>
    public class PostBill
    {
        private readonly DbTransaction myTrans;
        private readonly string userNo;
        /// <summary>
        /// Used only to build commands; the connection comes from myTrans.
        /// </summary>
        private readonly Database myDb = DatabaseService.NewDatabase();

        public PostBill(DbTransaction trans, PostBillType postBillType, string userNo)
        {
            myTrans = trans;
            this.userNo = userNo;
        }

        /// <summary>
        /// 审核：设置审核标志、审核人、审核日期，返回更新行数
        /// </summary>
        public int Post(string id)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("UPDATE ShopTin SET Posted = 1, PostUser = @UserNo, PostedDate = GETDATE()");
            // Only an unposted bill (Posted NULL or 0) is updated, so a second call returns 0 and
            // leaves PostUser and PostedDate as first set.
            sb.AppendLine("WHERE ShopTinID = @ID AND ISNULL(Posted,0) = 0");
            return Execute(sb.ToString(), id);
        }

        /// <summary>
        /// 把单据的数量（货品、颜色、长度、尺码）加到调入店铺的库存
        /// </summary>
        public void WriteStock(string id)
        {
            int maxSizeCount = Generic.GetMaxSizeCount();
            StringBuilder fields = new StringBuilder();
            StringBuilder zeros = new StringBuilder();
            StringBuilder sums = new StringBuilder();
            StringBuilder sets = new StringBuilder();
            string quantity = "0";
            // For maxSizeCount 2 this builds fields ", S1, S2", zeros ", 0, 0", the sums of S1 and
            // S2, and quantity "0 + ISNULL(C.S1,0) + ISNULL(C.S2,0)". Size columns past
            // maxSizeCount are not added.
            for (int i = 1; i <= maxSizeCount; i++)
            {
                fields.AppendFormat(", S{0}", i);
                zeros.Append(", 0");
                sums.AppendFormat(", SUM(ISNULL(C.S{0},0)) AS S{0}", i);
                sets.AppendFormat(", S{0} = ISNULL(S.S{0},0) + X.S{0}", i);
                quantity += string.Format(" + ISNULL(C.S{0},0)", i);
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("INSERT INTO Stock (Customer_ID, Goods_No, ColorID, Long, Quantity" + fields + ")");
            // The first statement adds a zero Stock row for each shop, goods, color and length of
            // the bill not yet in Stock. DISTINCT is needed because several detail rows can share
            // that key.
            sb.AppendLine("SELECT DISTINCT A.TinShop, B.Goods_No, C.ColorID, C.Long, 0" + zeros);
            sb.AppendLine("FROM ShopTin A");
            sb.AppendLine("     INNER JOIN ShopTinGoods B ON A.ShopTinID = B.ShopTinID");
            sb.AppendLine("     INNER JOIN ShopTinDetail C ON B.ShopTinGoodsID = C.ShopTinGoodsID");
            sb.AppendLine("WHERE A.ShopTinID = @ID");
            sb.AppendLine("  AND NOT EXISTS (SELECT 1 FROM Stock S WHERE S.Customer_ID = A.TinShop AND S.Goods_No = B.Goods_No AND S.ColorID = C.ColorID AND S.Long = C.Long)");
            // The second statement adds the bill's sums to every matching Stock row. When
            // maxSizeCount is at least 3, a detail with S2 = 1 and S3 = 3 adds 4 to Quantity, 1 to
            // S2 and 3 to S3.
            sb.AppendLine("UPDATE S SET Quantity = ISNULL(S.Quantity,0) + X.Quantity" + sets);
            sb.AppendLine("FROM Stock S");
            sb.AppendLine("     INNER JOIN (SELECT A.TinShop, B.Goods_No, C.ColorID, C.Long, SUM(" + quantity + ") AS Quantity" + sums);
            sb.AppendLine("                 FROM ShopTin A");
            sb.AppendLine("                      INNER JOIN ShopTinGoods B ON A.ShopTinID = B.ShopTinID");
            sb.AppendLine("                      INNER JOIN ShopTinDetail C ON B.ShopTinGoodsID = C.ShopTinGoodsID");
            sb.AppendLine("                 WHERE A.ShopTinID = @ID");
            sb.AppendLine("                 GROUP BY A.TinShop, B.Goods_No, C.ColorID, C.Long) X");
            sb.AppendLine("          ON S.Customer_ID = X.TinShop AND S.Goods_No = X.Goods_No AND S.ColorID = X.ColorID AND S.Long = X.Long");
            Execute(sb.ToString(), id);
        }

        private int Execute(string sql, string id)
        {
            DbCommand cmd = myDb.GetSqlStringCommand(sql);
            myDb.AddInParameter(cmd, "ID", DbType.AnsiString, id);
            // Both parameters are bound for every statement, though WriteStock's SQL uses only
            // @ID.
            myDb.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
            cmd.Connection = myTrans.Connection;
            cmd.Transaction = myTrans;
            return cmd.ExecuteNonQuery();
        }
    }
}
