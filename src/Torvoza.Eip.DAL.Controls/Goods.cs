/*
 * Does for goods what Customer does for customers, reusing Customer.GetChosenTable to copy
 * condition rows with ID "M_G_Goods_No" into a temp table column Goods_No.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Eip.DAL.Controls
{
    /// <summary>
    /// 货品选择控件的数据
    /// </summary>
    public static class Goods
    {
        /// <summary>
        /// 条件中选择的货品（M_G_Goods_No）写入临时表（Goods_No），返回表名；没有选择时返回空串
        /// </summary>
        public static string GetGoodsTable(Database db, DbConnection conn, DataTable condition, bool isRight)
        {
            return Customer.GetChosenTable(db, conn, condition, "M_G_Goods_No", "Goods_No");
        }
    }
}
