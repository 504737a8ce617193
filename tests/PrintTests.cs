/*
 * Checks the two print data sets of the seeded bill. The constructor widens that bill first: it
 * adds a white L row under the bill's G001 goods, plus a G002 goods line with 1 S and 3 L sent and
 * 3 L received. This gives each table several rows to count.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace Torvoza.Fgs.DAL.Tests
{
    public class PrintTests : DatabaseTest
    {
        public PrintTests()
        {
            Sql("INSERT INTO ShopTinDetail (ShopTinGoodsID, ColorID, Long, S3) VALUES ('J2612010010001', '02', '-', 1);"
                + "INSERT INTO ShopTinGoods (ShopTinGoodsID, ShopTinID, Goods_No, Quantity) VALUES ('J2612010010002', 'J261201001', 'G002', 4);"
                + "INSERT INTO ShopTinDetail (ShopTinGoodsID, ColorID, Long, S1, S3) VALUES ('J2612010010002', '01', '-', 1, 3);"
                + "INSERT INTO ShopTinSSGoods (ShopTinSSGoodsID, ShopTinID, Goods_No, Quantity) VALUES ('J2612010010002', 'J261201001', 'G002', 3);"
                + "INSERT INTO ShopTinSSDetail (ShopTinSSGoodsID, ColorID, Long, S3) VALUES ('J2612010010002', '01', '-', 3);");
        }

        [Fact]
        public void PrintDataHoldsTheBillItsSizesAndBothShops()
        {
            DataSet ds = ShopLoadIn.GetPrintDataByID("J261201001");

            Assert.Equal(new[] { "ShopTin", "ShopTinGoods", "ShopTinDetail", "ShopTinSSGoods", "ShopTinSSDetail", "DictSize", "InCustomerInfo", "OutCustomerInfo" },
                ds.Tables.Cast<DataTable>().Select(t => t.TableName));
            // There are two goods lines (G001 and G002) and three detail rows (black G001, white
            // G001 and G002). The received side has two goods lines and two detail rows.
            Assert.Equal(new[] { 1, 2, 3, 2, 2, 3, 1, 1 }, ds.Tables.Cast<DataTable>().Select(t => t.Rows.Count));
            Assert.Equal(4, ds.Relations.Count);
            Assert.Equal(2, ds.Tables["ShopTin"].Rows[0].GetChildRows("Main_Goods").Length);
            Assert.Equal("S01", ds.Tables["InCustomerInfo"].Rows[0]["Customer_ID"]);
            Assert.Equal("分店", ds.Tables["OutCustomerInfo"].Rows[0]["Customer_Na"]);
        }

        [Fact]
        public void SizeVerticalPrintHasARowPerSizeWithAQuantity()
        {
            DataSet ds = ShopLoadIn.GetPrintSizeVerticalDataByID("J261201001");

            Assert.Equal(new[] { "ShopTin", "ShopTinGoodsDetail", "ShopTinSSGoodsDetail", "InCustomerInfo", "OutCustomerInfo" }, ds.Tables.Cast<DataTable>().Select(t => t.TableName));
            string[] rows = ds.Tables["ShopTinGoodsDetail"].Rows.Cast<DataRow>()
                .Select(r => string.Join(" ", r["Goods_No"], r["Color"], r["Size"], r["FieldName"], r["Quantity"])).OrderBy(s => s).ToArray();
            // Each non-zero size cell becomes a row. The seeded black G001 gives S 2 and M 3, and
            // the added rows give white G001 L 1, G002 S 1 and G002 L 3.
            Assert.Equal(new[] { "G001 白色 L S3 1", "G001 黑色 M S2 3", "G001 黑色 S S1 2", "G002 黑色 L S3 3", "G002 黑色 S S1 1" }, rows);
            // The received side has the seeded S and M cells plus the added G002 L 3.
            Assert.Equal(3, ds.Tables["ShopTinSSGoodsDetail"].Rows.Count);
            // In this set, Main_Goods ties the bill to its five size rows rather than to goods
            // lines.
            Assert.Equal(5, ds.Tables["ShopTin"].Rows[0].GetChildRows("Main_Goods").Length);
            Assert.Equal(2, ds.Relations.Count);
        }

        [Fact]
        public void GoodsInfoFollowsTheConfiguredFields()
        {
            // With the seed's setting there is no GoodsInfo table, as the first test's table list
            // shows. Naming fields adds a table holding Goods_No plus those fields, with one row
            // per goods on the bill.
            Sql("UPDATE Options SET OptionValue = 'Goods_Name, Pattern' WHERE OptionName = 'BillPrintGoodsFields'");

            DataTable info = ShopLoadIn.GetPrintDataByID("J261201001").Tables["GoodsInfo"];
            Assert.Equal(new[] { "Goods_No", "Goods_Name", "Pattern" }, info.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(2, info.Rows.Count);

            DataSet vertical = ShopLoadIn.GetPrintSizeVerticalDataByID("J261201001");
            // In the vertical set, Goods_Info links each received row to exactly one goods row
            // with the same Goods_No.
            foreach (DataRow row in vertical.Tables["ShopTinSSGoodsDetail"].Rows)
                Assert.Equal(row["Goods_No"], Assert.Single(row.GetChildRows("Goods_Info"))["Goods_No"]);
        }
    }
}
