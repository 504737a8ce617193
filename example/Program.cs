/*
 * Builds a new SQLite sample database, then walks the ShopLoadIn API in order. It lists all
 * transfer-in bills, loads bill J261201001, saves a new bill against transfer-out bill T261202001,
 * finds that bill by conditions, posts it and runs the ShopLoadInFind report, printing chosen
 * columns at each step. The steps after Save all use the id that Save returns, so their order
 * matters. Print needs every column it is given to exist in the table it prints.
 */
using System;
using System.Data;
using System.IO;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Report.Server;

namespace Torvoza.Fgs.DAL.Example
{
    public static class Program
    {
        public static void Main()
        {
            // Must run first: it rebuilds the database file and publishes its connection string
            // through the environment variable named by DatabaseService.ConnectionStringVariable.
            SampleDatabase.Create(Path.Combine(Path.GetTempPath(), "torvoza-fgs-example.db"));

            Console.WriteLine("== SelectAll：全部调入单 ==");
            Print(ShopLoadIn.SelectAll().Tables["ShopTin"], "ShopTinID", "TinShop", "CustomerAbv", "ToutShop", "Tin_Date");

            Console.WriteLine("== SelectByID：J261201001 ==");
            DataSet bill = ShopLoadIn.SelectByID("J261201001", "U01", "ShopLoadIn");
            Print(bill.Tables["ShopTinGoods"], "ShopTinGoodsID", "Goods_No", "Goods_Name", "Quantity", "Pattern");
            Print(bill.Tables["ShopTinDetail"], "ShopTinGoodsID", "ColorID", "Color", "S1", "S2");
            Print(bill.Tables["ShopTinSSGoods"], "ShopTinSSGoodsID", "Goods_No", "Quantity");

            Console.WriteLine("== Save：按调出单 T261202001 新增调入单 ==");
            // The tables of the returned DataSet are filled by hand below, so this relies on it
            // already holding ShopTin, ShopTinGoods and ShopTinDetail.
            DataSet newBill = ShopLoadIn.SelectByID(string.Empty);
            newBill.Tables["ShopTin"].Rows.Add(newBill.Tables["ShopTin"].NewRow());
            DataRow head = newBill.Tables["ShopTin"].Rows[0];
            head["TinShop"] = "S01";
            head["ToutShop"] = "S02";
            head["ShopToutID"] = "T261202001";
            head["Tin_Date"] = DateTime.Today;
            head["Operator"] = "U01";
            head["Type"] = 2;
            head["IsAgent"] = false;
            newBill.Tables["ShopTinGoods"].Rows.Add(newBill.Tables["ShopTinGoods"].NewRow());
            newBill.Tables["ShopTinGoods"].Rows[0]["ShopTinGoodsID"] = "1";
            newBill.Tables["ShopTinGoods"].Rows[0]["Goods_No"] = "G002";
            newBill.Tables["ShopTinDetail"].Rows.Add(newBill.Tables["ShopTinDetail"].NewRow());
            // Uses the same ShopTinGoodsID as the goods row above, which ties this size row to
            // goods G002.
            newBill.Tables["ShopTinDetail"].Rows[0]["ShopTinGoodsID"] = "1";
            newBill.Tables["ShopTinDetail"].Rows[0]["ColorID"] = "01";
            newBill.Tables["ShopTinDetail"].Rows[0]["Long"] = "-";
            // Only size columns S2 and S3 are filled and no Quantity is set on the goods row, so
            // the reload after Save prints whatever Quantity was stored.
            newBill.Tables["ShopTinDetail"].Rows[0]["S2"] = 1;
            newBill.Tables["ShopTinDetail"].Rows[0]["S3"] = 3;
            string newId = ShopLoadIn.Save(newBill, false, string.Empty, "U01");
            Console.WriteLine("新单号：" + newId);
            Print(ShopLoadIn.SelectByID(newId).Tables["ShopTinGoods"], "ShopTinGoodsID", "Goods_No", "Quantity");

            Console.WriteLine("== Find：按单号查找新单 ==");
            DataSet conditions = new DataSet();
            // Conditions are name/value rows in one table with the columns ID and Data.
            conditions.Tables.Add().Columns.Add("ID");
            conditions.Tables[0].Columns.Add("Data");
            conditions.Tables[0].Rows.Add("ShopTinID", newId);
            conditions.Tables[0].Rows.Add("__UserNo", "U01");
            Console.WriteLine("条数：" + ShopLoadIn.FindCount(conditions));
            Print(ShopLoadIn.Find(conditions).Tables["ShopTin"], "ShopTinID", "TinShopAbv", "Quantity", "OriginalQuantity", "ChangeQuantity");

            Console.WriteLine("== Post：登账新单 ==");
            Console.WriteLine("更新行数：" + ShopLoadIn.Post(newId, "U01"));
            Print(ShopLoadIn.SelectByID(newId).Tables["ShopTin"], "ShopTinID", "Posted", "PostUserName", "PostedDate");

            Console.WriteLine("== ShopLoadInFind：调入单报表（用户 U01）==");
            // Clone copies the condition table's columns but none of its rows, so the report gets
            // an empty condition list.
            ShopLoadInFind report = new ShopLoadInFind { QueryCondition = conditions.Tables[0].Clone(), ID = "Example", UserNo = "U01" };
            Console.WriteLine("行数：" + report.Query().Tables[0].Rows[0]["RowCount"]);
            Database db = DatabaseService.NewDatabase();
            // The table read here is named from a report ID, so the "Example" passed here must
            // match the ID set on the report above.
            Print(db.ExecuteDataSet(db.GetSqlStringCommand("SELECT * FROM " + ReportHelper.GetTempDatabaseTable("Example") + " ORDER BY RowNumber")).Tables[0],
                "RowNumber", "单号", "调入渠道简称", "数量", "吊牌额", "业务状态#差异数");
        }

        /// <summary>
        /// Writes one console line per row as column=value pairs; an unknown column name makes
        /// row[column] throw.
        /// </summary>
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
