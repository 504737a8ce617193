/*
 * Gives reports one shape: inputs set as properties, Query and GetOutputItem left to subclasses,
 * and a helper that packs a row count and a message into a DataSet.
 */
using System.Data;

namespace Torvoza.Report.Server
{
    /// <summary>
    /// 报表基类：报表服务设置条件、ID、用户后调用 Query
    /// </summary>
    public abstract class ReportBase
    {
        /// <summary>
        /// 查询条件（ID、Data 行）
        /// </summary>
        public DataTable QueryCondition { get; set; }

        /// <summary>
        /// 报表ID（结果表名由它而来）
        /// </summary>
        public string ID { get; set; }

        public string UserNo { get; set; }

        public abstract DataSet Query();

        public abstract DataSet GetOutputItem(string userNo);

        /// <summary>
        /// 查询结果：行数与消息
        /// </summary>
        protected DataSet GetResultData(int rowCount, string message)
        {
            DataTable table = new DataTable("ResultData");
            table.Columns.Add("RowCount", typeof(int));
            table.Columns.Add("Message", typeof(string));
            // The DataSet holds exactly one table with exactly one row.
            table.Rows.Add(rowCount, message);
            DataSet ds = new DataSet();
            ds.Tables.Add(table);
            return ds;
        }
    }
}
