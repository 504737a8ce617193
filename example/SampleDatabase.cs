/*
 * Recreates the SQLite file at the given path by running Schema.sql and then Seed.sql from the
 * application directory. It then stores the file's connection string in the environment variable
 * named by DatabaseService.ConnectionStringVariable.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL.Example
{
    /// <summary>
    /// 调用方的准备：按数据库结构与示例数据新建 SQLite 数据库文件，并把连接串写入环境变量
    /// </summary>
    public static class SampleDatabase
    {
        public static void Create(string path)
        {
            File.Delete(path);
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + path + ";Pooling=False"))
            {
                conn.Open();
                // Schema.sql runs before Seed.sql so the seed rows have tables to go into; the
                // whole text of each file runs as one command.
                foreach (string file in new[] { "Schema.sql", "Seed.sql" })
                {
                    using SqliteCommand cmd = conn.CreateCommand();
                    cmd.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file));
                    cmd.ExecuteNonQuery();
                }
            }
            Environment.SetEnvironmentVariable(DatabaseService.ConnectionStringVariable, "Data Source=" + path);
        }
    }
}
