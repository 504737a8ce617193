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
        private readonly List<string[]> sqlConditions = new List<string[]>();
        private readonly List<DbType> dbTypes = new List<DbType>();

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
            sqlConditions.Add(new[] { id, field });
            dbTypes.Add(dbType);
        }

        /// <summary>
        /// " AND 字段 比较符 @ID"：...Begin 为 >=，...End 为 <=，含 % 为 LIKE，否则为 =
        /// </summary>
        public string GetConditionSQL()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string[] item in sqlConditions)
            {
                string op = "=";
                if (item[0].EndsWith("Begin", StringComparison.OrdinalIgnoreCase)) op = ">=";
                else if (item[0].EndsWith("End", StringComparison.OrdinalIgnoreCase)) op = "<=";
                else if (GetDataByID(item[0]).Contains("%")) op = "LIKE";
                sb.AppendFormat(" AND {0} {1} @{2}", item[1], op, item[0]);
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// 绑定已登记条件的参数；...End 的日期取到当天最后一刻
        /// </summary>
        public void AddParameters(DbCommand cmd)
        {
            for (int i = 0; i < sqlConditions.Count; i++)
            {
                string id = sqlConditions[i][0];
                object value = GetDataByID(id);
                if (dbTypes[i] == DbType.Boolean) value = ConvertService.ConvertToBool(value);
                if (dbTypes[i] == DbType.DateTime)
                    value = id.EndsWith("End", StringComparison.OrdinalIgnoreCase) ? Commons.AppendDateMaxMillisecond(value) : ConvertService.ConvertToDateTime(value);
                Database.AddInParameter(cmd, id, dbTypes[i], value);
            }
        }
    }
}
