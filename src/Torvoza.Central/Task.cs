/*
 * Records a central task row inside the caller's transaction and returns its new identity. The row
 * holds the task name, bill number, task type as text and the server time.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Central
{
    /// <summary>
    /// 中台任务
    /// </summary>
    public static class Task
    {
        /// <summary>
        /// 任务类型
        /// </summary>
        public enum TaskType
        {
            POST,
            DELETE
        }

        /// <summary>
        /// 在事务中加入任务，返回任务ID
        /// </summary>
        public static int AddTask(Database db, DbConnection conn, DbTransaction trans, string taskName, string billNo, TaskType taskType)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("INSERT INTO CentralTask (TaskName, BillNo, TaskType, CreateDate)");
            sb.AppendLine("VALUES (@TaskName, @BillNo, @TaskType, GETDATE());");
            // SCOPE_IDENTITY returns the identity made by the INSERT in this same batch;
            // ExecuteScalar reads it and ConvertToInt turns it into the returned id.
            sb.AppendLine("SELECT SCOPE_IDENTITY()");
            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "TaskName", DbType.AnsiString, taskName);
            db.AddInParameter(cmd, "BillNo", DbType.AnsiString, billNo);
            // The enum name is stored as text, so the values are written as "POST" and "DELETE".
            db.AddInParameter(cmd, "TaskType", DbType.AnsiString, taskType.ToString());
            cmd.Connection = conn;
            // Binding to the caller's connection and transaction makes the task row commit or roll
            // back together with the caller's other work.
            cmd.Transaction = trans;
            return ConvertService.ConvertToInt(cmd.ExecuteScalar());
        }
    }
}
