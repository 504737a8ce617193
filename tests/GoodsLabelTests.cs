/*
 * Checks the label data of a saved bill. Each scanned label comes back as its own row with
 * quantity 1. Per size, whatever the bill holds beyond the scanned count comes back as one row
 * with an empty LabelNo.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace Torvoza.Fgs.DAL.Tests
{
    public class GoodsLabelTests : DatabaseTest
    {
        /// <summary>A saved bill whose size lines hold 5 of G002 M and 2 of G002 L, with the labels given.</summary>
        private static string SaveBill(string size, params string[] labelNos)
        {
            DataSet ds = SaveTests.NewBill("T261202001");
            ds.Tables["ShopTinSSDetail"].Rows[0]["S2"] = 5;
            SaveTests.AddLabels(ds, "G002", size, labelNos);
            return ShopLoadIn.Save(ds, false, "", "U01");
        }

        /// <summary>
        /// An empty LabelNo gives a leading space, so unlabelled rows sort first.
        /// </summary>
        private static string[] Rows(DataSet ds) => ds.Tables["GoodsLabel"].Rows.Cast<DataRow>()
            .Select(r => string.Join(" ", r["LabelNo"], r["Size"], r["Quantity"])).OrderBy(s => s).ToArray();

        [Fact]
        public void LabelDataHoldsScannedLabelsAndWhatIsStillUnlabelled()
        {
            // Three M labels against 5 billed leave 2 M unlabelled, and the 2 L have no labels at
            // all.
            DataSet ds = ShopLoadIn.SelectGoodsLabelDataByID(SaveBill("M", "L1", "L2", "L3"));

            Assert.Equal(new[] { " L 2", " M 2", "L1 M 1", "L2 M 1", "L3 M 1" }, Rows(ds));
            DataRow scanned = ds.Tables["GoodsLabel"].Select("LabelNo = 'L1'")[0];
            Assert.Equal(new DateTime(2026, 12, 3, 10, 0, 0), scanned["ScanTime"]);
            Assert.All(ds.Tables["GoodsLabel"].Rows.Cast<DataRow>(), r =>
            {
                Assert.Equal("长裤", r["Goods_Name"]);
                Assert.Equal("黑色", r["Color"]);
                // Size M sits in column S2 and size L in column S3.
                Assert.Equal((string)r["Size"] == "M" ? "S2" : "S3", r["FieldName"]);
                Assert.Equal(new[] { 299m, 100m, 0m, 0m }, new[] { r["DpPrice"], r["UnitPrice"], r["BalancePrice"], r["OutPrice"] }.Cast<decimal>());
            });
        }

        [Fact]
        public void MoreScannedThanBilledLeavesNothingUnlabelled()
        {
            // Three L labels exceed the 2 L billed, so no unlabelled L row is left and all 5 M
            // stay unlabelled.
            DataSet ds = ShopLoadIn.SelectGoodsLabelDataByID(SaveBill("L", "L1", "L2", "L3"));

            Assert.Equal(new[] { " M 5", "L1 L 1", "L2 L 1", "L3 L 1" }, Rows(ds));
        }
    }
}
