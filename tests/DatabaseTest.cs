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
