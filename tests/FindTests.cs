/*
 * Checks the bill search against the seeded database, which already holds the unposted transfer-in
 * bill J261201001 for shop S01, dated 2026-12-01. Each test adds bills through AddBill, builds a
 * condition set of ID/Data rows with Conditions, and reads the ShopTin IDs back in returned order
 * with Ids. Find, FindByPageIndex and FindCount all take the same condition set, so one set is
 * reused across all three calls.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace Torvoza.Fgs.DAL.Tests
{
    public class FindTests : DatabaseTest
    {
        /// <summary>
        /// Pairs are read two at a time, so an odd count throws on the missing Data value. The
        /// table has no key, so one ID may repeat, as M_G_Goods_No does to pick several goods.
        /// </summary>
        private static DataSet Conditions(params string[] idAndData)
        {
            DataTable table = new DataTable();
            table.Columns.Add("ID");
            table.Columns.Add("Data");
            for (int i = 0; i < idAndData.Length; i += 2) table.Rows.Add(idAndData[i], idAndData[i + 1]);
            DataSet ds = new DataSet();
            ds.Tables.Add(table);
            return ds;
        }

        private static string[] Ids(DataSet ds) => ds.Tables["ShopTin"].Rows.Cast<DataRow>().Select(r => (string)r["ShopTinID"]).ToArray();

        [Fact]
        public void FindNarrowsByConditionsAndTotalsTheBill()
        {
            // The new bill matches the ID and shop patterns but falls outside the 12-01 date
            // range, so only the seeded bill must come back. Its totals are 4 received, 5 original
            // and their difference of 1.
            AddBill("J261202001", "S01", "2026-12-02", 0, "G002", 3, 3);

            DataSet ds = ShopLoadIn.Find(Conditions("ShopTinID", "2612", "TinShop", "S0%", "BillDateBegin", "2026-12-01", "BillDateEnd", "2026-12-01",
                "InputDateEnd", "2026-12-01", "OperatorName", "张"));

            DataRow bill = Assert.Single(ds.Tables["ShopTin"].Rows.Cast<DataRow>());
            Assert.Equal("J261201001", bill["ShopTinID"]);
            Assert.Equal(4, bill["Quantity"]);
            Assert.Equal(5, bill["OriginalQuantity"]);
            Assert.Equal(1, bill["ChangeQuantity"]);
            Assert.Equal("W01", bill["FmWarehouse_No"]);
            // The seeded bill is unposted, so adding the Posted filter leaves no rows.
            Assert.Empty(ShopLoadIn.Find(Conditions("ShopTinID", "J261201001", "Posted", "1")).Tables["ShopTin"].Rows);
        }

        [Fact]
        public void PagesFollowDateOrderAndCountMatches()
        {
            // With the seeded bill there are four IsAgent 0 bills, ordered newest date first and
            // same-date bills in ID order. The second page of two therefore holds the two oldest.
            AddBill("J261203001", "S01", "2026-12-03", 0, "G001", 1, 1);
            AddBill("J261203002", "S01", "2026-12-03", 0, "G001", 1, 1);
            AddBill("J261202001", "S01", "2026-12-02", 0, "G001", 1, 1);
            DataSet conditions = Conditions("IsAgent", "0");

            DataSet page = ShopLoadIn.FindByPageIndex(conditions, 2, 2);

            Assert.Equal(new[] { "J261202001", "J261201001" }, Ids(page));
            // The row number used for paging must not leak into the result.
            Assert.False(page.Tables["ShopTin"].Columns.Contains("RowNumber"));
            Assert.Equal(new[] { "J261203001", "J261203002", "J261202001", "J261201001" }, Ids(ShopLoadIn.Find(conditions)));
            Assert.Equal(4, ShopLoadIn.FindCount(conditions));
        }

        [Fact]
        public void UserNoLimitsToTheShopsTheUserHolds()
        {
            // U02 holds only S02, while U01 holds both S01 and S02 and so also sees the seeded
            // bill.
            AddBill("J261202001", "S02", "2026-12-02", 0, "G001", 1, 1);

            Assert.Equal(new[] { "J261202001" }, Ids(ShopLoadIn.Find(Conditions("__UserNo", "U02"))));
            Assert.Equal(2, ShopLoadIn.Find(Conditions("__UserNo", "U01")).Tables["ShopTin"].Rows.Count);
        }

        [Fact]
        public void AgentBillsFollowTheUsersChannelTree()
        {
            // S03 has no parent channel, so its agent bill lies outside both users' trees. U01
            // reaches S01 and S02, while U02 reaches only S02.
            Sql("INSERT INTO Customer (Customer_ID, ParentChannelID) VALUES ('S03', NULL)");
            AddBill("J261202001", "S01", "2026-12-02", 1, "G001", 1, 1);
            AddBill("J261202002", "S02", "2026-12-02", 1, "G001", 1, 1);
            AddBill("J261202003", "S03", "2026-12-02", 1, "G001", 1, 1);

            Assert.Equal(new[] { "J261202001", "J261202002" }, Ids(ShopLoadIn.Find(Conditions("__UserNo", "U01", "IsAgent", "1"))));
            Assert.Equal(new[] { "J261202002" }, Ids(ShopLoadIn.Find(Conditions("__UserNo", "U02", "IsAgent", "1"))));
        }

        [Fact]
        public void OnlyChangesWithTotalsByChosenGoods()
        {
            AddBill("J261202001", "S01", "2026-12-02", 0, "G002", 3, 3);
            // This G001 line has no received lines, so the bill totals 10 ordered against 3
            // received and counts as changed, as does the seeded bill with 5 against 4.
            Sql("INSERT INTO ShopTinGoods (ShopTinGoodsID, ShopTinID, Goods_No, Quantity) VALUES ('J2612020010002', 'J261202001', 'G001', 7)");

            Assert.Equal(new[] { "J261202001", "J261201001" }, Ids(ShopLoadIn.Find(Conditions("IsOnlyShowChange", "1"))));

            DataSet byGoods = ShopLoadIn.Find(Conditions("IsOnlyShowChange", "1", "IsSearchByGoods", "1", "M_G_Goods_No", "G002", "M_G_Goods_No", "G001"));
            Assert.Equal(new[] { "J261202001", "J261201001" }, Ids(byGoods));
            // Counting only G002, the new bill has 3 against 3 and the seeded bill shows no G002
            // difference, so neither counts as changed.
            byGoods = ShopLoadIn.Find(Conditions("IsOnlyShowChange", "1", "IsSearchByGoods", "1", "M_G_Goods_No", "G002"));
            Assert.Empty(byGoods.Tables["ShopTin"].Rows);
        }
    }
}
