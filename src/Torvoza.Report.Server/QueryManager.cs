/*
 * Turns a report's condition table into SQL: callers register conditions, append GetConditionSQL
 * to a WHERE clause, then set Database and call AddParameters on the command. Both later steps
 * walk the same list in order, so each @ID placeholder meets a parameter of that name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Report.Server
{
    /// <summary>
    /// 报表查询条件管理：登记条件，生成 SQL 条件并绑定参数
    /// </summary>
    public class QueryManager
    {
        private readonly DataTable condition;
        /// <summary>
        /// Holds only conditions whose data was non-blank when registered; registering an id twice
        /// adds it twice.
        /// </summary>
        private readonly List<(string ID, string Field, DbType DbType)> sqlConditions = new List<(string ID, string Field, DbType DbType)>();

        public QueryManager(DataTable condition)
        {
            this.condition = condition;
        }

        public Database Database { get; set; }

        /// <summary>
        /// 条件表中该ID的Data，没有时为空串
        /// </summary>
        public string GetDataByID(string id)
        {
            if (condition != null)
                foreach (DataRow row in condition.Rows)
                    if (string.Equals(ConvertService.ConvertToString(row["ID"]), id, StringComparison.OrdinalIgnoreCase))
                        return ConvertService.ConvertToString(row["Data"]);
            return string.Empty;
        }

        /// <summary>
        /// 登记条件：有数据时按字段比较
        /// </summary>
        public void AddSQLCondition(string id, string field, DbType dbType)
        {
            if (string.IsNullOrWhiteSpace(GetDataByID(id))) return;
            sqlConditions.Add((id, field, dbType));
        }

        /// <summary>
        /// " AND 字段 比较符 @ID"：...Begin 为 >=，...End 为 <=，含 % 为 LIKE，否则为 =
        /// </summary>
        public string GetConditionSQL()
        {
            StringBuilder sb = new StringBuilder();
            foreach ((string id, string field, DbType _) in sqlConditions)
            {
                // The id's suffix wins over the data: "DateBegin" gives >= even if the data holds
                // %; otherwise data such as "AB%" gives LIKE.
                string op = "=";
                if (id.EndsWith("Begin", StringComparison.OrdinalIgnoreCase)) op = ">=";
                else if (id.EndsWith("End", StringComparison.OrdinalIgnoreCase)) op = "<=";
                else if (GetDataByID(id).Contains("%")) op = "LIKE";
                // field goes into the SQL as given; the data travels only as a parameter.
                sb.AppendFormat(" AND {0} {1} @{2}", field, op, id);
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// 绑定已登记条件的参数；...End 的日期取到当天最后一刻
        /// </summary>
        public void AddParameters(DbCommand cmd)
        {
            foreach ((string id, string _, DbType dbType) in sqlConditions)
            {
                object value = GetDataByID(id);
                // Types other than Boolean and DateTime are bound as the raw string.
                if (dbType == DbType.Boolean) value = ConvertService.ConvertToBool(value);
                // Other dates convert directly, so unparsable text binds DateTime.MinValue.
                if (dbType == DbType.DateTime)
                    value = id.EndsWith("End", StringComparison.OrdinalIgnoreCase) ? Commons.AppendDateMaxMillisecond(value) : ConvertService.ConvertToDateTime(value);
                // Database must be set first, because it adds each parameter.
                Database.AddInParameter(cmd, id, dbType, value);
            }
        }
    }
}
