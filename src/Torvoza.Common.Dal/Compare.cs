/*
 * Rebuilds the ShopTinCompare rows of one transfer-in bill. It first deletes the bill's old rows.
 * It then inserts one row per goods, color, length and size where the ordered and received totals
 * differ.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 单据差异
    /// </summary>
    public static class Compare
    {
        /// <summary>
        /// 按货品、颜色、长度、尺码比较原单（ShopTinGoods）与实收（ShopTinSSGoods），差异写入 ShopTinCompare
        /// </summary>
        public static void WriteShopTinCompare(Database db, DbConnection conn, DbTransaction trans, string id, int sizeCount)
        {
            StringBuilder rows = new StringBuilder();
            // For sizeCount 2 this makes four SELECTs joined by UNION ALL: ordered S1, received
            // S1, ordered S2 and received S2, and only the first has no leading UNION ALL. Ordered
            // rows carry (quantity, 0) and received rows carry (0, quantity), so the later SUMs
            // give both totals.
            for (int i = 1; i <= sizeCount; i++)
            {
                rows.AppendFormat(" {0} SELECT B.Goods_No, C.ColorID, C.Long, 'S{1}' AS FieldName, ISNULL(C.S{1},0) AS OriginalQuantity, 0 AS ReceiveQuantity", i == 1 ? "" : "UNION ALL", i);
                rows.AppendLine(" FROM ShopTinGoods B INNER JOIN ShopTinDetail C ON B.ShopTinGoodsID = C.ShopTinGoodsID WHERE B.ShopTinID = @ShopTinID");
                rows.AppendFormat(" UNION ALL SELECT B.Goods_No, C.ColorID, C.Long, 'S{0}', 0, ISNULL(C.S{0},0)", i);
                rows.AppendLine(" FROM ShopTinSSGoods B INNER JOIN ShopTinSSDetail C ON B.ShopTinSSGoodsID = C.ShopTinSSGoodsID WHERE B.ShopTinID = @ShopTinID");
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("DELETE FROM ShopTinCompare WHERE ShopTinID = @ShopTinID");
            sb.AppendLine("INSERT INTO ShopTinCompare (ShopTinID, Goods_No, ColorID, Long, Size, OriginalQuantity, ReceiveQuantity)");
            sb.AppendLine("SELECT @ShopTinID, X.Goods_No, X.ColorID, X.Long, GS.Size, SUM(X.OriginalQuantity), SUM(X.ReceiveQuantity)");
            sb.AppendLine("FROM (" + rows + ") X");
            // vGoodsSize turns a goods item's column name into its size; size columns with no
            // entry for that goods item are dropped.
            sb.AppendLine("     INNER JOIN vGoodsSize GS ON GS.Goods_No = X.Goods_No AND GS.FieldName = X.FieldName");
            sb.AppendLine("GROUP BY X.Goods_No, X.ColorID, X.Long, GS.Size");
            // Ordered S2 = 3 against received 2 keeps a row with 3 and 2, while equal totals leave
            // no row. Goods found on only one side show 0 on the other.
            sb.AppendLine("HAVING SUM(X.OriginalQuantity) <> SUM(X.ReceiveQuantity)");
            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "ShopTinID", DbType.AnsiString, id);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            cmd.ExecuteNonQuery();
        }
    }
}
