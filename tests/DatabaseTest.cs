using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Torvoza.Fgs.DAL.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvoza.Fgs.DAL.Tests
{
    /// <summary>Each test gets a fresh database file made from the schema and the example's seed.</summary>
    public abstract class DatabaseTest
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), "torvoza-fgs-test-" + Guid.NewGuid().ToString("N") + ".db");

        protected DatabaseTest()
        {
            SampleDatabase.Create(path);
        }

        /// <summary>A transfer-in bill with one goods line and one size line of the quantities given.</summary>
        protected void AddBill(string id, string tinShop, string date, int isAgent, string goodsNo, int original, int received)
        {
            Sql(string.Format("INSERT INTO ShopTin (ShopTinID, TinShop, ToutShop, Tin_Date, Type, IsAgent, Posted) VALUES ('{0}', '{1}', 'S02', '{2} 00:00:00.000', 2, {3}, 0);"
                + "INSERT INTO ShopTinGoods (ShopTinGoodsID, ShopTinID, Goods_No, Quantity) VALUES ('{0}0001', '{0}', '{4}', {5});"
                + "INSERT INTO ShopTinSSGoods (ShopTinSSGoodsID, ShopTinID, Goods_No, Quantity) VALUES ('{0}0001', '{0}', '{4}', {6});",
                id, tinShop, date, isAgent, goodsNo, original, received));
        }

        /// <summary>Runs plain SQLite SQL on the test database and gives the first value.</summary>
        protected object Sql(string sql)
        {
            using SqliteConnection conn = new SqliteConnection("Data Source=" + path + ";Pooling=False");
            conn.Open();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            return cmd.ExecuteScalar();
        }
    }
}
