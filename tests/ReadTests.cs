/*
 * Checks the read and lookup calls on ShopLoadIn against a test database: bill lists filtered by
 * type, agent flag and user rights, loading one bill into its five tables, marking a bill as
 * booked, and checking goods and sizes on a transfer-out bill. Each test uses the inherited Sql
 * helper to add or count rows. List results are compared through Ids, which sorts them so the
 * order rows come back in does not matter.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace Torvoza.Fgs.DAL.Tests
{
    public class ReadTests : DatabaseTest
    {
        /// <summary>
        /// Sorts so the asserts ignore query order. A null ShopTinID would throw
        /// InvalidCastException, because DBNull cannot be cast to string.
        /// </summary>
        private static string[] Ids(DataTable table) => table.Rows.Cast<DataRow>().Select(r => (string)r["ShopTinID"]).OrderBy(s => s).ToArray();

        [Fact]
        public void SelectAllListsOnlyTransferInBillsThatAreNotAgents()
        {
            // Neither added row may appear in the list: the first has Type 1 and the second is an
            // agent, so only the existing J261201001 is left.
            Sql("INSERT INTO ShopTin (ShopTinID, TinShop, Type, IsAgent) VALUES ('J261201002', 'S01', 1, 0), ('J261201003', 'S01', 2, 1)");

            DataSet ds = ShopLoadIn.SelectAll();

            Assert.Equal(new[] { "J261201001" }, Ids(ds.Tables["ShopTin"]));
            Assert.Equal("总店", ds.Tables["ShopTin"].Rows[0]["CustomerAbv"]);
            Assert.Equal("衬衫", ds.Tables["ShopTinGoods"].Rows[0]["Goods_Name"]);
            Assert.Equal("黑色", Assert.Single(ds.Tables["ShopTinDetail"].Rows.Cast<DataRow>())["Color"]);
        }

        [Fact]
        public void SelectAllByRightShowsTheShopsTheUserHolds()
        {
            // A non-agent Type 2 bill for shop S02 lets the rights checks tell shops apart: U01
            // sees both bills, U02 sees only this one.
            Sql("INSERT INTO ShopTin (ShopTinID, TinShop, Type, IsAgent) VALUES ('J261201002', 'S02', 2, 0)");

            Assert.Equal(new[] { "J261201001", "J261201002" }, Ids(ShopLoadIn.SelectAllByRight("U01", false).Tables["ShopTin"]));
            Assert.Equal(new[] { "J261201002" }, Ids(ShopLoadIn.SelectAllByRight("U02", false).Tables["ShopTin"]));
            // Passing true narrows U01's list to J261201001 alone. The final assert expects no
            // table whose name starts with ## to be left in sqlite_master afterwards.
            DataSet edit = ShopLoadIn.SelectAllByRight("U01", true);
            Assert.Equal(new[] { "J261201001" }, Ids(edit.Tables["ShopTin"]));
            Assert.Single(edit.Tables["ShopTinDetail"].Rows.Cast<DataRow>());
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM sqlite_master WHERE name LIKE '##%'"));
        }

        [Fact]
        public void SelectByIDLoadsTheFiveTablesWithTheGoodsScheme()
        {
            // The three-argument overload gives ShopTinGoods a Pattern column and no Item column,
            // while the one-argument call below gives ShopTinSSGoods an Item value.
            DataSet ds = ShopLoadIn.SelectByID("J261201001", "U01", "ShopLoadIn");

            Assert.Equal(new[] { "ShopTin", "ShopTinGoods", "ShopTinDetail", "ShopTinSSGoods", "ShopTinSSDetail" }, ds.Tables.Cast<DataTable>().Select(t => t.TableName));
            // The expected table order is fixed, and each table holds exactly one row for this
            // bill.
            Assert.All(ds.Tables.Cast<DataTable>(), t => Assert.Single(t.Rows.Cast<DataRow>()));
            Assert.Equal("张三", ds.Tables["ShopTin"].Rows[0]["OperatorName"]);
            Assert.Equal("P01", ds.Tables["ShopTinGoods"].Rows[0]["Pattern"]);
            Assert.False(ds.Tables["ShopTinGoods"].Columns.Contains("Item"));
            Assert.Equal(2, ds.Tables["ShopTinSSDetail"].Rows[0]["S2"]);

            DataSet plain = ShopLoadIn.SelectByID("J261201001");
            Assert.Equal("I01", plain.Tables["ShopTinSSGoods"].Rows[0]["Item"]);
        }

        [Fact]
        public void JiZhangStampsFlagOperatorAndDate()
        {
            // Books the bill as U02. The reload expects the flag set, U02's name joined in, and a
            // JiZhangDate within a minute of the test clock.
            ShopLoadIn.JiZhang("J261201001", "U02");

            DataRow bill = ShopLoadIn.SelectByID("J261201001").Tables["ShopTin"].Rows[0];
            Assert.True((bool)bill["JiZhang"]);
            Assert.Equal("李四", bill["JiZhangOperatorName"]);
            Assert.True(DateTime.Now - (DateTime)bill["JiZhangDate"] < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void TransferOutChecksGoodsAndSizes()
        {
            // T261201001 holds G001 with color 01, long '-' and size S2, but it does not hold G002
            // or size S3.
            Assert.True(ShopLoadIn.ShopTOutExistGoods("T261201001", "G001"));
            Assert.False(ShopLoadIn.ShopTOutExistGoods("T261201001", "G002"));
            Assert.True(ShopLoadIn.ShopTOutExistGoodsColorLongSize("T261201001", "G001", "01", "-", "S2"));
            Assert.False(ShopLoadIn.ShopTOutExistGoodsColorLongSize("T261201001", "G001", "01", "-", "S3"));
        }
    }
}
