/*
 * Runs the ShopLoadInFind report the way a report server does and checks the rows it writes to
 * Report_R1. Run turns ID/Data pairs into a condition table and calls Query with report ID R1 and
 * a user number. It then reads the row count from the first returned table and reads Report_R1
 * back ordered by RowNumber. Together with J261201001, the two bills added in the constructor give
 * three bills on three dates to sort and filter. The tests cover ordering, date, shop and customer
 * filters, price columns that depend on the user, the print filter and the only-changes filter.
 */
using System.Data;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Xunit;

namespace Torvoza.Fgs.DAL.Tests
{
    public class ReportTests : DatabaseTest
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so these two bills are added before each
        /// one.
        /// </summary>
        public ReportTests()
        {
            AddBill("J261202001", "S02", "2026-12-02", 0, "G002", 3, 3);
            AddBill("J261203001", "S01", "2026-12-03", 0, "G002", 2, 1);
        }

        /// <summary>Runs the report as the report server does and reads its result table.</summary>
        private static DataTable Run(string userNo, out int rowCount, params string[] idAndData)
        {
            // Arguments are read in pairs: ("TinShop", "S01") becomes one row with ID TinShop and
            // Data S01. An odd number of arguments throws IndexOutOfRangeException on the last
            // pair.
            DataTable conditions = new DataTable();
            conditions.Columns.Add("ID");
            conditions.Columns.Add("Data");
            for (int i = 0; i < idAndData.Length; i += 2) conditions.Rows.Add(idAndData[i], idAndData[i + 1]);
            DataSet result = new ShopLoadInFind { QueryCondition = conditions, ID = "R1", UserNo = userNo }.Query();
            // The unboxing cast only works if RowCount is stored as an int.
            rowCount = (int)result.Tables[0].Rows[0]["RowCount"];
            Database db = DatabaseService.NewDatabase();
            // Reading Report_R1 relies on Query having written its rows to the table that matches
            // the ID R1 set above.
            return db.ExecuteDataSet(db.GetSqlStringCommand("SELECT * FROM Report_R1 ORDER BY RowNumber")).Tables[0];
        }

        /// <summary>
        /// Keeps the order Run returned, which is by RowNumber.
        /// </summary>
        private static string[] Bills(DataTable table) => table.Rows.Cast<DataRow>().Select(r => (string)r["单号"]).ToArray();

        [Fact]
        public void ReportListsTheBillsNewestFirst()
        {
            DataTable table = Run("U01", out int rowCount);

            // Newest date first: 2026-12-03, then 2026-12-02, then J261201001 last.
            Assert.Equal(new[] { "J261203001", "J261202001", "J261201001" }, Bills(table));
            Assert.Equal(3, rowCount);
            Assert.Equal(new[] { 1, 2, 3 }, table.Rows.Cast<DataRow>().Select(r => (int)r["RowNumber"]));
            DataRow last = table.Rows[2];
            // The boxed values must be int for 4, 5 and 1 and decimal for 796m, or Equal fails.
            Assert.Equal(new object[] { "分店", "总店", 4, 5, 1, 796m }, new[] { last["调出渠道简称"], last["调入渠道简称"], last["数量"], last["业务状态#原单数"], last["业务状态#差异数"], last["吊牌额"] });

            // The date range drops J261201001 and TinShop S01 drops the S02 bill. The empty
            // OperatorName excludes nothing here.
            table = Run("U01", out rowCount, "BillDateBegin", "2026-12-02", "BillDateEnd", "2026-12-03", "TinShop", "S01", "OperatorName", "");
            Assert.Equal(new[] { "J261203001" }, Bills(table));
            Assert.Equal(1, rowCount);
            // Setting both the sending and the receiving customer to S02 keeps only the bill added
            // with S02.
            Assert.Equal(new[] { "J261202001" }, Bills(Run("U01", out _, "M_C_OutCustomer_ID", "S02", "M_C_Customer_ID", "S02")));
        }

        [Fact]
        public void PriceColumnsFollowTheUsersRights()
        {
            string[] prices = { "吊牌额", "零售额", "结算额" };

            // U01 gets all three price columns and U02 gets none. Each lambda calls Run again, so
            // the report runs once per column.
            Assert.All(prices, c => Assert.Contains(c, Run("U01", out _).Columns.Cast<DataColumn>().Select(col => col.ColumnName)));
            Assert.All(prices, c => Assert.DoesNotContain(c, Run("U02", out _).Columns.Cast<DataColumn>().Select(col => col.ColumnName)));
        }

        [Fact]
        public void PrintFilterKeepsPrintedOrUnprintedBills()
        {
            // Marks J261202001 as printed under CMoveIn. IsPrint 1 keeps only that bill, IsPrint 0
            // keeps the other two, and the print-status column is true only on its row.
            Sql("INSERT INTO BillPrint VALUES ('CMoveIn', 'J261202001')");

            Assert.Equal(new[] { "J261202001" }, Bills(Run("U01", out _, "IsPrint", "1")));
            Assert.Equal(new[] { "J261203001", "J261201001" }, Bills(Run("U01", out _, "IsPrint", "0")));
            Assert.Equal(new[] { false, true, false }, Run("U01", out _).Rows.Cast<DataRow>().Select(r => (bool)r["单据状态#打印"]));
        }

        [Fact]
        public void OnlyChangesWithTotalsByChosenGoods()
        {
            // Adds a G001 line to J261202001. With only-changes set, all three bills still show.
            // Filtering by G002 keeps only J261203001, which AddBill gave 2 and 1, with a
            // difference of 1; J261202001, which got 3 and 3, drops out.
            Sql("INSERT INTO ShopTinGoods (ShopTinGoodsID, ShopTinID, Goods_No, Quantity) VALUES ('J2612020010002', 'J261202001', 'G001', 7)");

            Assert.Equal(new[] { "J261203001", "J261202001", "J261201001" }, Bills(Run("U01", out _, "IsOnlyShowChange", "1")));
            DataTable byGoods = Run("U01", out _, "IsOnlyShowChange", "1", "IsSearchByGoods", "1", "M_G_Goods_No", "G002");
            Assert.Equal(new[] { "J261203001" }, Bills(byGoods));
            Assert.Equal(1, byGoods.Rows[0]["业务状态#差异数"]);
        }
    }
}
