/*
 * Tests ShopLoadIn.Save and DeleteByID. The cases are saving a new bill, refusing a transfer-out
 * received twice, modifying an existing bill, rolling back on failure, and deleting a bill with
 * the flags, task and log line that follow. NewBill builds a bill the way a caller would: it takes
 * the empty tables SelectByID returns for an unknown ID, then fills in a header plus goods and
 * size lines through AddLine. AddLabels attaches a GoodsLabel table of scanned labels. The asserts
 * then reload the bill with SelectByID or query the tables directly through the Sql helper.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Torvoza.Central;
using Xunit;

namespace Torvoza.Fgs.DAL.Tests
{
    public class SaveTests : DatabaseTest
    {
        /// <summary>A new bill as a caller makes it: SelectByID's empty tables with rows added.</summary>
        internal static DataSet NewBill(string shopToutId)
        {
            DataSet ds = ShopLoadIn.SelectByID("unknown");
            // Rows.Add with NewRow's default values puts one row in the table, and that row is
            // fetched back below to be filled in.
            ds.Tables["ShopTin"].Rows.Add(ds.Tables["ShopTin"].NewRow().ItemArray);
            DataRow head = ds.Tables["ShopTin"].Rows[0];
            head["DeliveryID"] = "D001";
            head["ToutShop"] = "S02";
            head["TinShop"] = "S01";
            head["Tin_Date"] = new DateTime(2026, 12, 3);
            head["Operator"] = "U01";
            head["ShopToutID"] = shopToutId;
            // Type 2 and non-agent, the kind of bill SelectAll lists.
            head["Type"] = 2;
            head["IsAgent"] = false;
            // The line IDs are temporary. After saving, the A0002 line (G002) becomes the bill ID
            // plus 0001 and the A0007 line (G001) becomes the bill ID plus 0002.
            AddLine(ds, "ShopTinGoods", "ShopTinDetail", "A0007", "G001", "02", 1, 4);
            AddLine(ds, "ShopTinGoods", "ShopTinDetail", "A0002", "G002", "01", 2, 3);
            AddLine(ds, "ShopTinSSGoods", "ShopTinSSDetail", "A0001", "G002", "01", 2, 2);
            return ds;
        }

        internal static void AddLine(DataSet ds, string goods, string detail, string id, string goodsNo, string colorId, int s2, int s3)
        {
            // A goods row and its size row share the column named goods + "ID", for example
            // ShopTinGoodsID, which ties sizes to their line. Quantity starts at 0, and the save
            // test expects the size counts summed instead: 1 + 4 = 5 for G001 and 2 + 2 = 4 for
            // the SS line.
            DataRow line = ds.Tables[goods].NewRow();
            line[goods + "ID"] = id;
            line["Goods_No"] = goodsNo;
            line["Quantity"] = 0;
            line["UnitPrice"] = 100m;
            ds.Tables[goods].Rows.Add(line);
            DataRow size = ds.Tables[detail].NewRow();
            size[goods + "ID"] = id;
            size["ColorID"] = colorId;
            size["Long"] = "-";
            size["S2"] = s2;
            size["S3"] = s3;
            ds.Tables[detail].Rows.Add(size);
        }

        internal static void AddLabels(DataSet ds, string goodsNo, string size, params string[] labelNos)
        {
            // Reuses an existing GoodsLabel table and adds the five text columns only when it has
            // none, so a second call appends to the same table. ScanTime is added if missing.
            DataTable labels = ds.Tables.Contains("GoodsLabel") ? ds.Tables["GoodsLabel"] : ds.Tables.Add("GoodsLabel");
            if (labels.Columns.Count == 0)
                foreach (string column in new[] { "LabelNo", "Goods_No", "ColorID", "Long", "Size" }) labels.Columns.Add(column);
            if (!labels.Columns.Contains("ScanTime")) labels.Columns.Add("ScanTime", typeof(DateTime));
            // Every label gets the same color, long value and scan time.
            foreach (string labelNo in labelNos) labels.Rows.Add(labelNo, goodsNo, "01", "-", size, new DateTime(2026, 12, 3, 10, 0, 0));
        }

        [Fact]
        public void SaveNewBillNumbersItAndFlagsWhatItReceives()
        {
            DataSet ds = NewBill("T261202001");
            AddLabels(ds, "G002", "M", "L1", "L2");

            // A new bill passes false and an empty ID. The returned ID must be J plus nine digits
            // and differ from the existing bill.
            string id = ShopLoadIn.Save(ds, false, "", "U01");

            Assert.Matches("^J[0-9]{9}$", id);
            Assert.NotEqual("J261201001", id);
            DataSet saved = ShopLoadIn.SelectByID(id);
            DataRow[] lines = saved.Tables["ShopTinGoods"].Select("", "ShopTinGoodsID");
            Assert.Equal(new[] { id + "0001", id + "0002" }, lines.Select(r => (string)r["ShopTinGoodsID"]));
            Assert.Equal(new[] { "G002", "G001" }, lines.Select(r => (string)r["Goods_No"]));
            Assert.Equal(new[] { 5, 5 }, lines.Select(r => (int)r["Quantity"]));
            Assert.Equal("02", saved.Tables["ShopTinDetail"].Select("ShopTinGoodsID = '" + id + "0002'")[0]["ColorID"]);
            Assert.Equal(4, saved.Tables["ShopTinSSGoods"].Rows[0]["Quantity"]);
            Assert.Equal(id + "0001", saved.Tables["ShopTinSSDetail"].Rows[0]["ShopTinSSGoodsID"]);
            // Saving sets Flag to 1 on delivery D001 and on transfer-out T261202001, both named in
            // the header, and stores one GoodsLabelBill row per label, so 2 here.
            Assert.Equal(1L, Sql("SELECT Flag FROM Delivery WHERE DeliveryID = 'D001'"));
            Assert.Equal(1L, Sql("SELECT Flag FROM ShopTOut WHERE ShopTOutID = 'T261202001'"));
            Assert.Equal(2L, Sql("SELECT COUNT(*) FROM GoodsLabelBill WHERE BillName = 'ShopTin' AND BillNo = '" + id + "'"));
        }

        [Fact]
        public void SaveRefusesATransferOutReceivedTwice()
        {
            // T261201001 already has a receiving bill, so Save throws with a message that names
            // it. The ShopTin count staying at 1 shows nothing was written.
            Exception e = Assert.ThrowsAny<Exception>(() => ShopLoadIn.Save(NewBill("T261201001"), false, "", "U01"));

            Assert.Equal("店铺调出单[T261201001]已经调入,请检查!", e.Message);
            Assert.Equal(1L, Sql("SELECT COUNT(*) FROM ShopTin"));
        }

        [Fact]
        public void ModifyReplacesLinesAndStampsModifierAndBookKeeper()
        {
            // Marks the bill Posted before modifying it. The reload expects U02's name both as
            // modifier and as book-keeper.
            Sql("UPDATE ShopTin SET Posted = 1 WHERE ShopTinID = 'J261201001'");
            DataSet ds = ShopLoadIn.SelectByID("J261201001");
            ds.Tables["ShopTin"].Rows[0]["Remark"] = "改过";
            ds.Tables["ShopTinGoods"].Rows[0]["Goods_No"] = "G002";
            ds.Tables["ShopTinDetail"].Rows[0]["S3"] = 4;
            // Rows marked Deleted must be removed on save, so both SS tables end up empty.
            ds.Tables["ShopTinSSDetail"].Rows[0].Delete();
            ds.Tables["ShopTinSSGoods"].Rows[0].Delete();

            Assert.Equal("J261201001", ShopLoadIn.Save(ds, true, "J261201001", "U02"));

            DataSet saved = ShopLoadIn.SelectByID("J261201001");
            DataRow head = saved.Tables["ShopTin"].Rows[0];
            Assert.Equal("改过", head["Remark"]);
            Assert.Equal("李四", head["Modi_OperatorName"]);
            Assert.Equal("李四", head["JiZhangOperatorName"]);
            Assert.IsType<DateTime>(head["Modi_OperatorTime"]);
            DataRow line = Assert.Single(saved.Tables["ShopTinGoods"].Rows.Cast<DataRow>());
            Assert.Equal("G002", line["Goods_No"]);
            // 9 is recomputed from the edited size row, where S3 is now 4, rather than kept from
            // the old line.
            Assert.Equal(9, line["Quantity"]);
            Assert.Equal(4, Assert.Single(saved.Tables["ShopTinDetail"].Rows.Cast<DataRow>())["S3"]);
            Assert.Empty(saved.Tables["ShopTinSSGoods"].Rows);
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM ShopTinSSDetail"));
        }

        [Fact]
        public void FailingSaveLeavesTheDatabaseAsItWas()
        {
            DataSet ds = ShopLoadIn.SelectByID("J261201001");
            ds.Tables["ShopTin"].Rows[0]["Remark"] = "改过";
            // A GoodsLabel table with only a LabelNo column makes Save throw an ArgumentException
            // or a subclass. The unchanged Remark and SS detail count afterwards show that none of
            // the save's writes remained.
            ds.Tables.Add("GoodsLabel").Columns.Add("LabelNo");
            ds.Tables["GoodsLabel"].Rows.Add("L9");

            Assert.ThrowsAny<ArgumentException>(() => ShopLoadIn.Save(ds, true, "J261201001", "U02"));

            Assert.Equal("示例调入", Sql("SELECT Remark FROM ShopTin"));
            Assert.Equal(1L, Sql("SELECT COUNT(*) FROM ShopTinSSDetail"));
        }

        [Fact]
        public void DeleteRemovesTheBillClearsFlagsAndQueuesATask()
        {
            DataSet ds = NewBill("T261202001");
            AddLabels(ds, "G002", "M", "L1");
            string id = ShopLoadIn.Save(ds, false, "", "U01");

            // A count above zero signals the delete happened.
            Assert.True(ShopLoadIn.DeleteByID(id, "U01") > 0);

            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM ShopTin WHERE ShopTinID = '" + id + "'"));
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM ShopTinGoods WHERE ShopTinID = '" + id + "'") );
            // Only J261201001's size row remains, so the new bill's size rows went with it.
            Assert.Equal(1L, Sql("SELECT COUNT(*) FROM ShopTinDetail") );
            // The flags Save set go back to 0.
            Assert.Equal(0L, Sql("SELECT Flag FROM Delivery"));
            Assert.Equal(0L, Sql("SELECT Flag FROM ShopTOut WHERE ShopTOutID = 'T261202001'"));
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM GoodsLabelBill"));
            // Deleting queues a CentralTask with name channelAllocIn, type DELETE and the bill ID.
            // CentralAPI.ExecutedTasks must hold its ID, and today's log must hold a line naming
            // both.
            long task = (long)Sql("SELECT TaskID FROM CentralTask WHERE TaskName = 'channelAllocIn' AND TaskType = 'DELETE' AND BillNo = '" + id + "'");
            Assert.Contains((int)task, CentralAPI.ExecutedTasks);
            // The log name is the local date in yyyyMMdd form, under Log in the application's base
            // directory.
            string log = Path.Combine(AppContext.BaseDirectory, "Log", DateTime.Now.ToString("yyyyMMdd") + ".log");
            Assert.Contains(string.Format("删除渠道调入单:{0},任务ID:{1}", id, task), File.ReadAllText(log));
        }
    }
}
