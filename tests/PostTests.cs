/*
 * Checks posting of the seeded bill J261201001, which moves goods from S02 into S01 with 5 sent
 * against 4 received. Post returns 1 when it posts and 0 otherwise. The tests read its effects
 * straight from the tables: the bill's post stamp, Stock, ShopTinCompare, the goods labels and the
 * task handed to CentralAPI.
 */
using System;
using System.Data;
using Torvoza.Central;
using Xunit;

namespace Torvoza.Fgs.DAL.Tests
{
    public class PostTests : DatabaseTest
    {
        [Fact]
        public void PostStampsTheBillWritesStockAndMovesLabels()
        {
            // Label L1 starts at S02 with status and position 0 and is tied to the bill through
            // GoodsLabelBill.
            Sql("INSERT INTO GoodsLabel (LabelNo, Goods_No, ColorID, Long, Size, Status, Customer_ID, Position) VALUES ('L1', 'G001', '01', '-', 'M', 0, 'S02', 0);"
                + "INSERT INTO GoodsLabelBill VALUES ('ShopTin', 'J261201001', 'L1', NULL)");

            Assert.Equal(1, ShopLoadIn.Post("J261201001", "U02"));

            DataRow bill = ShopLoadIn.SelectByID("J261201001").Tables["ShopTin"].Rows[0];
            Assert.True((bool)bill["Posted"]);
            Assert.Equal("李四", bill["PostUserName"]);
            Assert.True(DateTime.Now - (DateTime)bill["PostedDate"] < TimeSpan.FromMinutes(1));
            // With the seed's difference option on, stock takes the sent quantities: 5 in all, 2
            // in S1 and 3 in S2. The M gap of 3 sent against 2 received is kept in ShopTinCompare.
            Assert.Equal("5 2 3", Sql("SELECT Quantity || ' ' || S1 || ' ' || S2 FROM Stock WHERE Customer_ID = 'S01' AND Goods_No = 'G001' AND ColorID = '01' AND Long = '-'"));
            Assert.Equal("1 S01 1", Sql("SELECT Status || ' ' || Customer_ID || ' ' || Position FROM GoodsLabel"));
            long task = (long)Sql("SELECT TaskID FROM CentralTask WHERE TaskName = 'channelAllocIn' AND TaskType = 'POST' AND BillNo = 'J261201001'");
            Assert.Contains((int)task, CentralAPI.ExecutedTasks);
            Assert.Equal("M 3 2", Sql("SELECT Size || ' ' || OriginalQuantity || ' ' || ReceiveQuantity FROM ShopTinCompare"));
        }

        [Fact]
        public void WithoutDifferenceOptionTheLinesFollowTheReceivedSizes()
        {
            // With the option off, the bill's lines are rewritten to the received sizes, stock
            // takes the 4 received and no difference is kept.
            Sql("UPDATE Options SET OptionValue = '0' WHERE OptionName = 'ShopLoadInUpdateDifferenceWhenPost'");

            ShopLoadIn.Post("J261201001", "U01");

            Assert.Equal(4L, Sql("SELECT Quantity FROM ShopTinGoods"));
            Assert.Equal(2L, Sql("SELECT S2 FROM ShopTinDetail"));
            Assert.Equal(4L, Sql("SELECT Quantity FROM Stock"));
            Assert.Equal(0L, Sql("SELECT COUNT(*) FROM ShopTinCompare"));
        }

        [Fact]
        public void OtherShopPairsAlwaysWriteTheDifferences()
        {
            Sql("UPDATE Options SET OptionValue = '0' WHERE OptionName = 'ShopLoadInUpdateDifferenceWhenPost'");
            // With this Mathod value on the sending shop, the difference is written even with the
            // option off, and stock keeps the sent 5.
            Sql("UPDATE Customer SET Mathod = '专柜' WHERE Customer_ID = 'S02'");

            ShopLoadIn.Post("J261201001", "U01");

            Assert.Equal(1L, Sql("SELECT COUNT(*) FROM ShopTinCompare"));
            Assert.Equal(5L, Sql("SELECT Quantity FROM Stock"));
        }

        [Fact]
        public void PostingTwiceOrAnUnknownBillChangesNothing()
        {
            ShopLoadIn.Post("J261201001", "U01");
            object postedDate = Sql("SELECT PostedDate FROM ShopTin");

            // The second post and the unknown ID both return 0 and leave stock, the poster and the
            // post time as they were.
            Assert.Equal(0, ShopLoadIn.Post("J261201001", "U02"));
            Assert.Equal(0, ShopLoadIn.Post("J000000000", "U02"));

            Assert.Equal(5L, Sql("SELECT Quantity FROM Stock"));
            Assert.Equal("U01", Sql("SELECT PostUser FROM ShopTin"));
            Assert.Equal(postedDate, Sql("SELECT PostedDate FROM ShopTin"));
        }
    }
}
