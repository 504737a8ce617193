using System;
using System.Data;
using System.IO;

namespace Torvoza.Fgs.DAL.Example
{
    public static class Program
    {
        public static void Main()
        {
            SampleDatabase.Create(Path.Combine(Path.GetTempPath(), "torvoza-fgs-example.db"));

            Console.WriteLine("== SelectAll：全部调入单 ==");
            Print(ShopLoadIn.SelectAll().Tables["ShopTin"], "ShopTinID", "TinShop", "CustomerAbv", "ToutShop", "Tin_Date");

            Console.WriteLine("== SelectByID：J261201001 ==");
            DataSet bill = ShopLoadIn.SelectByID("J261201001", "U01", "ShopLoadIn");
            Print(bill.Tables["ShopTinGoods"], "ShopTinGoodsID", "Goods_No", "Goods_Name", "Quantity", "Pattern");
            Print(bill.Tables["ShopTinDetail"], "ShopTinGoodsID", "ColorID", "Color", "S1", "S2");
            Print(bill.Tables["ShopTinSSGoods"], "ShopTinSSGoodsID", "Goods_No", "Quantity");
        }

        private static void Print(DataTable table, params string[] columns)
        {
            foreach (DataRow row in table.Rows)
            {
                foreach (string column in columns)
                    Console.Write(column + "=" + row[column] + "  ");
                Console.WriteLine();
            }
        }
    }
}
