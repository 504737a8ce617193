/*
 * Wraps an Enterprise Library Database and binds every command it builds to one connection. That
 * connection is opened on the first command and kept in myConn for the rest of the object's life.
 * Callers pass plain SQL or a CommandStruct to ExecuteQueryDataTable or ExecuteNonQuery, and both
 * go through GetCommand.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Regent.DB
{
    /// <summary>
    /// 数据访问：对象存续期间使用同一个连接（##临时表可跨多次调用）
    /// </summary>
    public class DataAccess
    {
        /// <summary>
        /// 参数类型
        /// </summary>
        public enum DataType
        {
            NVarChar
        }

        /// <summary>
        /// 命令结构
        /// </summary>
        public struct CommandStruct
        {
            public string CommandText;
            public CommandType CommandType;
            public IDataParameter[] Parameters;
        }

        private readonly Database myDb = DatabaseService.NewDatabase();
        /// <summary>
        /// Null until the first GetCommand call, which creates and opens it; every later command
        /// reuses it.
        /// </summary>
        private DbConnection myConn;

        public IDataParameter AddParameter(string name, DataType dataType)
        {
            // DataType has only NVarChar, and the parameter built here from a throwaway command is
            // typed DbType.String.
            DbParameter parameter = myDb.GetSqlStringCommand(string.Empty).CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = DbType.String;
            return parameter;
        }

        public DataTable ExecuteQueryDataTable(string sql)
        {
            return ExecuteQueryDataTable(new CommandStruct { CommandText = sql, CommandType = CommandType.Text });
        }

        public DataTable ExecuteQueryDataTable(CommandStruct cs)
        {
            return myDb.ExecuteDataSet(GetCommand(cs)).Tables[0];
        }

        public int ExecuteNonQuery(string sql)
        {
            return ExecuteNonQuery(new CommandStruct { CommandText = sql, CommandType = CommandType.Text });
        }

        public int ExecuteNonQuery(CommandStruct cs)
        {
            // Runs directly on the command from GetCommand, so these statements share the single
            // open connection.
            return GetCommand(cs).ExecuteNonQuery();
        }

        private DbCommand GetCommand(CommandStruct cs)
        {
            if (myConn == null)
            {
                myConn = myDb.CreateConnection();
                myConn.Open();
            }
            DbCommand cmd = myDb.GetSqlStringCommand(cs.CommandText);
            cmd.Connection = myConn;
            // Each parameter is added again by name, type and value as an input parameter on the
            // new command.
            if (cs.Parameters != null)
                foreach (IDataParameter parameter in cs.Parameters)
                    myDb.AddInParameter(cmd, parameter.ParameterName, parameter.DbType, parameter.Value);
            return cmd;
        }
    }
}
