/*
 * Reads, writes, searches, posts and prints ShopTin bills, each a ShopTin header with
 * ShopTinGoods/ShopTinDetail lines and a parallel ShopTinSSGoods/ShopTinSSDetail line set, by
 * running T-SQL text. Save stages the caller's tables in temp tables and recounts and renumbers
 * the lines. It then rewrites the stored rows and sets Flag on the linked Delivery and ShopTOut
 * rows, all in one transaction, and DeleteByID sets those flags back. Find, FindByPageIndex and
 * FindCount all run GetFindSQL, which fills a temp result table and returns the SELECT over it.
 * DeleteByID and the outer Post register a central task and run it after commit.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Collections.Generic;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Regent.DB;
using Torvoza.Core;
using Torvoza.Central;
using Torvoza.Common.Dal;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 店铺调入
    /// </summary>
    public class  ShopLoadIn
    {
        #region 查询数据
        
        /// <summary>
        /// 查询所有数据
        /// </summary>
        /// <returns>数据集</returns>
        public static DataSet SelectAll()
        {
            // sql holds the fixed text of the goods and detail queries. strSql is used only for
            // the header query, because that query's IsAgent filter depends on the schema check
            // below.
            String sql = "";
            StringBuilder strSql = new StringBuilder();

            //判断表中是否存在IsAgent字段
            bool hasIsAgent = Generic.ExistColumn("ShopTin", "IsAgent");

            // One DataAccess instance runs all three queries. The header, goods and detail tables
            // are fetched independently and only grouped by name in the returned DataSet, with no
            // DataRelation between them.
            DataAccess da = new DataAccess();
            DataSet ds = new DataSet("ShopTin");

            #region 单据主表

            //因为SQL有了区分类型的sign字段，所需加TYPE判断
            strSql.Length = 0;
            // The INNER JOIN means a header row needs a matching Customer for TinShop, so a bill
            // whose TinShop has no Customer row is left out. Operator and poster names come
            // through LEFT JOINs and are NULL when the user number is not in [Right].
            strSql.AppendLine("SELECT a.*, ct.Abbrev AS CustomerAbv, ct.Customer_Na, ro.UserName AS OperatorName, rp.UserName AS PostUserName");
            strSql.AppendLine("FROM ShopTin a ");
            strSql.AppendLine("     INNER JOIN Customer ct ON ct.Customer_ID = a.TinShop");
            strSql.AppendLine("     LEFT JOIN [Right] ro ON ro.UserNo = a.Operator");
            strSql.AppendLine("     LEFT JOIN [Right] rp ON rp.UserNo = a.PostUser");
            // WHERE 1 = 1 lets every later filter be appended as " AND ...", whichever filters end
            // up present.
            strSql.AppendLine("WHERE 1 = 1");
            strSql.AppendLine(" AND a.Type = 2");                   //区分单据类型，2为调入
            // The IsAgent filter is added only when the column exists, so the same text also runs
            // on databases without it. Where the column exists, rows whose IsAgent is NULL are
            // excluded as well, since NULL = 0 is not true.
            if (hasIsAgent)
                strSql.AppendLine(" AND a.IsAgent = 0");

            // Copy() returns a standalone table, so the Tables.Add calls below can attach it to ds
            // whatever owned the table the query returned.
            DataTable tabShopTin = da.ExecuteQueryDataTable(strSql.ToString()).Copy();
            sql = "SELECT b.*, g.Goods_Name FROM ShopTinGoods b INNER JOIN Goods g ON g.Goods_No = b.Goods_No";
            DataTable tabShopTinGoods = da.ExecuteQueryDataTable(sql).Copy();
            // A detail row appears only when vGoodsColor has a row for its goods number and
            // ColorID. The INNER JOIN drops detail rows whose color that view does not know.
            sql = "Select c.*, vgc.Color FROM ShopTinDetail c INNER JOIN ShopTinGoods b ON b.ShopTinGoodsID = c.ShopTinGoodsID INNER JOIN vGoodsColor vgc ON vgc.Goods_No = b.Goods_No AND vgc.ColorID = c.ColorID";
            DataTable tabShopTinDetail = da.ExecuteQueryDataTable(sql).Copy();

            // Callers read these tables by name, so the names are set explicitly whatever the
            // queries returned.
            tabShopTin.TableName = "ShopTin";
            tabShopTinGoods.TableName = "ShopTinGoods";
            tabShopTinDetail.TableName = "ShopTinDetail";

            #endregion

            // The tables are added in the order header, goods, detail.
            ds.Tables.Add(tabShopTin);
            ds.Tables.Add(tabShopTinGoods);
            ds.Tables.Add(tabShopTinDetail);

            return ds;
        }
        /// <summary>
        /// 根据权限查询数据
        /// </summary>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public static DataSet SelectAllByRight(string userNo, bool editRight)
        {
            DataAccess da = new DataAccess();
            DataSet ds = new DataSet("ShopTin");
            StringBuilder strSql = new StringBuilder();
            // The staging table name is "##" plus a dash-free Guid, so concurrent calls each get
            // their own table. Being a global temporary table, it stays visible to the separate
            // DataAccess calls below that read and drop it.
            string tb = "##" + Guid.NewGuid().ToString().Replace("-", "");
            string censor = "RightCust";
            // editRight chooses which rights table the EXISTS check reads: RightCust by default,
            // RightCustEdit when editRight is true.
            if (editRight)
            {
                censor = "RightCustEdit";
            }

            //判断表中是否存在IsAgent字段
            bool hasIsAgent = Generic.ExistColumn("ShopTin", "IsAgent");

            #region 单据主表
            //查询实体表
            strSql.Length = 0;
            strSql.AppendLine("SELECT a.*, ct.Abbrev AS CustomerAbv, ct.Customer_Na, ro.UserName AS OperatorName, rp.UserName AS PostUserName");
            // SELECT ... INTO creates the ## table from the filtered header rows. The goods and
            // detail queries below can then restrict themselves to exactly these bills through
            // EXISTS on ShopTinID.
            strSql.AppendFormat("INTO {0} FROM ShopTin a \n", tb);
            strSql.AppendLine("     INNER JOIN Customer ct ON ct.Customer_ID = a.TinShop");
            strSql.AppendLine("     LEFT JOIN [Right] ro ON ro.UserNo=a.Operator");
            strSql.AppendLine("     LEFT JOIN [Right] rp ON rp.UserNo=a.PostUser");
            // A bill passes when the user has a rights row for the bill's TinShop or a row whose
            // Customer_ID is the fixed literal in the query, which matches any TinShop. The table
            // name is formatted in as text, but it is always one of the two fixed names chosen
            // above.
            strSql.AppendFormat("WHERE EXISTS(SELECT 1 FROM {0} WHERE (Customer_ID = a.TinShop OR Customer_ID = '全部') AND UserNo = @UserNo) \n", censor);
            strSql.AppendLine(" AND a.Type = 2");                       //区分单据类型，2为调入
            if (hasIsAgent)
                strSql.AppendLine(" AND a.IsAgent = 0");

            // The user number is sent as an NVarChar parameter. Only the rights table name and the
            // staging table name are formatted into the text.
            IDataParameter[] spParams = new IDataParameter[1];
            spParams[0] = da.AddParameter("@UserNo", DataAccess.DataType.NVarChar);
            spParams[0].Value = userNo;

            DataAccess.CommandStruct cs;
            cs = new DataAccess.CommandStruct();
            cs.CommandText = strSql.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = spParams;
            // This call only creates and fills the staging table. Nothing is returned until the
            // SELECT below reads it back.
            da.ExecuteNonQuery(cs);

            //因为SQL有了区分类型的sign字段，所需加TYPE判断
            DataTable tabShopTin = da.ExecuteQueryDataTable(string.Format("SELECT * FROM {0} a ", tb)).Copy();

            // strSql is cleared before each reuse. Without this, the previous query's text would
            // precede the next one.
            strSql.Length = 0;
            strSql.AppendLine("SELECT b.*, g.Goods_Name ");
            strSql.AppendLine("FROM ShopTinGoods b");
            strSql.AppendLine("     INNER JOIN Goods g ON g.Goods_No = b.Goods_No");
            // Goods lines are limited to the bills in the staging table, so the user sees lines
            // only for bills that passed the rights and type filters.
            strSql.AppendFormat("WHERE EXISTS(SELECT 1 FROM {0} WHERE ShopTinID = b.ShopTinID) \n", tb);
            DataTable tabShopTinGoods = da.ExecuteQueryDataTable(strSql.ToString()).Copy();

            strSql.Length = 0;
            strSql.AppendLine("Select c.*,vgc.Color");
            strSql.AppendLine("FROM ShopTinDetail c ");
            strSql.AppendLine("     INNER JOIN ShopTinGoods b ON b.ShopTinGoodsID = c.ShopTinGoodsID ");
            strSql.AppendLine("     INNER JOIN vGoodsColor vgc ON vgc.Goods_No = b.Goods_No AND vgc.ColorID = c.ColorID");
            strSql.AppendFormat("WHERE EXISTS(SELECT 1 FROM {0} WHERE ShopTinID = b.ShopTinID) \n", tb);
            DataTable tabShopTinDetail = da.ExecuteQueryDataTable(strSql.ToString()).Copy();

            // The staging table is dropped only on this success path. If an earlier query throws,
            // the ## table remains until the server discards it with its owning session.
            da.ExecuteNonQuery("DROP TABLE " + tb);

            tabShopTin.TableName = "ShopTin";
            tabShopTinGoods.TableName = "ShopTinGoods";
            tabShopTinDetail.TableName = "ShopTinDetail";

            #endregion

            ds.Tables.Add(tabShopTin);
            ds.Tables.Add(tabShopTinGoods);
            ds.Tables.Add(tabShopTinDetail);
            return ds;

        }
        /// <summary>
        /// 查询某个编号下的所有数据
        /// </summary>
        /// <param name="shopTinID">编号</param>
        /// <returns>数据集</returns>
        public static DataSet SelectByID(string shopTinID, string sUserNo, string sModuleID)
        {
            #region 单据主子表

            DataAccess da = new DataAccess();
            DataSet ds = new DataSet("ShopTin");
            StringBuilder strSql = new StringBuilder();
            // sJoinField holds extra goods columns appended after g.Size_Class, so a non-blank
            // value must begin with a comma. When it is blank, ", g.Pattern, g.Item" is used
            // instead.
            string sJoinField = Torvoza.Common.Dal.Commons.GetGoodsSchemeField(sUserNo, sModuleID, "");
            DataAccess.CommandStruct cs;

            // This one-element parameter array is shared by cs for all four queries. Between
            // queries only cs.CommandText and the array slot change.
            IDataParameter[] spParams = new IDataParameter[1];
            spParams[0] = da.AddParameter("@ShopTinID", DataAccess.DataType.NVarChar);
            spParams[0].Value = shopTinID;

            cs = new DataAccess.CommandStruct();
            cs.CommandType = CommandType.Text;
            cs.Parameters = spParams;

            #region 主子表数据
            #region 主表数据

            strSql.Length = 0;
            // TOutShop, warehouse, users and business man are LEFT JOINs, so a header with any of
            // them unset is still returned. TinShop is an INNER JOIN: without a Customer row for
            // it, the header table comes back empty while the line tables below may still hold
            // rows.
            strSql.AppendLine("SELECT a.*, ct.Abbrev AS TinShopAbv, ct.Customer_Na AS TinShopName,tos.Abbrev AS TOutShopAbv,");
            strSql.AppendLine("       tos.Customer_Na AS TOutShopName, w.Warehouse_Na, ro.UserName AS OperatorName,");
            strSql.AppendLine("       rp.UserName AS PostUserName, BM.Name As BuisnessManName ");
            strSql.AppendLine(" ,jp.UserName AS JiZhangOperatorName,mp.UserName AS Modi_OperatorName");
            strSql.AppendLine("FROM ShopTin a ");
            strSql.AppendLine("     INNER JOIN Customer ct ON ct.Customer_ID = a.TinShop");
            strSql.AppendLine("     LEFT  JOIN Customer tos ON tos.Customer_ID = a.TOutShop");
            strSql.AppendLine("     LEFT  JOIN Warehouse w ON w.Warehouse_No = a.FmWarehouse_No");
            strSql.AppendLine("     LEFT  JOIN [Right] ro ON ro.UserNo = a.Operator");
            strSql.AppendLine("     LEFT  JOIN [Right] rp ON rp.UserNo = a.PostUser");
            strSql.AppendLine("     LEFT JOIN [Right] jp ON jp.UserNo=a.JiZhangOperator");
            strSql.AppendLine("     LEFT JOIN [Right] mp ON mp.UserNo=a.Modi_Operator");
            strSql.AppendLine("     LEFT  JOIN [BuisnessMan] BM ON A.BuisnessManID = BM.BuisnessManID");
            strSql.AppendLine("WHERE a.ShopTinID = @ShopTinID");
            cs.CommandText = strSql.ToString();
            DataTable tabShopTin = da.ExecuteQueryDataTable(cs).Copy();

            #endregion

            #region 单据明细数据

            strSql.Length = 0;
            // DpPrice is the goods' own UnitPrice. DpPriceByBatch and DpPriceByRetail come from
            // vGoodsDpPrice for the bill's TinShop and are NULL when that view has no row for the
            // goods and shop.
            strSql.AppendLine("SELECT b.*, g.Goods_Name, g.UnitPrice AS DpPrice, vdp.DpPriceByBatch, vdp.DpPriceByRetail, g.Size_Class  ");
            if (string.IsNullOrWhiteSpace(sJoinField))
                sJoinField = ", g.Pattern, g.Item";
            strSql.AppendLine(sJoinField);
            strSql.AppendLine("FROM ShopTinGoods b");
            strSql.AppendLine("     INNER JOIN ShopTin a ON a.ShopTinID = b.ShopTinID");
            strSql.AppendLine("     INNER JOIN Goods g ON g.Goods_No = b.Goods_No");
            strSql.AppendLine("     LEFT JOIN vGoodsDpPrice vdp ON vdp.Goods_No = b.Goods_No AND vdp.Customer_ID = a.TinShop");
            strSql.AppendLine("WHERE b.ShopTinID = @ShopTinID ");

            cs.CommandText = strSql.ToString();
            // A new parameter object is put into the same array slot before each query instead of
            // reusing the previous object. cs.Parameters refers to this array, so the next query
            // sees the new value.
            spParams[0] = da.AddParameter("@ShopTinID", DataAccess.DataType.NVarChar);
            spParams[0].Value = shopTinID;
            DataTable tabShopTinGoods = da.ExecuteQueryDataTable(cs).Copy();

            strSql.Length = 0;
            strSql.AppendLine("SELECT c.*, vgc.Color");
            strSql.AppendLine("FROM ShopTinDetail c ");
            strSql.AppendLine("     INNER JOIN ShopTinGoods b ON b.ShopTinGoodsID = c.ShopTinGoodsID ");
            strSql.AppendLine("     INNER JOIN vGoodsColor vgc ON vgc.Goods_No = b.Goods_No AND vgc.ColorID = c.ColorID");
            strSql.AppendLine("WHERE b.ShopTinID = @ShopTinID ");
            cs.CommandText = strSql.ToString();
            spParams[0] = da.AddParameter("@ShopTinID", DataAccess.DataType.NVarChar);
            spParams[0].Value = shopTinID;
            DataTable tabShopTinDetail = da.ExecuteQueryDataTable(cs).Copy();

            #endregion

            #region 单据尺码表

            // The SS goods query mirrors the goods query column for column, including sJoinField,
            // so the two line tables have the same shape.
            strSql.Length = 0;
            strSql.AppendLine("SELECT b.*, g.Goods_Name, g.UnitPrice AS DpPrice, vdp.DpPriceByBatch , vdp.DpPriceByRetail, g.Size_Class");
            if (string.IsNullOrWhiteSpace(sJoinField))
                sJoinField = ", g.Pattern, g.Item";
            strSql.AppendLine(sJoinField);
            strSql.AppendLine("FROM ShopTinSSGoods b");
            strSql.AppendLine("     INNER JOIN ShopTin a ON a.ShopTinID = b.ShopTinID");
            strSql.AppendLine("     INNER JOIN Goods g ON g.Goods_No = b.Goods_No");
            strSql.AppendLine("     LEFT JOIN vGoodsDpPrice vdp ON vdp.Goods_No = b.Goods_No AND vdp.Customer_ID = a.TinShop");
            strSql.AppendLine("WHERE b.ShopTinID = @ShopTinID ");
            cs.CommandText = strSql.ToString();
            spParams[0] = da.AddParameter("@ShopTinID", DataAccess.DataType.NVarChar);
            spParams[0].Value = shopTinID;
            DataTable tabShopTinSSGoods = da.ExecuteQueryDataTable(cs).Copy();
            #endregion

            #region 单据尺码数据

            // SS detail rows are tied to SS goods through ShopTinSSGoodsID and selected by that SS
            // goods line's ShopTinID.
            strSql.Length = 0;
            strSql.AppendLine("SELECT c.*, vgc.Color");
            strSql.AppendLine("FROM ShopTinSSDetail c ");
            strSql.AppendLine("     INNER JOIN ShopTinSSGoods b ON b.ShopTinSSGoodsID = c.ShopTinSSGoodsID ");
            strSql.AppendLine("     INNER JOIN vGoodsColor vgc ON vgc.Goods_No = b.Goods_No AND vgc.ColorID = c.ColorID");
            strSql.AppendLine("WHERE b.ShopTinID = @ShopTinID ");
            cs.CommandText = strSql.ToString();
            spParams[0] = da.AddParameter("@ShopTinID", DataAccess.DataType.NVarChar);
            spParams[0].Value = shopTinID;
            DataTable tabShopTinSSDetail = da.ExecuteQueryDataTable(cs).Copy();
            #endregion
            #endregion

            tabShopTin.TableName = "ShopTin";
            tabShopTinGoods.TableName = "ShopTinGoods";
            tabShopTinDetail.TableName = "ShopTinDetail";

            tabShopTinSSGoods.TableName = "ShopTinSSGoods";
            tabShopTinSSDetail.TableName = "ShopTinSSDetail";

            // The result holds five tables in the order header, goods, detail, SS goods, SS
            // detail, with no relations between them.
            ds.Tables.Add(tabShopTin);
            ds.Tables.Add(tabShopTinGoods);
            ds.Tables.Add(tabShopTinDetail);

            ds.Tables.Add(tabShopTinSSGoods);
            ds.Tables.Add(tabShopTinSSDetail);
            return ds;

            #endregion
        }

        /// <summary>
        /// Calls the full overload with empty user and module numbers. The extra goods columns then
        /// depend on what GetGoodsSchemeField returns for empty values, falling back to Pattern and
        /// Item when that is blank.
        /// </summary>
        public static DataSet SelectByID(string shopTinID)
        {
            return SelectByID(shopTinID, string.Empty, string.Empty);
        }
        #endregion

        #region 删除数据



        /// <summary>
        /// 根据编号删除对应数据
        /// </summary>
        /// <param name="shopTinID">编号</param>
        /// <param name="userNo">操作人编号</param>
        /// <returns>成功返回1,否则返回0</returns>
        public static int DeleteByID(string shopTinID, string userNo)
        {
            int rowsAffected = 0;
            StringBuilder strSql = new StringBuilder();
            DbTransaction myTrans = null;
            // The batch, the goods-label cleanup and the task registration share one connection
            // and transaction. Either all take effect, or none do when an exception comes before
            // Commit.
            Database myDb = DatabaseService.NewDatabase();
            using (DbConnection myConn = myDb.CreateConnection())
            {
                myConn.Open();
                myTrans = myConn.BeginTransaction();
                try
                {
                    #region 新的删除方式
                    // The Flag resets must come before the DELETE. They find the linked Delivery
                    // and ShopTOut rows through this bill's DeliveryID and ShopTOutID, so once the
                    // header row is gone the EXISTS subqueries would match nothing and the flags
                    // would stay at 1.
                    strSql.Length = 0;
                    strSql.AppendLine("UPDATE a");
                    strSql.AppendLine("SET Flag = 0");
                    strSql.AppendLine("FROM Delivery a");
                    strSql.AppendLine("WHERE EXISTS (SELECT 1 FROM ShopTin WHERE DeliveryID = a.DeliveryID AND ShopTinID = @ShopTinID)");

                    strSql.AppendLine("UPDATE a");
                    strSql.AppendLine("SET Flag = 0");
                    strSql.AppendLine("FROM ShopTOut a");
                    strSql.AppendLine("WHERE EXISTS (SELECT 1 FROM ShopTin WHERE ShopTOutID  = a.ShopTOutID AND ShopTinID = @ShopTinID)");

                    strSql.AppendLine("DELETE FROM ShopTin WHERE ShopTinID = @ShopTinID");
                    strSql.AppendLine("DELETE FROM ShopTin WHERE ShopTinID = @ShopTinID");
                    #endregion
                    DbCommand cmd = myDb.GetSqlStringCommand(strSql.ToString());
                    // The bill number goes in as one parameter, @ShopTinID, which every statement
                    // in the batch reuses.
                    myDb.AddInParameter(cmd, "@ShopTinID", DbType.AnsiString, shopTinID);
                    cmd.Connection = myConn;
                    cmd.Transaction = myTrans;
                    // rowsAffected is the count ExecuteNonQuery reports for the whole batch. With
                    // SQL Server this adds up the rows touched by every UPDATE and DELETE, so it
                    // can exceed 1.
                    rowsAffected = cmd.ExecuteNonQuery();

                    // Goods labels bound to this bill are removed on the same transaction, so a
                    // rollback restores them together with the bill.
                    GoodsLabel.DeleteGoodsLabelForBill(myDb, myConn, myTrans, GoodsLabel.GetGoodsLabelBillName(GoodsLabel.GoodsLabelBill.ShopTin), shopTinID);
                    // The task is registered inside the transaction and its ID written to the log.
                    // A task ID of 0 or less means nothing is executed after commit.
                    int taskid = Task.AddTask(myDb, myConn, myTrans, "channelAllocIn", shopTinID, Task.TaskType.DELETE);
                    Torvoza.Common.Dal.Log.Instance.SaveLog("推送中台", string.Format("删除渠道调入单:{0},任务ID:{1}", shopTinID, taskid));
                    myTrans.Commit();
                    // myTrans is cleared right after Commit so the catch block never rolls back a
                    // committed transaction. If ExecuteTask then throws, the delete stays
                    // committed and the exception still reaches the caller.
                    myTrans = null;
                    if(taskid > 0)
                    {
                        CentralAPI.ExecuteTask(taskid);
                    }
                }
                catch (Exception ee)
                {
                    // Rollback runs only while a transaction is still open. The exception is then
                    // rethrown to the caller.
                    if (myTrans != null) myTrans.Rollback();
                    myTrans = null;
                    throw ee;
                }
            }
            return rowsAffected;
        }
        #endregion

        #region 保存数据

        /// <summary>
        /// 将数据保存到数据库中，返回编号
        /// </summary>
        /// <param name="dsShopTin">要保存的数据集</param>
        /// <param name="isModify">是否修改记录</param>
        /// <param name="shopTinID">编号</param>
        /// <param name="userNo">操作人编号</param>
        /// <returns>保存成功的编号</returns>
        public static string Save(DataSet dsShopTin, bool isModify, string shopTinID, string userNo)
        {
            string fields = "";
            StringBuilder sb = new StringBuilder();
            // maxSizeCount sets how many size columns S1..Sn the quantity sum and the detail
            // INSERT column lists name. Every staged detail table must have all of these columns.
            int maxSizeCount = Generic.GetMaxSizeCount();

            // AcceptChanges commits pending edits and removes rows the caller marked as deleted,
            // so only current rows are copied into the staging tables below.
            dsShopTin.AcceptChanges();
            // Only the first header row is read for ShopToutID and TinShop. An empty "ShopTin"
            // table throws here, before any connection is opened.
            string shopToutID = ConvertService.ConvertToString( dsShopTin.Tables["ShopTin"].Rows[0]["ShopToutID"]).Trim();
            string tinShop = ConvertService.ConvertToString(dsShopTin.Tables["ShopTin"].Rows[0]["TinShop"]).Trim();
            // goodsIDNumericalWidth is the number of trailing characters of a line ID treated as
            // its sequence number. For example, if GetBillGoodsIDWidth returned 14, lines get
            // 4-character suffixes such as 0001.
            int goodsIDNumericalWidth = Generic.GetBillGoodsIDWidth() - 10;
            //判断表中是否存在IsAgent字段
            bool hasIsAgent = Generic.ExistColumn("ShopTin", "IsAgent");

            DbCommand cmd = null;
            DbTransaction myTrans = null;

            Database myDb = DatabaseService.NewDatabase();
            using (DbConnection myConn = myDb.CreateConnection())
            {
                //打开连接
                myConn.Open();

                DataTable tabShopTin = dsShopTin.Tables["ShopTin"];

                #region 写FmTin参数到表

                // The three main tables are copied into server tables over myConn before any
                // transaction starts. The set-based statements below read and rewrite these
                // copies, not the caller's DataSet.
                string sTempTableShopTin = DatabaseService.DataTableToSqlTmpTable(myDb, myConn, dsShopTin.Tables["ShopTin"]);
                string sTempTableShopTinGoods = DatabaseService.DataTableToSqlTmpTable(myDb, myConn, dsShopTin.Tables["ShopTinGoods"]);
                string sTempTableShopTinDetail = DatabaseService.DataTableToSqlTmpTable(myDb, myConn, dsShopTin.Tables["ShopTinDetail"]);

                // Grade is turned from NULL into an empty string in the staged goods lines before
                // they are inserted into ShopTinGoods.
                string sSql = String.Format("UPDATE [{0}] SET Grade=ISNULL(Grade,'')", sTempTableShopTinGoods);
                cmd = myDb.GetSqlStringCommand(sSql);
                cmd.Connection = myConn;
                cmd.ExecuteNonQuery();

                // The SS tables are optional. When the DataSet has no "ShopTinSSGoods" table, the
                // SS names stay empty and every SS step below is skipped, so stored SS lines are
                // left untouched.
                bool isContainShopTinSSGoods = dsShopTin.Tables.Contains("ShopTinSSGoods");
                string sTempTableShopTinSSGoods = string.Empty;
                string sTempTableShopTinSSDetail = string.Empty;
                if (isContainShopTinSSGoods)
                {
                    //写参数到临时表
                    sTempTableShopTinSSGoods = DatabaseService.DataTableToSqlTmpTable(myDb, myConn, dsShopTin.Tables["ShopTinSSGoods"]);
                    // When "ShopTinSSGoods" is present, "ShopTinSSDetail" must be too, because
                    // both are staged together.
                    sTempTableShopTinSSDetail = DatabaseService.DataTableToSqlTmpTable(myDb, myConn, dsShopTin.Tables["ShopTinSSDetail"]);

                    sSql = String.Format("UPDATE [{0}] SET Grade=ISNULL(Grade,'')", sTempTableShopTinSSGoods);

                    cmd = myDb.GetSqlStringCommand(sSql);
                    cmd.Connection = myConn;
                    cmd.ExecuteNonQuery();
                }
                #endregion

                #region 处理数据的临时表

                // Two names are reserved for old-to-new line ID mapping tables, one for goods
                // lines and one for SS lines. Both tables are created by SELECT ... INTO inside
                // the write batch.
                string sTempTable = Generic.GetTempTableName();
                string sTempTableSSGoodsIDMap = Generic.GetTempTableName();
                string sColumnAmt = "0";

                // With maxSizeCount 3, fields becomes ", S1, S2, S3" and sColumnAmt becomes "0+
                // ISNULL(S1,0)+ ISNULL(S2,0)+ ISNULL(S3,0)". The leading 0 keeps the sum valid
                // even when maxSizeCount is 0.
                for (int i = 1; i <= maxSizeCount; i++)
                {
                    fields += string.Format(", S{0}", i);
                    sColumnAmt += string.Format("+ ISNULL(S{0},0)", i);
                }
                // Each staged goods line's Quantity is reset to the summed size columns of its
                // detail rows. For example, detail rows (S1=2, S3=1) and (S1=1) under one
                // ShopTinGoodsID give Quantity 4. A goods line with no detail rows keeps its
                // incoming Quantity because of the INNER JOIN.
                sSql = String.Format(@"UPDATE A SET A.Quantity=B.Quantity
                        FROM [{2}] A
                            INNER JOIN (SELECT ShopTinGoodsID,SUM({0}) Quantity FROM [{3}] GROUP BY ShopTinGoodsID) B
                                ON A.ShopTinGoodsID=B.ShopTinGoodsID
                    ", sColumnAmt, fields, sTempTableShopTinGoods, sTempTableShopTinDetail);

                cmd = myDb.GetSqlStringCommand(sSql);
                cmd.Connection = myConn;
                cmd.ExecuteNonQuery();

                if (isContainShopTinSSGoods)
                {
                    // When the SS tables are present, the same recount is applied to the staged SS
                    // goods lines from their SS detail rows.
                    sSql = String.Format(@"UPDATE A SET A.Quantity=B.Quantity
                        FROM [{2}] A
                            INNER JOIN (SELECT ShopTinSSGoodsID,SUM({0}) Quantity FROM [{3}] GROUP BY ShopTinSSGoodsID) B
                                ON A.ShopTinSSGoodsID=B.ShopTinSSGoodsID
                    ", sColumnAmt, fields, sTempTableShopTinSSGoods, sTempTableShopTinSSDetail);

                    cmd = myDb.GetSqlStringCommand(sSql);
                    cmd.Connection = myConn;
                    cmd.ExecuteNonQuery();
                }

                #endregion

                //开始事务
                myTrans = myConn.BeginTransaction();

                // Everything from here runs inside the transaction. The staging work above ran
                // outside it, so only the changes below are rolled back on error.
                try
                {
                    if (!isModify)
                    {
                        #region 如果新增核实是否出货单生成的调入单被多次调入，防止挪用数据
                        // Only a new bill that references a ShopTOut bill is checked. If any
                        // ShopTin row already carries that ShopToutID, the save is refused with an
                        // exception and rolled back, so one ShopTOut bill cannot be received
                        // twice. A modified bill skips this check.
                        if (!string.IsNullOrEmpty(shopToutID))
                        {
                            if (Generic.CheckBillReferenceCount(myDb, myConn, myTrans, "ShopTin", "ShopToutID", shopToutID) > 0)
                            {
                                throw new Exception(string.Format("店铺调出单[{0}]已经调入,请检查!", shopToutID));
                            }
                        }
                        #endregion
                    }


                    #region 写入数据
                    if (isModify)
                    {
                        #region 修改数据

                        #region 更新主表
                        sb.Length = 0;
                        // oPosted is the Posted value of the incoming header. When it is true, the
                        // update also stamps JiZhangOperator and JiZhangDate with the current user
                        // and server time.
                        Boolean oPosted = ConvertService.ConvertToBool(tabShopTin.Rows[0]["Posted"]);

                        // The header is updated from the staged copy joined on ShopTinID, so the
                        // staged row must carry the same ShopTinID as the parameter or no row
                        // changes. ShopTinID, Type, Operator, Posted and Input_Date are not in the
                        // SET list and keep their stored values.
                        sb.AppendLine("UPDATE  a");
                        sb.AppendLine("SET     DeliveryID = b.DeliveryID, ToutShop = b.ToutShop, TinShop = b.TinShop, Tin_Date = b.Tin_Date,");
                        sb.AppendLine("        remark = b.remark, ShopToutID = b.ShopToutID, FmWarehouse_No = b.FmWarehouse_No,");
                        sb.AppendLine("        BuisnessManID = b.BuisnessManID, Manual_ID = b.Manual_ID, Level = b.Level, Purchase_ID = b.Purchase_ID, JiZhang =b.JiZhang,");
                        sb.AppendLine("        Supply_No = b.Supply_No, ArrivalID = b.ArrivalID,");
                        sb.AppendLine("        Company_ID =b.Company_ID, Modi_Date = GETDATE() ");
                        if (hasIsAgent)
                            { sb.AppendLine("        ,IsAgent = b.IsAgent, OrderID = b.OrderID, PriceType = b.PriceType "); }
                        if (oPosted)
                            sb.AppendLine(",JiZhangOperator = @userNo,JiZhangDate = GETDATE()");
                        //当前操作人编号
                        sb.AppendLine("       ,Modi_Operator = @userNo , Modi_OperatorTime = GETDATE() ");
                        sb.AppendLine("FROM    ShopTin a");
                        sb.AppendFormat("      INNER JOIN [{0}] b ON a.ShopTinID = b.ShopTinID \n", sTempTableShopTin);
                        sb.AppendLine("WHERE   a.ShopTinID = @ShopTinID");

                        #endregion
                        #region 更新店铺调入单货品及明细暂存表里货品新编号

                        sb.AppendLine("");
                        sb.AppendLine("SELECT  ShopTinGoodsID AS OldShopTinGoodsID ,");

                        // New line IDs are the bill number plus a zero-padded row number, ordered
                        // by the numeric value of each old ID's trailing characters. With width 4,
                        // old lines ending 0007, 0002 and 0010 become 0002, 0001 and 0003. The
                        // trailing characters must be digits for the CAST, the width must not
                        // exceed the ten padding zeros, and the line count must stay below 10 to
                        // that width.
                        sb.AppendFormat("        @ShopTinID + RIGHT('0000000000'+ CAST(ROW_NUMBER() OVER ( ORDER BY CAST(RIGHT(ShopTinGoodsID,{0}) AS INT) ) AS VARCHAR(10)) , {0}) AS NewShopTinGoodsID \n", goodsIDNumericalWidth);

                        sb.AppendLine("INTO    " + sTempTable);
                        sb.AppendLine("FROM    " + sTempTableShopTinGoods);
                        //更新货品ID
                        sb.AppendLine("UPDATE a");
                        sb.AppendLine("SET ShopTinGoodsID = b.NewShopTinGoodsID ");
                        sb.AppendFormat("FROM {0} a \n", sTempTableShopTinGoods);
                        sb.AppendFormat("       INNER JOIN {0} b ON a.ShopTinGoodsID = b.OldShopTinGoodsID \n", sTempTable);
                        //更新货品明细ID
                        sb.AppendLine("UPDATE a");
                        sb.AppendLine("SET ShopTinGoodsID = b.NewShopTinGoodsID");
                        sb.AppendFormat("FROM {0} a \n", sTempTableShopTinDetail);
                        sb.AppendFormat("       INNER JOIN {0} b ON a.ShopTinGoodsID = b.OldShopTinGoodsID \n", sTempTable);


                        // Stored detail rows are deleted before their goods rows because the
                        // detail DELETE finds them by joining ShopTinGoods. If the goods rows went
                        // first, those details could no longer be matched.
                        sb.AppendLine("DELETE  c");
                        sb.AppendLine("FROM    ShopTinDetail c");
                        sb.AppendLine("        INNER JOIN ShopTinGoods b ON b.ShopTinGoodsID = c.ShopTinGoodsID");
                        sb.AppendLine("WHERE   b.ShopTinID = @ShopTinID");

                        sb.AppendLine("DELETE FROM ShopTinGoods WHERE ShopTinID = @ShopTinID");
                        #endregion
                        #region 更新店铺调入单货品及明细表里数据

                        // On modify, goods lines take ShopTinID from the staged rows, so the
                        // caller's lines must already carry this bill's ID.
                        sb.AppendLine("");
                        sb.AppendLine("INSERT  INTO ShopTinGoods ( ShopTinGoodsID, ShopTinID, Goods_No, Grade,");
                        sb.AppendLine("                            Quantity, UnitPrice, BalancePrice, CostPrice,");
                        sb.AppendLine("                            CompanyCostPrice, NotTaxPrice, TaxRate, Discount,OutPrice,LoadOutDiscount, Explain");
                        sb.AppendLine("                           )");
                        sb.AppendLine("        SELECT  ShopTinGoodsID, ShopTinID, Goods_No, Grade,");
                        sb.AppendLine("                Quantity, UnitPrice, BalancePrice, CostPrice,");
                        sb.AppendLine("                CompanyCostPrice, NotTaxPrice, TaxRate, Discount,OutPrice,LoadOutDiscount, Explain");
                        sb.AppendLine("        FROM    " + sTempTableShopTinGoods);
                        sb.AppendLine("");

                        sb.AppendLine("");
                        // The detail INSERT copies exactly the size columns in fields. If a staged
                        // detail table lacks any of S1..Sn, the whole batch fails and is rolled
                        // back.
                        sb.AppendLine("INSERT INTO ShopTinDetail ( ShopTinGoodsID , ColorID , Long ");
                        sb.AppendFormat("                             {0} ) \n", fields);
                        sb.AppendLine("SELECT ShopTinGoodsID , ColorID , Long");
                        sb.AppendFormat("                             {0}  \n", fields);
                        sb.AppendLine("        FROM    " + sTempTableShopTinDetail);
                        #endregion
                        if (isContainShopTinSSGoods)
                        {
                            #region 更新店铺调入单货品及明细尺码暂存表里货品尺码新编号
                            // SS lines go through the same renumber, delete and reinsert sequence
                            // as goods lines, using their own mapping table.
                            sb.AppendLine("SELECT  ShopTinSSGoodsID AS OldShopTinSSGoodsID ,");
                            sb.AppendFormat("        @ShopTinID + RIGHT('0000000000'+ CAST(ROW_NUMBER() OVER ( ORDER BY CAST(RIGHT(ShopTinSSGoodsID,{0}) AS INT) ) AS VARCHAR(10)) , {0}) AS NewShopTinSSGoodsID \n", goodsIDNumericalWidth);
                            sb.AppendLine("INTO    " + sTempTableSSGoodsIDMap);
                            sb.AppendLine("FROM    " + sTempTableShopTinSSGoods);
                            //更新货品ID
                            sb.AppendLine("UPDATE a");
                            sb.AppendLine("SET ShopTinSSGoodsID = b.NewShopTinSSGoodsID ");
                            sb.AppendFormat("FROM {0} a \n", sTempTableShopTinSSGoods);
                            sb.AppendFormat("       INNER JOIN {0} b ON a.ShopTinSSGoodsID = b.OldShopTinSSGoodsID \n", sTempTableSSGoodsIDMap);
                            //更新货品明细ID
                            sb.AppendLine("UPDATE a");
                            sb.AppendLine("SET ShopTinSSGoodsID = b.NewShopTinSSGoodsID");
                            sb.AppendFormat("FROM {0} a \n", sTempTableShopTinSSDetail);
                            sb.AppendFormat("       INNER JOIN {0} b ON a.ShopTinSSGoodsID = b.OldShopTinSSGoodsID \n", sTempTableSSGoodsIDMap);

                            sb.AppendLine("");
                            sb.AppendLine("DELETE  c");
                            sb.AppendLine("FROM    ShopTinSSDetail c");
                            sb.AppendLine("        INNER JOIN ShopTinSSGoods b ON b.ShopTinSSGoodsID = c.ShopTinSSGoodsID");
                            sb.AppendLine("WHERE   b.ShopTinID = @ShopTinID");
                            sb.AppendLine("DELETE FROM ShopTinSSGoods WHERE ShopTinID = @ShopTinID");
                            #endregion
                            #region 更新店铺调入单货品及明细表里尺码数据

                            sb.AppendLine("");
                            sb.AppendLine("INSERT  INTO ShopTinSSGoods ( ShopTinSSGoodsID, ShopTinID, Goods_No, Grade,");
                            sb.AppendLine("                            Quantity, UnitPrice, BalancePrice, CostPrice,");
                            sb.AppendLine("                            CompanyCostPrice, NotTaxPrice, TaxRate, Discount,OutPrice,LoadOutDiscount, Explain");
                            sb.AppendLine("                           )");
                            sb.AppendLine("        SELECT  ShopTinSSGoodsID, ShopTinID, Goods_No, Grade,");
                            sb.AppendLine("                Quantity, UnitPrice, BalancePrice, CostPrice,");
                            sb.AppendLine("                CompanyCostPrice, NotTaxPrice, TaxRate, Discount,OutPrice,LoadOutDiscount, Explain");
                            sb.AppendLine("        FROM    " + sTempTableShopTinSSGoods);

                            sb.AppendLine("");
                            sb.AppendLine("INSERT INTO ShopTinSSDetail ( ShopTinSSGoodsID , ColorID , Long ");
                            sb.AppendFormat("                             {0} ) \n", fields);
                            sb.AppendLine("SELECT ShopTinSSGoodsID , ColorID , Long");
                            sb.AppendFormat("                             {0}  \n", fields);
                            sb.AppendLine("        FROM    " + sTempTableShopTinSSDetail);
                            #endregion
                        }
                        #endregion
                    }
                    else
                    {
                        #region 插入数据
                        #region 插入主表数据
                        // A new bill number is taken from GetNewBillNo using the code "J", the
                        // table and key column, and the bill's TinShop. It replaces any shopTinID
                        // the caller passed and is the value Save returns.
                        string sCode = "J";
                        shopTinID = Generic.GetNewBillNo(sCode, "ShopTin", "ShopTinID", tinShop);
                        sb.Length = 0;
                        // The header INSERT runs as a command of its own before the line batch,
                        // and sb is cleared afterwards. Type and Operator come from the staged
                        // row, while Input_Date is the server time.
                        sb.AppendLine("INSERT INTO ShopTin ( ShopTinID, DeliveryID, ToutShop, TinShop, Tin_Date,");
                        sb.AppendLine("                      Operator, remark, ShopToutID, FmWarehouse_No, Type, ");

                        sb.AppendLine("                      BuisnessManID, Manual_ID, Level, Purchase_ID, JiZhang,");
                        sb.AppendLine("                      JiZhangOperator, JiZhangDate, Supply_No, ArrivalID, Company_ID,");
                        sb.AppendLine("                      Input_Date");
                        if (hasIsAgent)
                        { sb.AppendLine("                      , IsAgent, OrderID, PriceType"); }
                        sb.AppendLine("                      )");
                        sb.AppendLine("        SELECT  @ShopTinID, DeliveryID, ToutShop, TinShop, Tin_Date,");
                        sb.AppendLine("                Operator, remark, ShopToutID, FmWarehouse_No, Type, ");

                        sb.AppendLine("                BuisnessManID, Manual_ID, Level, Purchase_ID, JiZhang,");
                        sb.AppendLine("                JiZhangOperator, JiZhangDate, Supply_No, ArrivalID, Company_ID,");
                        sb.AppendLine("                GETDATE()");
                        if (hasIsAgent)
                        { sb.AppendLine("                      , IsAgent, OrderID, PriceType"); }
                        sb.AppendLine("        FROM    " + sTempTableShopTin);
                        cmd = myDb.GetSqlStringCommand(sb.ToString());
                        myDb.AddInParameter(cmd, "@ShopTinID", DbType.AnsiString, shopTinID);
                        cmd.Connection = myConn;
                        cmd.Transaction = myTrans;
                        cmd.ExecuteNonQuery();
                        #endregion
                        #region 将暂存表里的货品重新生成新编号

                        sb.Length = 0;
                        sb.AppendLine("SELECT  ShopTinGoodsID AS OldShopTinGoodsID ,");
                        // New bills use the same renumbering as modified ones. Here the UPDATE
                        // also stamps the staged goods lines with the new bill number, since the
                        // caller's rows could not carry it yet.
                        sb.AppendFormat("        @ShopTinID + RIGHT('0000000000'+ CAST(ROW_NUMBER() OVER ( ORDER BY CAST(RIGHT(ShopTinGoodsID,{0}) AS INT) ) AS VARCHAR(10)) , {0}) AS NewShopTinGoodsID \n", goodsIDNumericalWidth);
                        sb.AppendLine("INTO    " + sTempTable);
                        sb.AppendLine("FROM    " + sTempTableShopTinGoods);
                        sb.AppendLine("");

                        sb.AppendLine("UPDATE a");
                        sb.AppendLine("SET ShopTinGoodsID = b.NewShopTinGoodsID,ShopTinID = @ShopTinID ");
                        sb.AppendFormat("FROM {0} a \n", sTempTableShopTinGoods);
                        sb.AppendFormat("       INNER JOIN {0} b ON a.ShopTinGoodsID = b.OldShopTinGoodsID \n", sTempTable);
                        sb.AppendLine("");
                        sb.AppendLine("UPDATE a");
                        sb.AppendLine("SET ShopTinGoodsID = b.NewShopTinGoodsID");
                        sb.AppendFormat("FROM {0} a \n", sTempTableShopTinDetail);
                        sb.AppendFormat("       INNER JOIN {0} b ON a.ShopTinGoodsID = b.OldShopTinGoodsID \n", sTempTable);
                        #endregion
                        #region  插入货品数据

                        sb.AppendLine("");
                        sb.AppendLine("INSERT  INTO ShopTinGoods ( ShopTinGoodsID, ShopTinID, Goods_No, Grade,");
                        sb.AppendLine("                            Quantity, UnitPrice, BalancePrice, CostPrice,");
                        sb.AppendLine("                            CompanyCostPrice, NotTaxPrice, TaxRate, Discount,OutPrice,LoadOutDiscount, Explain");
                        sb.AppendLine("                           )");
                        // The INSERT also takes ShopTinID from @ShopTinID, so the stored lines
                        // belong to the new bill whatever the staged rows held.
                        sb.AppendLine("        SELECT  ShopTinGoodsID, @ShopTinID, Goods_No, Grade,");
                        sb.AppendLine("                Quantity, UnitPrice, BalancePrice, CostPrice,");
                        sb.AppendLine("                CompanyCostPrice, NotTaxPrice, TaxRate, Discount,OutPrice,LoadOutDiscount, Explain");
                        sb.AppendLine("        FROM    " + sTempTableShopTinGoods);
                        #endregion
                        #region 插入明细数据

                        sb.AppendLine("");
                        sb.AppendLine("INSERT INTO ShopTinDetail ( ShopTinGoodsID , ColorID , Long ");
                        sb.AppendFormat("                             {0} ) \n", fields);
                        sb.AppendLine("SELECT ShopTinGoodsID , ColorID , Long");
                        sb.AppendFormat("                             {0}  \n", fields);
                        sb.AppendLine("        FROM    " + sTempTableShopTinDetail);
                        #endregion
                        if (isContainShopTinSSGoods)
                        {
                            #region 更新店铺调入单货品及明细尺码暂存表里货品尺码新编号
                            // SS lines of a new bill reuse the goods-line renumbering pattern,
                            // mapping old to new IDs through their own mapping table.
                            sb.AppendLine("SELECT  ShopTinSSGoodsID AS OldShopTinSSGoodsID ,");
                            sb.AppendFormat("        @ShopTinID + RIGHT('0000000000'+ CAST(ROW_NUMBER() OVER ( ORDER BY CAST(RIGHT(ShopTinSSGoodsID,{0}) AS INT) ) AS VARCHAR(10)) , {0}) AS NewShopTinSSGoodsID \n", goodsIDNumericalWidth);
                            sb.AppendLine("INTO    " + sTempTableSSGoodsIDMap);
                            sb.AppendLine("FROM    " + sTempTableShopTinSSGoods);
                            //更新货品ID
                            sb.AppendLine("UPDATE a");
                            sb.AppendLine("SET ShopTinSSGoodsID = b.NewShopTinSSGoodsID ");
                            sb.AppendFormat("FROM {0} a \n", sTempTableShopTinSSGoods);
                            sb.AppendFormat("       INNER JOIN {0} b ON a.ShopTinSSGoodsID = b.OldShopTinSSGoodsID \n", sTempTableSSGoodsIDMap);
                            //更新货品明细ID
                            sb.AppendLine("UPDATE a");
                            sb.AppendLine("SET ShopTinSSGoodsID = b.NewShopTinSSGoodsID");
                            sb.AppendFormat("FROM {0} a \n", sTempTableShopTinSSDetail);
                            sb.AppendFormat("       INNER JOIN {0} b ON a.ShopTinSSGoodsID = b.OldShopTinSSGoodsID \n", sTempTableSSGoodsIDMap);

                            sb.AppendLine("");
                            sb.AppendLine("DELETE FROM ShopTinSSGoods WHERE ShopTinID = @ShopTinID");
                            #endregion
                            #region 更新店铺调入单货品及明细表里尺码数据

                            sb.AppendLine("");
                            sb.AppendLine("INSERT  INTO ShopTinSSGoods ( ShopTinSSGoodsID, ShopTinID, Goods_No, Grade,");
                            sb.AppendLine("                            Quantity, UnitPrice, BalancePrice, CostPrice,");
                            sb.AppendLine("                            CompanyCostPrice, NotTaxPrice, TaxRate, Discount,OutPrice,LoadOutDiscount, Explain");
                            sb.AppendLine("                           )");
                            sb.AppendLine("        SELECT  ShopTinSSGoodsID, @ShopTinID, Goods_No, Grade,");
                            sb.AppendLine("                Quantity, UnitPrice, BalancePrice, CostPrice,");
                            sb.AppendLine("                CompanyCostPrice, NotTaxPrice, TaxRate, Discount,OutPrice,LoadOutDiscount, Explain");
                            sb.AppendLine("        FROM    " + sTempTableShopTinSSGoods);

                            sb.AppendLine("");
                            sb.AppendLine("DELETE  c");
                            sb.AppendLine("FROM    ShopTinSSDetail c");
                            sb.AppendLine("        INNER JOIN ShopTinSSGoods b ON b.ShopTinSSGoodsID = c.ShopTinSSGoodsID");
                            sb.AppendLine("WHERE   b.ShopTinID = @ShopTinID");

                            sb.AppendLine("");
                            sb.AppendLine("INSERT INTO ShopTinSSDetail ( ShopTinSSGoodsID , ColorID , Long ");
                            sb.AppendFormat("                             {0} ) \n", fields);
                            sb.AppendLine("SELECT ShopTinSSGoodsID , ColorID , Long");
                            sb.AppendFormat("                             {0}  \n", fields);
                            sb.AppendLine("        FROM    " + sTempTableShopTinSSDetail);
                            #endregion
                        }
                        #endregion
                    }
                    #region 状态处理

                    #region 更新出货单
                    //更新出货单已经被调入
                    sb.AppendLine("UPDATE a");
                    // These Flag updates are appended after the writes in the same batch, so they
                    // see the header as just inserted or updated and mark the Delivery and
                    // ShopTOut rows it references. DeleteByID sets the same flags back to 0.
                    sb.AppendLine("SET Flag = 1");
                    sb.AppendLine("FROM Delivery a");
                    sb.AppendLine("WHERE EXISTS (SELECT 1 FROM ShopTin WHERE DeliveryID = a.DeliveryID AND ShopTinID = @ShopTinID)");
                    #endregion


                    #region 设置调出单已经被调入

                    sb.AppendLine("UPDATE a");
                    sb.AppendLine("SET Flag = 1");
                    sb.AppendLine("FROM ShopTOut a");
                    sb.AppendLine("WHERE EXISTS (SELECT 1 FROM ShopTin WHERE ShopTOutID  = a.ShopTOutID    AND ShopTinID = @ShopTinID)");
                    #endregion
                    #endregion
                    // On modify, this one command runs the header update, the line rewrite and the
                    // flag updates together. For a new bill, it runs the line batch and flag
                    // updates after the separate header insert.
                    cmd = myDb.GetSqlStringCommand(sb.ToString());
                    myDb.AddInParameter(cmd, "@ShopTinID", DbType.AnsiString, shopTinID);
                    // userNo feeds the Modi_Operator and JiZhangOperator assignments, which appear
                    // only in the modify SQL.
                    myDb.AddInParameter(cmd, "userNo", DbType.AnsiString, userNo);
                    cmd.Connection = myConn;
                    cmd.Transaction = myTrans;
                    cmd.ExecuteNonQuery();

                    // Goods labels are saved on the same transaction only when the caller supplied
                    // a "GoodsLabel" table. isModify is passed through to the label save.
                    if (dsShopTin.Tables.Contains("GoodsLabel"))
                    {
                        string orderName = GoodsLabel.GetGoodsLabelBillName(GoodsLabel.GoodsLabelBill.ShopTin);
                        GoodsLabel.SaveGoodsLabelForBill(myDb, myConn, myTrans, orderName, shopTinID, dsShopTin.Tables["GoodsLabel"], isModify);
                    }

                    #endregion

                    myTrans.Commit();
                }
                catch (Exception ee)
                {
                    if (myTrans != null) myTrans.Rollback();
                    myTrans = null;
                    throw ee;
                }
            }
            // The returned number is the newly generated one for an insert and the caller's own
            // for a modify.
            return shopTinID;
        }


        #endregion

        #region 查询方法
        /// <summary>
        /// 查找数据
        /// </summary>
        /// <param name="dsFindCondition">查找条件</param>
        /// <returns>数据集</returns>
        public static DataSet Find(DataSet dsFindCondition)
        {
            // Page index 0 takes the unpaged path of FindByPageIndex, which returns every match
            // ordered by Tin_Date descending, then ShopTinID.
            return FindByPageIndex(dsFindCondition, 0, 0);
        }
        /// <summary>
        /// 查找数据(带页码)
        /// </summary>
        /// <param name="dsFindCondition">查询条件</param>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">页大小</param>
        /// <returns>返回查询结果集</returns>
        public static DataSet FindByPageIndex(DataSet dsFindCondition, int pageIndex, int pageSize)
        {
            Database myDb = DatabaseService.NewDatabase();

            DbCommand comm = null;
            string sSql = "";
            DataSet ds = null;
            using (DbConnection conn = myDb.CreateConnection())
            {
                conn.Open();

                // Page index 0 returns the full ordered result. Any other index wraps GetFindSQL's
                // output, built with a RowNumber column, and keeps only one page.
                if (pageIndex == 0)
                {
                    sSql = GetFindSQL(dsFindCondition, myDb, conn, ref comm);
                    sSql += "ORDER BY a.Tin_Date DESC,a.ShopTinID ASC";
                }
                else
                {
                    StringBuilder sbSQL = new StringBuilder();
                    sbSQL.Length = 0;
                    sbSQL.AppendLine("SELECT *");
                    sbSQL.AppendLine("FROM (");
                    sbSQL.AppendLine("      " + GetFindSQL(dsFindCondition, myDb, conn, ref comm, true));
                    sbSQL.AppendLine("     ) A");
                    // Pages are 1-based. pageIndex 3 with pageSize 20 gives PageBegin 40 and
                    // PageEnd 60, so rows 41 to 60 are returned.
                    sbSQL.AppendLine("WHERE RowNumber > @PageBegin AND RowNumber <= @PageEnd");
                    sSql = sbSQL.ToString();
                }
                // comm is the command GetFindSQL left in its ref argument, a new one without the
                // condition parameters. Its text is replaced with the final query here.
                comm.CommandText = sSql;
                // The paging parameters are added on both paths, but only the paged query refers
                // to them.
                myDb.AddInParameter(comm, "PageBegin", DbType.Int32, pageSize * (pageIndex - 1));
                myDb.AddInParameter(comm, "PageEnd", DbType.Int32, pageSize * pageIndex);
                ds = myDb.ExecuteDataSet(comm);
                // The result table is renamed "ShopTin" so callers read it under the same name as
                // the header table.
                ds.Tables[0].TableName = "ShopTin";
            }
            // RowNumber exists only in paged results and is removed so both paths return the same
            // columns.
            if (ds.Tables[0].Columns.Contains("RowNumber")) ds.Tables[0].Columns.Remove("RowNumber");
            return ds;
        }
        /// <summary>
        /// Counts the rows GetFindSQL's query would return by wrapping its final SELECT in
        /// COUNT(1). Filters, quantity totals and the only-show-change deletion all apply before
        /// the count.
        /// </summary>
        public static int FindCount(DataSet dsFindCondition)
        {
            Database myDb = DatabaseService.NewDatabase();

            DbCommand comm = null;
            string sSql = string.Empty;
            int iRec = 0;

            using (DbConnection conn = myDb.CreateConnection())
            {
                conn.Open();
                sSql = "SELECT COUNT(1) FROM (" + GetFindSQL(dsFindCondition, myDb, conn, ref comm) + ") A ";
                comm.CommandText = sSql;
                comm.Connection = conn;
                // COUNT(1) yields an int, so ExecuteScalar's result can be unboxed directly to
                // Int32.
                iRec = (Int32)comm.ExecuteScalar();
            }
            return iRec;
        }
        /// <summary>
        /// 查询的SQL
        /// </summary>
        /// <param name="dsFindCondition">条件</param>
        /// <param name="isPage">是否分页</param>
        /// <returns>返回SQL</returns>
        private static string GetFindSQL(DataSet dsFindCondition, Database db, DbConnection conn, ref DbCommand comm, bool isPage = false)
        {
            // Besides returning SQL text, this method creates a server copy of the conditions, a
            // table of the user's channel tree and the filled result table sFindTable. It also
            // leaves comm set to a new command. The returned text only reads sFindTable, so it
            // must run while that table still exists.
            Boolean bIsOnlyShowChange = false;//是否只显示差异（修改前-修改后）
            string sUserNo = string.Empty;//用户名
            string sQtyFieldType = string.Empty;
            string sRightCust = "RightCust";
            List<string> goodsFieldList = new List<string>();
            StringBuilder sb = new StringBuilder();
            DataTable tabFindCondition = dsFindCondition.Tables[0];

            string sConditionGoodsTable = string.Empty;

            // The condition table is copied to the server so multi-value conditions such as
            // M_G_Goods_No can be matched with one EXISTS against every row that shares an ID.
            string sTempTableConditionTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsFindCondition.Tables[0]);
            string sFindTable = DatabaseService.NewTempTableName();

            #region 读取参数

            // The user number comes from the condition row whose ID is "__UserNo". Without such a
            // row, sUserNo stays empty and is still passed to GetChannelByUserNo.
            DataRow[] drUserNo = tabFindCondition.Select("ID = '__UserNo'");

            if (drUserNo.Length > 0)
            {
                sUserNo = drUserNo[0]["Data"].ToString();
            }
            //先获取编号
            //根据当前登录的编号则该编号对应的客户范围
            string rightChannelID = Regent.Business.RightBusiness.GetChannelByUserNo(sUserNo);
            //构造临时表名
            string tempTableName = DatabaseService.NewTempTableName();
            //这里称为：根点
            sb.Clear();
            // The recursive CTE collects the user's channel and every customer below it. For
            // example, channel C1 with children C2 and C3, where C3 has child C4, yields C1, C2,
            // C3 and C4. The filter ct.Customer_id <> @Customer_id keeps a descendant pointing
            // back at the root from adding it again. The root ID is held as VARCHAR(10).
            sb.AppendLine("Declare @Customer_id VARCHAR(10) ");
            sb.AppendLine("Set @Customer_id = @ChannelID;");
            sb.AppendLine("With RootNodeCTE(Customer_id, ParentChannelID) ");
            sb.AppendLine("As ");
            sb.AppendLine("( ");
            //SELECT这段查询就是某个根点对应的节点信息
            sb.AppendLine("  SELECT Customer_id, ParentChannelID FROM Customer WHERE Customer_id = @Customer_id");
            //前面这段查询的结果是当前渠道对应的顶级渠道的的编号和名称。
            //UNION ALL 以下的查询是迭代查询部分：根据某个节点编号和名称，查找所有以它作为父级的子节点信息或在以它为父级的子节点的父级，构成开放树
            sb.AppendLine("  UNION ALL");
            sb.AppendLine("  SELECT ct.Customer_id, ct.ParentChannelID FROM RootNodeCTE");
            sb.AppendLine("         INNER JOIN Customer ct");
            sb.AppendLine("                      ON RootNodeCTE.Customer_id = ct.ParentChannelID");
            sb.AppendLine("  WHERE ct.Customer_id <> @Customer_id");
            sb.AppendLine(") ");
            sb.AppendFormat("SELECT * INTO {0} FROM RootNodeCTE", tempTableName);
            comm = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(comm, "ChannelID", DbType.AnsiString, rightChannelID);
            comm.Connection = conn;
            // The tree is stored in tempTableName now because the isagent condition below refers
            // to that table by name.
            comm.ExecuteNonQuery();
            #endregion

            // sQtyFieldType is the SQL type of the three quantity columns. They start at 0 and are
            // filled later by CalcFindBillInformation and the ChangeQuantity update.
            sQtyFieldType = Torvoza.Common.Dal.Commons.GetQuantityFieldType();

            #region 单据主表
            sb.Length = 0;
            // DISTINCT collapses the one-row-per-goods-line output of the INNER JOIN to
            // ShopTinGoods back to one row per bill, and bills with no goods line are never found.
            // Remark is cast to VARCHAR(200), so longer remarks are cut in the result.
            sb.AppendLine(" SELECT DISTINCT a.ShopTinID, a.Tin_Date, a.Manual_ID, a.Posted, a.TinShop, ct.Abbrev AS TinShopAbv, a.TOutShop,");
            sb.AppendLine("        tos.Abbrev AS TOutShopAbv,  a.FmWarehouse_No, w.Warehouse_Na as FmWarehouse_Na,");
            sb.AppendLine("        A.BuisnessManID , BM.Name As BuisnessManName,");
            //写统计列
            sb.AppendLine("        CAST(0 AS " + sQtyFieldType + ") AS Quantity, CAST(0 AS " + sQtyFieldType + ") AS OriginalQuantity, ");
            sb.AppendLine("        CAST(0 AS " + sQtyFieldType + ") AS ChangeQuantity, CAST(A.Remark AS VARCHAR(200)) AS Remark,");
            sb.AppendLine("       a.Operator,ro.UserName As OperatorName, a.PostUser, rp.UserName As PostUserName");
            // SELECT ... INTO sFindTable makes the result a table that later steps update and
            // delete from before the caller reads it.
            sb.AppendLine(" INTO " + sFindTable);
            sb.AppendLine(" FROM ShopTin a");
            sb.AppendLine("     INNER JOIN [ShopTinGoods] b ON a.ShopTinID = b.ShopTinID");
            sb.AppendLine("     INNER JOIN [Customer] ct ON ct.Customer_ID = a.TinShop");
            sb.AppendLine("     LEFT  JOIN [Customer] tos ON tos.Customer_ID = a.TOutShop");
            sb.AppendLine("     LEFT  JOIN [Warehouse] w ON w.Warehouse_No = a.FmWarehouse_No");
            sb.AppendLine("     LEFT  JOIN [RIGHT] ro ON ro.UserNO = a.Operator");
            sb.AppendLine("     LEFT  JOIN [RIGHT] rp ON rp.UserNO = a.PostUser");
            sb.AppendLine("     LEFT  JOIN [BuisnessMan] BM ON A.BuisnessManID = BM.BuisnessManID");
            sb.AppendLine("WHERE 1 = 1 ");
            // comm is created now so each condition can attach its parameter during the loop. Its
            // text is replaced with the completed SQL after the loop.
            comm = db.GetSqlStringCommand(sb.ToString());
            #endregion

            #region 条件处理开始
            if (dsFindCondition != null)
            {
                foreach (DataRow dr in dsFindCondition.Tables[0].Rows)
                {
                    // Condition IDs are compared in lower case, so "ShopTinID" and "shoptinid"
                    // pick the same case.
                    string sCurrentCondition = dr["ID"].ToString().ToLower();
                    object oData = dr["DATA"];
                    int iCompareType = 0;
                    if (dsFindCondition.Tables[0].Columns.Contains("CompareType"))
                    {
                        iCompareType = ConvertService.ConvertToInt(dr["CompareType"]);
                    }
                    string sFieldValue = ConvertService.ConvertToString(oData);
                    // The default is a contains-match: with CompareType missing or not 1, a value
                    // "abc" becomes "%abc%" under LIKE. CompareType 1 switches to "=" with the
                    // value unchanged.
                    string sCompareType = "LIKE";
                    if (iCompareType == 1)
                    {
                        sCompareType = "=";
                    }
                    else
                    {
                        sFieldValue = "%" + sFieldValue + "%";
                    }
                    switch (sCurrentCondition)
                    {
                        // isonlyshowchange only sets a flag. Its effect is the DELETE of
                        // zero-difference rows after quantities are computed.
                        case "isonlyshowchange":
                            if (oData.ToString().Trim() == "1")
                                bIsOnlyShowChange = true;
                            break;
                        case "__userno":
                            // The rights filter applies only for a non-empty user number. As in
                            // SelectAllByRight, the fixed Customer_ID literal in RightCust matches
                            // any TinShop. The direct cast to string throws if DATA holds a
                            // non-string value such as DBNull.
                            if (!string.IsNullOrEmpty((string)oData))
                            {
                                sb.AppendFormat("   AND EXISTS (SELECT 1 FROM [{0}] rct WHERE (a.TinShop = rct.Customer_ID OR rct.Customer_ID = '全部') AND rct.UserNo = @userNo)", sRightCust);
                                sb.AppendLine();
                                db.AddInParameter(comm, "userno", DbType.AnsiString, oData.ToString());
                            }
                            break;
                        case "isagent":
                            // With isagent "1", only agent bills whose TinShop is in the user's
                            // channel tree pass. Any other value restricts to IsAgent = 0, and
                            // without an isagent row no IsAgent filter is added.
                            if(oData.ToString() == "1")
                            {
                                sb.AppendLine("        AND a.IsAgent = 1 ");
                                sb.AppendLine("        AND ISNULL(a.TinShop, '') IN (SELECT Customer_ID FROM " + tempTableName + ")");
                            }
                            else
                            {
                                sb.AppendFormat("        AND a.IsAgent = 0");
                            }
                            break;
                        case "shoptinid":
                            sb.AppendFormat(" AND a.ShopTinID {0} @ShopTinID", sCompareType);
                            db.AddInParameter(comm, "ShopTinID", DbType.AnsiString, sFieldValue);
                            break;
                        case "orderid":
                            sb.AppendFormat(" AND a.OrderID {0} @OrderID", sCompareType);
                            db.AddInParameter(comm, "OrderID", DbType.AnsiString, sFieldValue);
                            break;
                        case "deliveryid":
                            sb.AppendFormat(" AND a.DeliveryID {0} @DeliveryID", sCompareType);
                            db.AddInParameter(comm, "DeliveryID", DbType.AnsiString, sFieldValue);
                            break;
                        case "manual_id":
                            sb.AppendFormat(" AND a.Manual_ID {0} @Manual_ID", sCompareType);
                            db.AddInParameter(comm, "Manual_ID", DbType.AnsiString, sFieldValue);
                            break;
                        case "type":
                            sb.AppendLine(" AND a.Type = @Type");
                            db.AddInParameter(comm, "Type", DbType.Int32, ConvertService.ConvertToInt(oData));
                            break;
                        case "posted":
                            sb.AppendLine(" AND a.Posted = @Posted");
                            db.AddInParameter(comm, "Posted", DbType.Boolean, ConvertService.ConvertToBool(oData));
                            break;
                        case "tinshop":
                            // For these code columns the value itself picks the operator: a value
                            // containing % is used with LIKE as given, otherwise with "=".
                            // CompareType and the automatic %...% wrapping are ignored here.
                            if (oData.ToString().Contains("%"))
                            {
                                sb.AppendLine(" AND A.TinShop LIKE @TinShop");
                            }
                            else
                            {
                                sb.AppendLine(" AND A.TinShop = @TinShop");
                            }
                            db.AddInParameter(comm, "TinShop", DbType.AnsiString, oData);
                            break;
                        case "tinshopabv":
                            sb.AppendFormat(" AND ct.Abbrev {0} @TinShopAbv", sCompareType);
                            db.AddInParameter(comm, "TinShopAbv", DbType.AnsiString, sFieldValue);
                            break;
                        case "tinshopname":
                            sb.AppendFormat(" AND ct.Customer_Na {0} @TinShopName", sCompareType);
                            db.AddInParameter(comm, "TinShopName", DbType.AnsiString, sFieldValue);
                            break;
                        case "toutshop":
                            if (oData.ToString().Contains("%"))
                            {
                                sb.AppendLine(" AND A.TOutShop LIKE @TOutShop");
                            }
                            else
                            {
                                sb.AppendLine(" AND A.TOutShop = @TOutShop");
                            }
                            db.AddInParameter(comm, "TOutShop", DbType.AnsiString, oData);
                            break;
                        case "toutshopabv":
                            sb.AppendFormat(" AND tos.Abbrev {0} @TOutShopAbv", sCompareType);
                            db.AddInParameter(comm, "TOutShopAbv", DbType.AnsiString, sFieldValue);
                            break;
                        case "toutshopname":
                            sb.AppendFormat(" AND tos.Customer_Na {0} @TOutShopName", sCompareType);
                            db.AddInParameter(comm, "TOutShopName", DbType.AnsiString, sFieldValue);
                            break;
                        case "fmwarehouse_no":
                            if (oData.ToString().Contains("%"))
                            {
                                sb.AppendLine(" AND A.FmWarehouse_No LIKE @FmWarehouse_No");
                            }
                            else
                            {
                                sb.AppendLine(" AND A.FmWarehouse_No = @FmWarehouse_No");
                            }
                            db.AddInParameter(comm, "FmWarehouse_No", DbType.AnsiString, oData);
                            break;
                        case "warehouse_na":
                            sb.AppendFormat(" AND w.Warehouse_Na {0} @Warehouse_Na", sCompareType);
                            db.AddInParameter(comm, "Warehouse_Na", DbType.AnsiString, sFieldValue);
                            break;
                        // The goods number is matched with EXISTS over the bill's goods lines, so
                        // a bill qualifies when any of its lines has that goods.
                        case "goods_no":
                            if (oData.ToString().Contains("%"))
                            {
                                sb.AppendLine(" AND EXISTS (SELECT Goods_No FROM ShopTinGoods WHERE ShopTinID = a.ShopTinID AND Goods_No LIKE @Goods_No)");
                            }
                            else
                            {
                                sb.AppendLine(" AND EXISTS (SELECT Goods_No FROM ShopTinGoods WHERE ShopTinID = a.ShopTinID AND Goods_No = @Goods_No)");
                            }
                            db.AddInParameter(comm, "Goods_No", DbType.AnsiString, oData);
                            break;
                        case "inputdatebegin":
                            sb.AppendLine(" AND a.Input_Date >= @InputDateBegin");
                            db.AddInParameter(comm, "InputDateBegin", DbType.Date, ConvertService.ConvertToDateTime(oData));
                            break;
                        case "inputdateend":
                            //2018/11/29 修改结束时间只能到某天的00:00:00紧接着下一天的00："00"问题
                            sb.AppendLine(" AND a.Input_Date <= @InputDateEnd");
                            db.AddInParameter(comm, "InputDateEnd", DbType.AnsiString, Commons.AppendDateMaxMillisecond(oData));
                            break;
                        case "billdatebegin":
                            sb.AppendLine(" AND a.Tin_Date >= @BillDateBegin");
                            // Begin dates go in as DbType.Date, so any time part of the supplied
                            // value is dropped and the range starts at midnight of that day.
                            db.AddInParameter(comm, "BillDateBegin", DbType.Date, ConvertService.ConvertToDateTime(oData));
                            break;
                        case "billdateend":
                            sb.AppendLine(" AND a.Tin_Date <= @BillDateEnd");
                            db.AddInParameter(comm, "BillDateEnd", DbType.Date, ConvertService.ConvertToDateTime(oData));
                            break;
                        case "posteddatebegin":
                            sb.AppendLine(" AND a.PostedDate >= @PostedDateBegin");
                            db.AddInParameter(comm, "PostedDateBegin", DbType.Date, ConvertService.ConvertToDateTime(oData));
                            break;
                        case "posteddateend":
                            //2018/11/29 修改结束时间只能到某天的00:00:00紧接着下一天的00："00"问题
                            sb.AppendLine(" AND a.PostedDate <= @PostDateEnd");
                            db.AddInParameter(comm, "PostDateEnd", DbType.AnsiString, Commons.AppendDateMaxMillisecond(oData));
                            break;
                        case "operator":
                            sb.AppendFormat(" AND a.Operator {0} @Operator", sCompareType);
                            db.AddInParameter(comm, "Operator", DbType.AnsiString, sFieldValue);
                            break;
                        case "operatorname":
                            sb.AppendFormat(" AND ro.UserName {0} @OperatorName", sCompareType);
                            db.AddInParameter(comm, "OperatorName", DbType.AnsiString, sFieldValue);
                            break;
                        case "postuser":
                            sb.AppendFormat(" AND a.PostUser {0} @PostUser", sCompareType);
                            db.AddInParameter(comm, "PostUser", DbType.AnsiString, sFieldValue);
                            break;
                        case "postusername":
                            sb.AppendFormat(" AND rp.UserName {0} @PostUserName", sCompareType);
                            db.AddInParameter(comm, "PostUserName", DbType.AnsiString, sFieldValue);
                            break;
                        case "flag":
                            sb.AppendLine(" AND ISNULL(a.Flag,0) = @Flag"); //Flag字段中可能为null值，为了避免该问题，设置isnull（a.Flag,0）
                            db.AddInParameter(comm, "Flag", DbType.Boolean, ConvertService.ConvertToBool(oData));
                            break;
                        case "buisnessmanid":
                            if (oData.ToString().Contains("%"))
                            {
                                sb.AppendLine(" AND a.BuisnessManID LIKE @BuisnessManID");
                            }
                            else
                            {
                                sb.AppendLine(" AND a.BuisnessManID = @BuisnessManID");
                            }
                            db.AddInParameter(comm, "BuisnessManID", DbType.AnsiString, oData);
                            break;
                        case "buisnessmanname":
                            sb.AppendFormat(" AND bm.Name {0} @BuisnessManName", sCompareType);
                            db.AddInParameter(comm, "BuisnessManName", DbType.AnsiString, sFieldValue);
                            break;
                        case "shoptoutid":
                            // shoptoutid always uses LIKE. With CompareType 1 no % is added, so it
                            // acts as an exact match unless the value itself contains LIKE
                            // wildcards.
                            sb.AppendLine(" AND a.ShopToutID LIKE @ShopTOutID");
                            db.AddInParameter(comm, "ShopTOutID", DbType.AnsiString, sFieldValue);
                            break;
                        case "m_c_outcustomer_id":
                            // goodsFieldList holds the IDs already handled. For the multi-value
                            // IDs only the first row adds a clause, because its EXISTS over the
                            // condition table already matches every row with that ID. Two rows
                            // M_G_Goods_No = G1 and G2 thus produce one clause that accepts either
                            // goods number.
                            if (!goodsFieldList.Contains(sCurrentCondition))
                            {
                                //自选查询条件
                                sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + sTempTableConditionTable + "] " +
                                    "WHERE ID = 'M_C_OutCustomer_ID' AND DATA = a.ToutShop)");
                            }
                            break;
                        case "m_c_incustomer_id":
                            if (!goodsFieldList.Contains(sCurrentCondition))
                            {
                                //自选查询条件
                                sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + sTempTableConditionTable + "] " +
                                    "WHERE ID = 'M_C_InCustomer_ID' AND DATA = a.TinShop)");
                            }
                            break;
                        case "m_g_goods_no":
                            if (!goodsFieldList.Contains(sCurrentCondition))
                            {
                                //自选查询条件
                                //保存货品临时表名，以备可能的统计之用
                                sConditionGoodsTable = sTempTableConditionTable;
                                // The match is against b.Goods_No from the joined goods line, so a
                                // bill qualifies when any of its lines carries one of the listed
                                // goods.
                                sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + sTempTableConditionTable + "] " +
                                    "WHERE ID = 'M_G_Goods_No' AND DATA = b.Goods_No)");
                            }
                            break;
                    }
                    // Every ID is recorded after its case, single-value ones included, which lets
                    // the multi-value cases recognise repeats.
                    if (!goodsFieldList.Contains(sCurrentCondition))
                        goodsFieldList.Add(sCurrentCondition);
                }
            }
            #endregion 条件处理结束


            // Executing the assembled text fills sFindTable. All condition parameters were added
            // to this same command during the loop.
            comm.CommandText = sb.ToString();
            comm.Connection = conn;
            comm.ExecuteNonQuery();
            //判断是否进行数量统计，增加了是否选择了货号的条件时才进行统计
            CalcFindBillInformation(db, conn, ref comm, dsFindCondition.Tables[0], sFindTable, sConditionGoodsTable);

            #region 计算差异,保留差异非0的数据
            sb.Length = 0;
            // ChangeQuantity is OriginalQuantity minus Quantity, but is 0 whenever
            // OriginalQuantity is 0 or NULL. For example, Original 10 and Quantity 8 give 2, while
            // Original 0 and Quantity 5 give 0.
            sb.AppendLine(string.Format("UPDATE [{0}] SET ChangeQuantity = CASE WHEN ISNULL(OriginalQuantity,0)=0 THEN 0 ELSE ISNULL(OriginalQuantity,0) - ISNULL(Quantity,0) END ", sFindTable));
            comm = db.GetSqlStringCommand(sb.ToString());
            comm.Connection = conn;
            comm.ExecuteNonQuery();
            // When isonlyshowchange is "1", bills with no difference are removed from sFindTable,
            // so both the listing and FindCount omit them.
            if (bIsOnlyShowChange)
            {
                sb.Length = 0;
                sb.AppendLine(string.Format(" DELETE FROM [{0}] WHERE ISNULL(ChangeQuantity,0) = 0  ", sFindTable));
                comm = db.GetSqlStringCommand(sb.ToString());
                comm.Connection = conn;
                comm.ExecuteNonQuery();
            }
            #endregion

            sb.Clear();
            sb.AppendLine("SELECT * ");
            //加入RowNum
            if (isPage) sb.AppendLine("       , ROW_NUMBER() OVER (ORDER BY a.Tin_Date DESC,a.ShopTinID ASC) AS RowNumber");
            sb.AppendFormat("FROM {0} a ", sFindTable);
            // comm is replaced by a new command carrying only the final text, so callers start
            // without the condition parameters. The SELECT reads sFindTable, which already holds
            // the filtered rows.
            comm = db.GetSqlStringCommand(sb.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// 采用数据库链接第二套方案兼容性比较好（原来单据查询服务中用）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="comm"></param>
        /// <param name="dtFindCondtion"></param>
        /// <param name="findTable"></param>
        protected static void CalcFindBillInformation(Database db, DbConnection conn, ref DbCommand comm, DataTable dtFindCondtion, string findTable, string conditionGoodsTable)
        {
            StringBuilder sb = new StringBuilder();
            //是否进行按货品统计
            int isSearchByGoods = 0;
            // Both settings are read from the condition table through Find.GetValue. Missing
            // entries leave the defaults 0 and "".
            Torvoza.Fgs.DAL.Find.GetValue(dtFindCondtion, "IsSearchByGoods", ref isSearchByGoods);
            string sGoods_No = "";
            Torvoza.Fgs.DAL.Find.GetValue(dtFindCondtion, "Goods_No", ref sGoods_No);
            //如果不需要进行统计，则直接返回
            if (isSearchByGoods == 0 || (string.IsNullOrEmpty(conditionGoodsTable) && string.IsNullOrWhiteSpace(sGoods_No)))
            {
                // Without goods-based totals, Generic.UpdateBillQuantity fills the totals. The
                // first call, over ShopTinSSGoods, names no target column; the second fills
                // OriginalQuantity from ShopTinGoods.
                Generic.UpdateBillQuantity(db, conn, findTable, "ShopTinSSGoods", "ShopTinID", findTable);
                Generic.UpdateBillQuantity(db, conn, findTable, "ShopTinGoods", "ShopTinID", findTable, "OriginalQuantity");
            }
            else
            {
                sb.Length = 0;
                // With goods-based totals, OriginalQuantity becomes the sum of the bill's
                // ShopTinGoods quantities for the chosen goods. A bill with lines G1 = 5 and G2 =
                // 3, filtered on G1, gets 5. Bills with no matching line keep 0 because of the
                // INNER JOIN.
                sb.AppendLine(" UPDATE A SET OriginalQuantity = B.Quantity");
                sb.AppendLine(" FROM [" + findTable + "] A");
                sb.AppendLine("        INNER JOIN ( SELECT A.ShopTinID, SUM( ISNULL(B.Quantity,0)) As Quantity");
                sb.AppendLine("                     FROM [" + findTable + "] A");
                sb.AppendLine("                        INNER JOIN ShopTinGoods B ON A.ShopTinID = B.ShopTinID");
                sb.AppendLine("                     WHERE 1=1");
                //这里临时表没有删，主要是为了上面查询不需要再次查询临时表
                if (!string.IsNullOrWhiteSpace(conditionGoodsTable))
                {
                    // When both a listed-goods table and a single Goods_No are given, both filters
                    // apply, so only goods that satisfy both are counted.
                    sb.AppendLine("                     AND EXISTS( SELECT 1 FROM [" + conditionGoodsTable + "] D");
                    sb.AppendLine("                                   WHERE ID = 'M_G_Goods_No' AND B.Goods_No = D.Data )");
                }
                if (!string.IsNullOrWhiteSpace(sGoods_No))
                {
                    sb.Append("               AND B.Goods_No = @Goods_No");
                }
                sb.AppendLine("                     GROUP BY A.ShopTinID");
                sb.AppendLine("         ) B ON A.ShopTinID = B.ShopTinID");
                // Each update gets a new command, and the Goods_No parameter is attached only when
                // the SQL refers to it.
                comm = db.GetSqlStringCommand(sb.ToString());
                if (!string.IsNullOrWhiteSpace(sGoods_No))
                    db.AddInParameter(comm, "Goods_No", DbType.AnsiString, sGoods_No);
                comm.Connection = conn;
                comm.ExecuteNonQuery();

                sb.Length = 0;
                // Quantity is computed the same way from ShopTinSSGoods, so it lines up with
                // OriginalQuantity for the ChangeQuantity step.
                sb.AppendLine(" UPDATE A SET  Quantity = B.Quantity");
                sb.AppendLine(" FROM [" + findTable + "] A");
                sb.AppendLine("        INNER JOIN ( SELECT A.ShopTinID, SUM( ISNULL(B.Quantity,0)) As Quantity");
                sb.AppendLine("                     FROM [" + findTable + "] A");
                sb.AppendLine("                        INNER JOIN ShopTinSSGoods B ON A.ShopTinID = B.ShopTinID");
                sb.AppendLine("                     WHERE 1=1");

                if (!string.IsNullOrWhiteSpace(conditionGoodsTable))
                {
                    sb.AppendLine("                     AND EXISTS( SELECT 1 FROM [" + conditionGoodsTable + "] D");
                    sb.AppendLine("                                   WHERE ID = 'M_G_Goods_No' AND B.Goods_No = D.Data )");
                }
                if (!string.IsNullOrWhiteSpace(sGoods_No))
                {
                    sb.Append("               AND B.Goods_No = @Goods_No");
                }

                sb.AppendLine("                     GROUP BY A.ShopTinID");
                sb.AppendLine("         ) B ON A.ShopTinID = B.ShopTinID");
                comm = db.GetSqlStringCommand(sb.ToString());
                if (!string.IsNullOrWhiteSpace(sGoods_No))
                    db.AddInParameter(comm, "Goods_No", DbType.AnsiString, sGoods_No);
                comm.Connection = conn;
                comm.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 这个计算,当时我也想把主表数据放入到临时表中
        /// 问题是数据库连接变成全局变量了,会影响其它表的计算
        /// 以致两个方案交替使用,将来版本更新可以去掉
        /// </summary>
        /// <param name="da"></param>
        /// <param name="dtFindCondtion"></param>
        /// <param name="findTable"></param>
        /// <param name="conditionGoodsTable"></param>
        protected static void CalcFindBillInformation(DataAccess da, DataTable dtFindCondtion, string findTable, string conditionGoodsTable)
        {
            // This overload works through DataAccess rather than a shared connection and decides
            // only on IsSearchByGoods and the listed-goods table. A single Goods_No condition is
            // not read, so without a listed-goods table it falls back to full totals.
            StringBuilder sb = new StringBuilder();
            int isSearchByGoods = 0;
            Torvoza.Fgs.DAL.Find.GetValue(dtFindCondtion, "IsSearchByGoods", ref isSearchByGoods);
            if (isSearchByGoods == 0 || string.IsNullOrEmpty(conditionGoodsTable))
            {
                Generic.UpdateBillQuantity(da, findTable, "ShopTinSSGoods", "ShopTinID", findTable);
                Generic.UpdateBillQuantity(da, findTable, "ShopTinGoods", "ShopTinID", findTable, "OriginalQuantity");
            }
            else
            {
                sb.Length = 0;
                sb.AppendLine(" UPDATE A SET OriginalQuantity = B.Quantity");
                sb.AppendLine(" FROM [" + findTable + "] A");
                sb.AppendLine("        INNER JOIN ( SELECT A.ShopTinID, SUM( ISNULL(B.Quantity,0)) As Quantity");
                sb.AppendLine("                     FROM [" + findTable + "] A");
                sb.AppendLine("                        INNER JOIN ShopTinGoods B ON A.ShopTinID = B.ShopTinID");
                // The listed-goods filter is unconditional here because this branch is reached
                // only when conditionGoodsTable is set.
                sb.AppendLine("                     WHERE EXISTS( SELECT 1 FROM [" + conditionGoodsTable + "] D");
                sb.AppendLine("                                   WHERE ID = 'M_G_Goods_No' AND B.Goods_No = D.Data )");
                sb.AppendLine("                     GROUP BY A.ShopTinID");
                sb.AppendLine("         ) B ON A.ShopTinID = B.ShopTinID");
                da.ExecuteNonQuery(sb.ToString());

                sb.Length = 0;
                sb.AppendLine(" UPDATE A SET  Quantity = B.Quantity");
                sb.AppendLine(" FROM [" + findTable + "] A");
                sb.AppendLine("        INNER JOIN ( SELECT A.ShopTinID, SUM( ISNULL(B.Quantity,0)) As Quantity");
                sb.AppendLine("                     FROM [" + findTable + "] A");
                sb.AppendLine("                        INNER JOIN ShopTinSSGoods B ON A.ShopTinID = B.ShopTinID");
                sb.AppendLine("                     WHERE EXISTS( SELECT 1 FROM [" + conditionGoodsTable + "] D");
                sb.AppendLine("                                   WHERE ID = 'M_G_Goods_No' AND B.Goods_No = D.Data )");
                sb.AppendLine("                     GROUP BY A.ShopTinID");
                sb.AppendLine("         ) B ON A.ShopTinID = B.ShopTinID");
                da.ExecuteNonQuery(sb.ToString());
            }
        }
        #endregion

        #region 登账
        /// <summary>
        /// 登账
        /// </summary>
        /// <param name="shopTinID">编号</param>
        /// <param name="userNo">签单人</param>
        /// <returns>成功返回1</returns>
        public static int Post(string shopTinID, string userNo)
        {
            int rowsAffected = 0;
            DbTransaction myTrans = null;
            Database myDb = DatabaseService.NewDatabase();
            using (DbConnection myConn = myDb.CreateConnection())
            {
                myConn.Open();
                try
                {
                    //开始事物
                    myTrans = myConn.BeginTransaction();

                    // The inner Post does the work on this transaction. The central task is then
                    // registered on the same transaction whatever count the inner call returned.
                    rowsAffected = Post(shopTinID, userNo, myDb, myConn, myTrans);
                    int taskid = Task.AddTask(myDb, myConn, myTrans, "channelAllocIn", shopTinID, Task.TaskType.POST);
                    myTrans.Commit();
                    // As in DeleteByID, myTrans is cleared after commit, so a failing ExecuteTask
                    // leaves the posting committed and is rethrown without a rollback.
                    myTrans = null;
                    if (taskid > 0)
                    {
                        CentralAPI.ExecuteTask(taskid);
                    }
                }
                catch (Exception ee)
                {
                    if (myTrans != null) myTrans.Rollback();
                    myTrans = null;
                    throw ee;
                }
            }
            return rowsAffected;
        }

        /// <summary>
        /// Joins a caller's transaction: every command uses conn and trans, and nothing here
        /// commits or rolls back.
        /// </summary>
        public static int Post(string shopTinID, string userNo, Database db, DbConnection conn, DbTransaction trans)
        {
            int rowsAffected = 0;
            int sizeCount = Generic.GetMaxSizeCount();
            // hasCompareTable decides whether any line reconciliation happens before posting.
            bool hasCompareTable = Generic.ExistsTable("ShopTinCompare");

            // A bill that does not exist or is already posted yields 0, and the method returns 0
            // without changing anything. A NULL Posted counts as not posted.
            String strSQL = "SELECT COUNT(*) FROM ShopTin WHERE ShopTinID = @ShopTinID AND ISNULL(Posted,0) = 0 ";
            DbCommand cmd = db.GetSqlStringCommand(strSQL);
            db.AddInParameter(cmd, "ShopTinID", DbType.AnsiString, shopTinID);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            int iActive = DataConvert.ToInt(cmd.ExecuteScalar());
            if (iActive == 0) return 0;
            {
                // Reconciliation runs only when ShopTinCompare exists. A bill whose TinShop and
                // ToutShop match CheckCustomerDiferenceMathod follows the option setting. Any
                // other pairing writes the compare data directly.
                if (hasCompareTable)
                {
                    if (CheckCustomerDiferenceMathod(db, conn, trans, shopTinID))
                    {

                        // When the option is true, the compare data is written as for other bills.
                        // When it is false, the goods lines are replaced by the SS lines before
                        // posting.
                        if (Torvoza.Core.ConvertService.ConvertToBool(OptionsSetNet.GetOptionDataByName("ShopLoadInUpdateDifferenceWhenPost")))
                        {
                            Compare.WriteShopTinCompare(db, conn, trans, shopTinID, sizeCount);
                        }
                        else
                        {
                            RefreashShopTinGoodsByReceiveGoods(db, conn, trans, shopTinID, sizeCount);
                        }
                    }
                    else
                    {
                        Compare.WriteShopTinCompare(db, conn, trans, shopTinID, sizeCount);
                    }
                }
                // PostBill performs the posting on trans, and rowsAffected is its result.
                // WriteStock follows for the same bill.
                PostBill pb = new PostBill(trans, PostBillType.店铺调入单登账, userNo);
                rowsAffected = pb.Post(shopTinID);
                pb.WriteStock(shopTinID);

                string goodsLabelName = GoodsLabel.GetGoodsLabelBillName(GoodsLabel.GoodsLabelBill.ShopTin);
                // After stock is written, the bill's goods labels are set to stock status and
                // assigned to the TinShop read back from ShopTin. Their position is then updated
                // with the value 1 passed below.
                GoodsLabel.UpdateGoodsLabelStatusByBill(db, conn, trans, goodsLabelName, shopTinID, GoodsLabel.LabelStatus_Stock);
                //更新商品标签客户
                string customerId = DataConvert.ToString(Generic.GetScaleData(db, trans, "ShopTin", "ShopTinID", shopTinID, "TinShop")).Trim();
                GoodsLabel.UpdateGoodsLabelCustomerByBill(db, conn, trans, goodsLabelName, shopTinID, customerId);
                //更新商品标签到达价位置
                GoodsLabel.UpdateGoodsLabelPositionByBill(db, conn, trans, goodsLabelName, shopTinID, 1);

                // The posted date is stamped last, still inside the caller's transaction.
                Commons.UpdatePostDateByFullTimeFormat(db, conn, trans, "ShopTin", "ShopTinID", shopTinID);

                return rowsAffected;
            }
        }
        /// <summary>
        /// 用尺码表数据重新生成店铺调入单的货品及明细
        /// </summary>
        protected static void RefreashShopTinGoodsByReceiveGoods(Database db, DbConnection conn, DbTransaction trans, string shopTinId, int sizeCount)
        {
            StringBuilder sb = new StringBuilder();
            sb.Length = 0;
            // fields lists the size columns, for example ", S1, S2" for sizeCount 2. It is used
            // unchanged in both column lists of the detail INSERT.
            for (int i = 1; i <= sizeCount; i++)
            {
                sb.AppendFormat(", S{0}", i);
            }
            string fields = sb.ToString();
            sb.Length = 0;
            // Detail rows are removed first because they are found through the bill's ShopTinGoods
            // rows. If the goods rows went first, the detail rows could no longer be matched.
            sb.AppendLine(" DELETE FROM ShopTinDetail");
            sb.AppendLine(" WHERE EXISTS ( SELECT 1 FROM ShopTinGoods ");
            sb.AppendLine("                WHERE ShopTinID = @ShopTinID ");
            sb.AppendLine("                  AND ShopTinGoodsID = ShopTinDetail.ShopTinGoodsID)");
            // Each statement gets its own command and parameter, all bound to the caller's conn
            // and trans.
            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "ShopTinID", DbType.AnsiString, shopTinId);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            cmd.ExecuteNonQuery();
            sb.Length = 0;
            sb.AppendLine(" DELETE FROM ShopTinGoods WHERE ShopTinID = @ShopTinID");
            cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "ShopTinID", DbType.AnsiString, shopTinId);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            cmd.ExecuteNonQuery();
            sb.Length = 0;
            // Each SS line becomes a goods line with the same ID, because ShopTinSSGoodsID is
            // copied into ShopTinGoodsID. This keeps the copied SS detail rows attached to it.
            // Explain is not copied.
            sb.AppendLine(" INSERT INTO ShopTinGoods(ShopTinGoodsID,ShopTinID,Goods_No,Grade,Quantity,UnitPrice,BalancePrice,CostPrice,CompanyCostPrice,NotTaxPrice,TaxRate,Discount,OutPrice,LoadOutDiscount)");
            sb.AppendLine(" SELECT ShopTinSSGoodsID,ShopTinID,Goods_No,Grade,Quantity,UnitPrice,BalancePrice,CostPrice,CompanyCostPrice,NotTaxPrice,TaxRate,Discount,OutPrice,LoadOutDiscount");
            sb.AppendLine(" FROM ShopTinSSGoods");
            sb.AppendLine(" WHERE ShopTinID = @ShopTinID");
            cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "ShopTinID", DbType.AnsiString, shopTinId);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            cmd.ExecuteNonQuery();
            sb.Length = 0;
            sb.AppendLine(" INSERT INTO ShopTinDetail(ShopTinGoodsID,ColorID,Long" + fields + ")");
            sb.AppendLine(" SELECT ShopTinSSGoodsID,ColorID,Long" + fields);
            sb.AppendLine(" FROM ShopTinSSDetail");
            sb.AppendLine(" WHERE EXISTS ( SELECT 0 FROM ShopTinSSGoods ");
            sb.AppendLine("                WHERE ShopTinID = @ShopTinID AND ShopTinSSGoodsID = ShopTinSSDetail.ShopTinSSGoodsID)");
            cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "ShopTinID", DbType.AnsiString, shopTinId);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns true only when the bill exists and both its TinShop and ToutShop have Customer
        /// rows. The TinShop customer's Mathod must be one of the two listed values and the
        /// ToutShop customer's must not. A NULL Mathod on the ToutShop side fails NOT IN and gives
        /// false.
        /// </summary>
        protected static bool CheckCustomerDiferenceMathod(Database db, DbConnection conn, DbTransaction trans, string shopTinId)
        {
            StringBuilder sb = new StringBuilder();
            sb.Length = 0;
            sb.AppendLine(" SELECT COUNT(1) ");
            sb.AppendLine(" FROM ShopTin A");
            sb.AppendLine("      INNER JOIN Customer CT1 ON A.TinShop = CT1.Customer_ID");
            sb.AppendLine("      INNER JOIN Customer CT2 ON A.ToutShop = CT2.Customer_ID");
            sb.AppendLine(" WHERE A.ShopTinID = @ShopTinID");
            sb.AppendLine("   AND CT1.Mathod IN ('自营','专柜')");
            sb.AppendLine("   AND CT2.Mathod NOT IN ('自营','专柜')");
            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(cmd, "ShopTinID", DbType.AnsiString, shopTinId);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            return DataConvert.ToInt(cmd.ExecuteScalar()) > 0;
        }
        #endregion

        #region 提供给报表系统使用的方法

        /// <summary>
        /// Builds the print DataSet: the five bill tables from SelectPrintByID, a DictSize table
        /// for the size classes used, four DataRelations and customer info for both shops.
        /// </summary>
        public static DataSet GetPrintDataByID(string shopTinID)
        {
            DataSet ds = SelectPrintByID(shopTinID);

            StringBuilder sb = new StringBuilder();

            string dictSizeTable = DatabaseService.NewTempTableName();

            #region 读取字典表

            // DictSize rows for the size classes of goods in either line set are gathered into one
            // table. A class used by both sets is inserted twice, and the final SELECT DISTINCT
            // returns it once.
            sb.Length = 0;
            sb.AppendLine(" SELECT DISTINCT A.* ");
            sb.AppendLine(" INTO [" + dictSizeTable + "]");
            sb.AppendLine(" FROM DictSize A ");
            sb.AppendLine(" INNER JOIN Goods G ON A.Size_Class = G.Size_Class");
            sb.AppendLine(" INNER JOIN ShopTinGoods C ON C.Goods_No = G.Goods_No");
            sb.AppendLine(" WHERE C.ShopTinID = @ShopTinID");
            sb.AppendLine(" INSERT [" + dictSizeTable + "]");
            sb.AppendLine(" SELECT DISTINCT A.* ");
            sb.AppendLine(" FROM DictSize A ");
            sb.AppendLine(" INNER JOIN Goods G ON A.Size_Class = G.Size_Class");
            sb.AppendLine(" INNER JOIN ShopTinSSGoods C ON C.Goods_No = G.Goods_No");
            sb.AppendLine(" WHERE C.ShopTinID = @ShopTinID");

            sb.AppendLine(" SELECT DISTINCT * FROM [" + dictSizeTable + "]");

            Database myDb = DatabaseService.NewDatabase();
            DbCommand cmd = myDb.GetSqlStringCommand(sb.ToString());
            myDb.AddInParameter(cmd, "ShopTinID", DbType.AnsiString, shopTinID);
            DataSet dsTemp = myDb.ExecuteDataSet(cmd);
            DataTable dtDictSize = dsTemp.Tables[0];
            // The table is detached from dsTemp so it can be added to ds, since a DataTable can
            // belong to only one DataSet.
            dsTemp.Tables.Remove(dtDictSize);
            dtDictSize.TableName = "DictSize";
            dsTemp.Clear();
            dsTemp.Dispose();
            ds.Tables.Add(dtDictSize);

            #endregion

            #region 设置关系

            // Relations.Add creates constraints by default, so it throws if a child key has no
            // parent row. This happens, for example, when lines exist but the header was dropped
            // because its TinShop has no Customer row.
            ds.Relations.Add("Main_Goods",
                ds.Tables["ShopTin"].Columns["ShopTinID"],
                ds.Tables["ShopTinGoods"].Columns["ShopTinID"]);
            ds.Relations.Add("Goods_Detail",
                ds.Tables["ShopTinGoods"].Columns["ShopTinGoodsID"],
                ds.Tables["ShopTinDetail"].Columns["ShopTinGoodsID"]);
            ds.Relations.Add("Main_SSGoods",
                ds.Tables["ShopTin"].Columns["ShopTinID"],
                ds.Tables["ShopTinSSGoods"].Columns["ShopTinID"]);
            ds.Relations.Add("Goods_SSDetail",
               ds.Tables["ShopTinSSGoods"].Columns["ShopTinSSGoodsID"],
               ds.Tables["ShopTinSSDetail"].Columns["ShopTinSSGoodsID"]);

            #endregion

            //所有的客户编码打印时都可以获取已设置的客户信息
            //收货方信息
            Generic.GetBillPrintCustomerInfoByOption(ds, myDb, "ShopTin", "ShopTinID", shopTinID, "TinShop", "InCustomerInfo");
            //发货方信息
            Generic.GetBillPrintCustomerInfoByOption(ds, myDb, "ShopTin", "ShopTinID", shopTinID, "ToutShop", "OutCustomerInfo");

            return ds;
        }

        private static DataSet SelectPrintByID(string shopTinID)
        {
            DataSet ds = null;
            StringBuilder sb = new StringBuilder();
            sb.Length = 0;
            // All five SELECTs run as one batch with one parameter, and the result tables are
            // named by position. The order of the queries must therefore match the names assigned
            // below.
            sb.AppendLine("SELECT a.*, ct.Abbrev AS TinShopAbv, ct.Customer_Na AS TinShopName,tos.Abbrev AS TOutShopAbv,");
            sb.AppendLine("       tos.Customer_Na AS TOutShopName, w.Warehouse_Na, ro.UserName AS OperatorName, ");
            sb.AppendLine("       rp.UserName AS PostUserName, BM.Name As BuisnessManName ");
            sb.AppendLine("FROM ShopTin a ");
            sb.AppendLine("     INNER JOIN Customer ct ON ct.Customer_ID = a.TinShop");
            sb.AppendLine("     LEFT JOIN Customer tos ON tos.Customer_ID = a.TOutShop");
            sb.AppendLine("     LEFT JOIN Warehouse w ON w.Warehouse_No = a.FmWarehouse_No");
            sb.AppendLine("     LEFT JOIN [Right] ro ON ro.UserNo = a.Operator");
            sb.AppendLine("     LEFT JOIN [Right] rp ON rp.UserNo = a.PostUser");
            sb.AppendLine("     LEFT  JOIN [BuisnessMan] BM ON A.BuisnessManID = BM.BuisnessManID");
            sb.AppendLine("WHERE a.ShopTinID = @ShopTinID");

            sb.AppendLine("SELECT b.*, g.Goods_Name, g.UnitPrice AS DpPrice, g.Pattern, g.Item, vdp.DpPriceByBatch, vdp.DpPriceByRetail, g.Size_Class  ");
            // On goods lines, as on size lines, the amount is the goods' list price times quantity.
            sb.AppendLine("      ,ISNULL(g.UnitPrice,0) * ISNULL(b.Quantity,0) AS DpAmount ");
            sb.AppendLine("FROM ShopTinGoods b");
            sb.AppendLine("     INNER JOIN ShopTin a ON a.ShopTinID = b.ShopTinID");
            sb.AppendLine("     INNER JOIN Goods g ON g.Goods_No = b.Goods_No");
            sb.AppendLine("     LEFT JOIN vGoodsDpPrice vdp ON vdp.Goods_No = b.Goods_No AND vdp.Customer_ID = a.TinShop");
            sb.AppendLine("WHERE b.ShopTinID = @ShopTinID ");

            // Each detail row carries its goods line's UnitPrice and BalancePrice plus the list
            // and dp prices, so a report can price each color row without a lookup.
            sb.AppendLine("SELECT c.*, vgc.Color, b.UnitPrice, b.BalancePrice, g.UnitPrice AS DpPrice, vdp.DpPriceByBatch, vdp.DpPriceByRetail ");
            sb.AppendLine("FROM ShopTinDetail c ");
            sb.AppendLine("     INNER JOIN ShopTinGoods b ON b.ShopTinGoodsID = c.ShopTinGoodsID ");
            sb.AppendLine("     INNER JOIN ShopTin a ON a.ShopTinID = b.ShopTinID");
            sb.AppendLine("     INNER JOIN Goods g ON g.Goods_No = b.Goods_No");
            sb.AppendLine("     INNER JOIN vGoodsColor vgc ON vgc.Goods_No = b.Goods_No AND vgc.ColorID = c.ColorID");
            sb.AppendLine("     LEFT JOIN vGoodsDpPrice vdp ON vdp.Goods_No = b.Goods_No AND vdp.Customer_ID = a.TinShop");
            sb.AppendLine("WHERE b.ShopTinID = @ShopTinID ");

            sb.AppendLine("SELECT b.*, g.Goods_Name, g.UnitPrice AS DpPrice, g.Pattern, g.Item, vdp.DpPriceByBatch , vdp.DpPriceByRetail, g.Size_Class");
            sb.AppendLine("      ,ISNULL(b.Quantity,0) * ISNULL(g.UnitPrice,0) AS DpAmount ");
            sb.AppendLine("FROM ShopTinSSGoods b");
            sb.AppendLine("     INNER JOIN ShopTin a ON a.ShopTinID = b.ShopTinID");
            sb.AppendLine("     INNER JOIN Goods g ON g.Goods_No = b.Goods_No");
            sb.AppendLine("     LEFT JOIN vGoodsDpPrice vdp ON vdp.Goods_No = b.Goods_No AND vdp.Customer_ID = a.TinShop");
            sb.AppendLine("WHERE b.ShopTinID = @ShopTinID ");

            sb.AppendLine("SELECT c.*, vgc.Color, b.UnitPrice, b.BalancePrice, g.UnitPrice AS DpPrice, vdp.DpPriceByBatch, vdp.DpPriceByRetail");
            sb.AppendLine("FROM ShopTinSSDetail c ");
            sb.AppendLine("     INNER JOIN ShopTinSSGoods b ON b.ShopTinSSGoodsID = c.ShopTinSSGoodsID ");
            sb.AppendLine("     INNER JOIN ShopTin a ON a.ShopTinID = b.ShopTinID");
            sb.AppendLine("     INNER JOIN Goods g ON g.Goods_No = b.Goods_No");
            sb.AppendLine("     INNER JOIN vGoodsColor vgc ON vgc.Goods_No = b.Goods_No AND vgc.ColorID = c.ColorID");
            sb.AppendLine("     LEFT JOIN vGoodsDpPrice vdp ON vdp.Goods_No = b.Goods_No AND vdp.Customer_ID = a.TinShop");
            sb.AppendLine("WHERE b.ShopTinID = @ShopTinID ");

            Database myDb = DatabaseService.NewDatabase();
            DbCommand cmd = myDb.GetSqlStringCommand(sb.ToString());
            myDb.AddInParameter(cmd, "ShopTinID", DbType.AnsiString, shopTinID);
            ds = myDb.ExecuteDataSet(cmd);
            ds.DataSetName = "ShopTin";
            ds.Tables[0].TableName = "ShopTin";
            ds.Tables[1].TableName = "ShopTinGoods";
            ds.Tables[2].TableName = "ShopTinDetail";
            ds.Tables[3].TableName = "ShopTinSSGoods";
            ds.Tables[4].TableName = "ShopTinSSDetail";

            #region 增加货品详细信息
            //读取货品资料信息
            string sFields = Generic.GetOptions("BillPrintGoodsFields");
            // BillPrintGoodsFields is a column list inserted into the SELECT as text.
            // Goods.Goods_No is prepended unless the list already names Goods_No or uses *, so
            // "Goods_Name,Pattern" becomes "Goods.Goods_No,Goods_Name,Pattern". Only
            // ShopTinSSGoods is joined, giving one GoodsInfo row per SS line.
            if (!string.IsNullOrWhiteSpace(sFields))
            {
                if (sFields.IndexOf("Goods_No", StringComparison.OrdinalIgnoreCase) == -1 &&
                    sFields.IndexOf("*", StringComparison.OrdinalIgnoreCase) == -1)
                    sFields = "Goods.Goods_No," + sFields;
                sb.Length = 0;
                sb.AppendLine(string.Format(" SELECT {0} FROM Goods ", sFields));
                sb.AppendLine(" INNER JOIN ShopTinSSGoods b On Goods.Goods_No = b.Goods_No");
                sb.AppendLine(" WHERE b.ShopTinID = @ShopTinID");
                cmd = myDb.GetSqlStringCommand(sb.ToString());
                myDb.AddInParameter(cmd, "ShopTinID", DbType.AnsiString, shopTinID);
                DataTable dtGoodsInfo = myDb.ExecuteDataSet(cmd).Tables[0];
                dtGoodsInfo.TableName = "GoodsInfo";
                ds.Tables.Add(dtGoodsInfo.Copy());
            }

            #endregion
            return ds;
        }
        /// <summary>
        /// Returns the vertical-size print data, relating the header to both line tables through
        /// ShopTinID.
        /// </summary>
        public static DataSet GetPrintSizeVerticalDataByID(string shopTinID)
        {
            DataSet ds = SelectPrintSizeVerticalByID(shopTinID);

            //设置关系
            ds.Relations.Add("Main_Goods",
                ds.Tables["ShopTin"].Columns["ShopTinID"],
                ds.Tables["ShopTinGoodsDetail"].Columns["ShopTinID"]);
            ds.Relations.Add("Main_SSGoods",
                ds.Tables["ShopTin"].Columns["ShopTinID"],
                ds.Tables["ShopTinSSGoodsDetail"].Columns["ShopTinID"]);

            return ds;
        }
        /// <summary>
        /// 查询竖列尺码格式的表头和表身
        /// </summary>
        /// <param name="shopTinID">编号ID</param>
        /// <returns>返回结果集</returns>
        private static DataSet SelectPrintSizeVerticalByID(string shopTinID)
        {
            DataSet ds = null;
            StringBuilder sb = new StringBuilder();
            //读取系统最大尺码数
            int maxSizeCount = Generic.GetMaxSizeCount();
            Database myDb = DatabaseService.NewDatabase();
            using (DbConnection myConn = myDb.CreateConnection())
            {
                myConn.Open();

                #region 货品尺码格式
                sb.Length = 0;
                // With maxSizeCount 2, sizeColumns is ", ISNULL(C.S1,0) As S1, ISNULL(C.S2,0) As
                // S2", so empty sizes read as 0 in the staged rows.
                for (int i = 1; i <= maxSizeCount; i++)
                {
                    sb.AppendFormat(", ISNULL(C.S{0},0) As S{0}",
                        i);
                }
                string sizeColumns = sb.ToString();
                //货主表临时表
                string shopTinGoodsTable = DatabaseService.NewTempTableName();
                string shopTinGoodsTemp = DatabaseService.NewTempTableName();
                sb.Length = 0;
                // Each staged row joins a goods line with one of its detail rows. The line's own
                // Quantity is dropped, and Size and Quantity are later read from the converted
                // table instead.
                sb.AppendLine("SELECT B.*, C.ColorID, C.Long" + sizeColumns);
                sb.AppendLine("INTO " + shopTinGoodsTemp);
                sb.AppendLine("FROM ShopTinGoods B");
                sb.AppendLine("     INNER JOIN ShopTinDetail C ON B.ShopTinGoodsID = C.ShopTinGoodsID");
                sb.AppendLine("WHERE B.ShopTinID = @ShopTinID ");
                sb.AppendLine();
                sb.AppendLine("ALTER TABLE " + shopTinGoodsTemp + " DROP COLUMN Quantity ");
                DbCommand cmd = myDb.GetSqlStringCommand(sb.ToString());
                myDb.AddInParameter(cmd, "ShopTinID", DbType.AnsiString, shopTinID);
                cmd.Connection = myConn;
                cmd.ExecuteNonQuery();

                // GetColDataFromSize reads shopTinGoodsTemp and writes shopTinGoodsTable. The
                // later SELECTs read that table per Size and Quantity.
                Generic.GetColDataFromSize(myDb,myConn,shopTinGoodsTemp,shopTinGoodsTable);

                //处理暂存表，将数据中不存在的货品尺码去掉
                string shopTinGoodsResult = DatabaseService.NewTempTableName();
                sb.Length = 0;
                // The converted rows are copied into another table with an ORDER BY on line,
                // goods, color, Long and the size's DisplayIndex. The LEFT JOINs keep rows whose
                // size has no DictSize entry.
                sb.AppendLine("SELECT A.* INTO [" + shopTinGoodsResult + "] FROM [" + shopTinGoodsTable + "] A");
                sb.AppendLine("LEFT JOIN Goods G ON G.Goods_no = A.Goods_No");
                sb.AppendLine("LEFT JOIN DictSize B ON B.Size_Class = G.Size_class AND A.Size = B.Size");
                sb.AppendLine("ORDER BY A.ShopTinGoodsID, A.Goods_No, A.ColorID, A.Long, B.DisplayIndex");
                cmd = myDb.GetSqlStringCommand(sb.ToString());
                cmd.Connection = myConn;
                cmd.ExecuteNonQuery();

                // From here on, shopTinGoodsTable names the copied table.
                shopTinGoodsTable = shopTinGoodsResult;

                #endregion

                #region 尺码货品格式
                //货主表临时表
                string shopTinSSGoodsTable = DatabaseService.NewTempTableName();
                //明细临时表
                string shopTinSSDetailTable = DatabaseService.NewTempTableName();
                sb.Length = 0;
                sb.AppendLine("SELECT B.*, C.ColorID, C.Long" + sizeColumns);
                sb.AppendLine("INTO " + shopTinSSDetailTable);
                sb.AppendLine("FROM ShopTinSSGoods B");
                sb.AppendLine("     INNER JOIN ShopTinSSDetail C ON B.ShopTinSSGoodsID = C.ShopTinSSGoodsID");
                sb.AppendLine("WHERE B.ShopTinID = @ShopTinID ");
                sb.AppendLine();
                sb.AppendLine("ALTER TABLE " + shopTinSSDetailTable + " DROP COLUMN Quantity ");
                cmd = myDb.GetSqlStringCommand(sb.ToString());
                myDb.AddInParameter(cmd, "ShopTinID", DbType.AnsiString, shopTinID);
                cmd.Connection = myConn;
                cmd.ExecuteNonQuery();

                //调用计算过数量后的服务
                Generic.GetColDataFromSize(myDb,myConn,shopTinSSDetailTable,shopTinSSGoodsTable);

                //处理暂存表，将数据中不存在的货品尺码去掉
                string shopTinSSGoodsResult = DatabaseService.NewTempTableName();
                sb.Length = 0;
                sb.AppendLine("SELECT A.* INTO [" + shopTinSSGoodsResult + "] FROM [" + shopTinSSGoodsTable + "] A");
                sb.AppendLine("LEFT JOIN Goods G ON G.Goods_no = A.Goods_No");
                sb.AppendLine("LEFT JOIN DictSize B ON B.Size_Class = G.Size_class AND A.Size = B.Size");
                sb.AppendLine("ORDER BY A.ShopTinSSGoodsID, A.Goods_No, A.ColorID, A.Long, B.DisplayIndex");
                cmd = myDb.GetSqlStringCommand(sb.ToString());
                cmd.Connection = myConn;
                cmd.ExecuteNonQuery();

                shopTinSSGoodsTable = shopTinSSGoodsResult;

                #endregion

                #region 给SSGoods表健一个自增字段，为了绑定
                // RowID gives each SS row a unique key. The Goods_Info relation below uses it as
                // the parent column, and a goods number alone can repeat across rows.
                cmd = myDb.GetSqlStringCommand(string.Format("ALTER TABLE [{0}] ADD RowID INT IDENTITY(1,1) ",shopTinSSGoodsTable));
                cmd.Connection = myConn;
                cmd.ExecuteNonQuery();
                #endregion

                #region 单据数据

                sb.Length = 0;
                sb.AppendLine("SELECT a.*, ct.Abbrev AS TinShopAbv, ct.Customer_Na AS TinShopName,tos.Abbrev AS TOutShopAbv,");
                sb.AppendLine("       tos.Customer_Na AS TOutShopName, w.Warehouse_Na, ro.UserName AS OperatorName, ");
                sb.AppendLine("        rp.UserName AS PostUserName, BM.Name As BuisnessManName  ");
                sb.AppendLine("FROM ShopTin a ");
                sb.AppendLine("     INNER JOIN Customer ct ON ct.Customer_ID = a.TinShop");
                sb.AppendLine("     LEFT  JOIN Customer tos ON tos.Customer_ID = a.TOutShop");
                sb.AppendLine("     LEFT  JOIN Warehouse w ON w.Warehouse_No = a.FmWarehouse_No");
                sb.AppendLine("     LEFT  JOIN [Right] ro ON ro.UserNo = a.Operator");
                sb.AppendLine("     LEFT  JOIN [Right] rp ON rp.UserNo = a.PostUser");
                sb.AppendLine("     LEFT  JOIN [BuisnessMan] BM ON A.BuisnessManID = BM.BuisnessManID");
                sb.AppendLine("WHERE a.ShopTinID = @ShopTinID");

                sb.AppendLine();
                sb.AppendLine("SELECT B.*, G.Goods_Name, G.UnitPrice AS DpPrice, G.Pattern, G.Item, vdp.DpPriceByBatch, vdp.DpPriceByRetail, G.Size_Class, GS.FieldName, GC.Color  ");
                // DpAmount is the per-size Quantity of each vertical row times the goods' list
                // price.
                sb.AppendLine("      ,ISNULL(b.Quantity,0) * ISNULL(g.UnitPrice,0) AS DpAmount ");
                sb.AppendLine("FROM " + shopTinGoodsTable + " B");
                sb.AppendLine("     INNER JOIN ShopTin A ON A.ShopTinID = B.ShopTinID");
                sb.AppendLine("     INNER JOIN Goods G ON G.Goods_No = B.Goods_No");
                sb.AppendLine("     LEFT  JOIN vGoodsSize GS ON GS.Goods_No = B.Goods_No AND GS.Size = B.Size");
                sb.AppendLine("     LEFT  JOIN vGoodsColor GC ON GC.Goods_No = B.Goods_No AND GC.ColorID = B.ColorID");
                sb.AppendLine("     LEFT  JOIN vGoodsDpPrice vdp ON vdp.Goods_No = B.Goods_No AND vdp.Customer_ID = A.TinShop");
                sb.AppendLine("WHERE B.ShopTinID = @ShopTinID ");

                sb.AppendLine();
                sb.AppendLine("SELECT B.*, G.Goods_Name, G.UnitPrice AS DpPrice, G.Pattern, G.Item, vdp.DpPriceByBatch, vdp.DpPriceByRetail, G.Size_Class, GS.FieldName, GC.Color  ");
                sb.AppendLine("FROM " + shopTinSSGoodsTable + " B");
                sb.AppendLine("     INNER JOIN ShopTin A ON A.ShopTinID = B.ShopTinID");
                sb.AppendLine("     INNER JOIN Goods G ON G.Goods_No = B.Goods_No");
                sb.AppendLine("     LEFT  JOIN vGoodsSize GS ON GS.Goods_No = B.Goods_No AND GS.Size = B.Size");
                sb.AppendLine("     LEFT  JOIN vGoodsColor GC ON GC.Goods_No = B.Goods_No AND GC.ColorID = B.ColorID");
                sb.AppendLine("     LEFT  JOIN vGoodsDpPrice vdp ON vdp.Goods_No = B.Goods_No AND vdp.Customer_ID = A.TinShop");
                sb.AppendLine("WHERE B.ShopTinID = @ShopTinID ");

                cmd = myDb.GetSqlStringCommand(sb.ToString());
                myDb.AddInParameter(cmd, "ShopTinID", DbType.AnsiString, shopTinID);
                cmd.Connection = myConn;
                ds = myDb.ExecuteDataSet(cmd);
                ds.DataSetName = "ShopTin";
                ds.Tables[0].TableName = "ShopTin";
                ds.Tables[1].TableName = "ShopTinGoodsDetail";
                ds.Tables[2].TableName = "ShopTinSSGoodsDetail";
                #endregion

                #region 增加货品详细信息
                //读取货品资料信息
                string sFields = Generic.GetOptions("BillPrintGoodsFields");
                if (!string.IsNullOrWhiteSpace(sFields))
                {
                    if (sFields.IndexOf("Goods_No", StringComparison.OrdinalIgnoreCase) == -1 &&
                        sFields.IndexOf("*", StringComparison.OrdinalIgnoreCase) == -1)
                        sFields = "Goods.Goods_No," + sFields;
                    sb.Length = 0;
                    // GoodsInfo rows are read through the same SS table and carry its RowID, so
                    // each row has exactly one parent for the Goods_Info relation.
                    sb.AppendLine(string.Format(" SELECT b.RowID, {0} FROM Goods ", sFields));
                    sb.AppendFormat("   INNER JOIN {0} b On Goods.Goods_No = b.Goods_No \n", shopTinSSGoodsTable);
                    sb.AppendLine(" WHERE b.ShopTinID = @ShopTinID");
                    cmd = myDb.GetSqlStringCommand(sb.ToString());
                    myDb.AddInParameter(cmd, "ShopTinID", DbType.AnsiString, shopTinID);
                    DataTable dtGoodsInfo = myDb.ExecuteDataSet(cmd).Tables[0];
                    dtGoodsInfo.TableName = "GoodsInfo";
                    ds.Tables.Add(dtGoodsInfo.Copy());

                    ds.Relations.Add("Goods_Info",
                        ds.Tables["ShopTinSSGoodsDetail"].Columns["RowID"],
                        ds.Tables["GoodsInfo"].Columns["RowID"]);
                }

                #endregion

                //所有的客户编码打印时都可以获取已设置的客户信息
                //收货方信息
                Generic.GetBillPrintCustomerInfoByOption(ds, myDb, "ShopTin", "ShopTinID", shopTinID, "TinShop", "InCustomerInfo");
                //发货方信息
                Generic.GetBillPrintCustomerInfoByOption(ds, myDb, "ShopTin", "ShopTinID", shopTinID, "ToutShop", "OutCustomerInfo");
            }
            return ds;
        }
        #endregion

        #region 记账
        /// <summary>
        /// Sets the JiZhang flag, operator and server time on one bill in its own transaction. An
        /// unknown shopTinID updates no row and raises no error.
        /// </summary>
        public static void JiZhang(string shopTinID, string userNo)
        {
            // bIsOpenTrans is true only between BeginTransaction and Commit, so the catch rolls
            // back only a transaction that has not been committed.
            bool bIsOpenTrans = false;
            DbTransaction myTrans = null;
            StringBuilder sb = new StringBuilder();
            sb.Length = 0;
            sb.AppendLine(" UPDATE ShopTin");
            sb.AppendLine(" SET JiZhang = 1, JiZhangOperator = @UserNo, JiZhangDate = GETDATE()");
            sb.AppendLine(" WHERE ShopTinID = @ShopTinID");
            Database myDb = DatabaseService.NewDatabase();
            using (DbConnection myConn = myDb.CreateConnection())
            {
                myConn.Open();
                try
                {
                    myTrans =  myConn.BeginTransaction();
                    bIsOpenTrans = true;
                    DbCommand cmd = myDb.GetSqlStringCommand(sb.ToString());
                    cmd.Connection = myConn;
                    cmd.Transaction = myTrans;
                    myDb.AddInParameter(cmd, "ShopTinID", DbType.AnsiString, shopTinID);
                    myDb.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                    cmd.ExecuteNonQuery();
                    myTrans.Commit();
                    bIsOpenTrans = false;
                }
                catch (Exception ee)
                {
                    if (myTrans != null)
                    {
                        if (bIsOpenTrans) myTrans.Rollback();
                    }
                    throw ee;
                }
            }
        }
        /// <summary>
        /// 检查调出单是否已经存在某货品的某颜色，某长度，某尺码的调出数量
        /// </summary>
        /// <param name="shopTOutId">ID</param>
        /// <param name="goods_no">货品编号</param>
        /// <param name="colorId">颜色编号</param>
        /// <param name="slong">长度</param>
        /// <param name="sizeFieldName">尺码对应的列名</param>
        /// <returns>如果已经存在返回true,否则返回false。</returns>
        public static bool ShopTOutExistGoodsColorLongSize(string shopTOutId, string goods_no, string colorId, string slong, string sizeFieldName)
        {
            StringBuilder sb = new StringBuilder();
            Database myDb = DatabaseService.NewDatabase();
            sb.Length = 0;
            sb.AppendLine(" SELECT COUNT(1)");
            sb.AppendLine(" FROM ShopTOut A ");
            sb.AppendLine("      INNER JOIN ShopTOutGoods B ON A.ShopTOutID = B.ShopTOutID ");
            sb.AppendLine("      INNER JOIN ShopTOutDetail C ON B.ShopTOutGoodsID = C.ShopTOutGoodsID ");
            sb.AppendLine(" WHERE A.ShopTOutID = @ShopTOutID");
            sb.AppendLine("   AND B.Goods_No = @Goods_No");
            sb.AppendLine("   AND C.ColorID = @ColorID");
            sb.AppendLine("   AND C.Long = @Long");
            // The size column name cannot be a parameter, so it is bracket-quoted with any ]
            // doubled: "S3" becomes [S3]. A null name becomes [], which the server rejects.
            sb.AppendFormat("   AND ISNULL(C.[{0}],0) <> 0 ", (sizeFieldName ?? string.Empty).Replace("]", "]]"));
            DbCommand cmd = myDb.GetSqlStringCommand(sb.ToString());
            myDb.AddInParameter(cmd, "ShopTOutID", DbType.AnsiString, shopTOutId);
            myDb.AddInParameter(cmd, "Goods_No", DbType.AnsiString, goods_no);
            myDb.AddInParameter(cmd, "ColorID", DbType.AnsiString, colorId);
            myDb.AddInParameter(cmd, "Long", DbType.AnsiString, slong);
            // Returns true when at least one detail row with that goods, color and Long has a
            // nonzero value in the given size column. NULL counts as 0.
            return DataConvert.ToInt(myDb.ExecuteScalar(cmd)) > 0;
        }


        /// <summary>
        /// 检查调出单是否已经存在某货品（不考虑尺码）
        /// </summary>
        /// <param name="shopTOutId">ID</param>
        /// <param name="goods_no">货品编号</param>
        /// <returns>如果已经存在返回true,否则返回false。</returns>

        public static bool ShopTOutExistGoods(string shopTOutId, string goods_no)
        {
            StringBuilder sb = new StringBuilder();
            Database myDb = DatabaseService.NewDatabase();
            sb.Length = 0;
            sb.AppendLine(" SELECT COUNT(1)");
            sb.AppendLine(" FROM ShopTOut A ");
            sb.AppendLine("      INNER JOIN ShopTOutGoods B ON A.ShopTOutID = B.ShopTOutID ");
            sb.AppendLine(" WHERE A.ShopTOutID = @ShopTOutID");
            sb.AppendLine("   AND B.Goods_No = @Goods_No");
            DbCommand cmd = myDb.GetSqlStringCommand(sb.ToString());
            myDb.AddInParameter(cmd, "ShopTOutID", DbType.AnsiString, shopTOutId);
            myDb.AddInParameter(cmd, "Goods_No", DbType.AnsiString, goods_no);
            // Counts the ShopTOut bill's goods lines with that goods number, ignoring color, Long
            // and sizes.
            return DataConvert.ToInt(myDb.ExecuteScalar(cmd)) > 0;
        }
        #endregion


        #region 商品标签

        /// <summary>
        /// 获取商品标签明细数据
        /// </summary>
        /// <param name="id">单据ID</param>
        /// <returns></returns>
        public static DataSet SelectGoodsLabelDataByID(string id)
        {
            DataSet ds = null;
            StringBuilder sb = new StringBuilder();
            int maxSizeCount = Generic.GetMaxSizeCount();
            Database myDb = DatabaseService.NewDatabase();
            using (DbConnection myConn = myDb.CreateConnection())
            {
                //打开数据库连接
                myConn.Open();

                //SIZE纵列格式表
                string shopTinSizeVerticalTable = Generic.GetBillSizeVerticalTable(myDb, myConn, null, "ShopTin", "ShopTinSSGoods", "ShopTinSSDetail", "ShopTinID", "ShopTinSSGoodsID", id, maxSizeCount);
                // The vertical table holds the bill's SS quantities as one row per goods, color,
                // Long and size, while goodsLabelDetail holds the labels recorded for the bill.
                // Both are built with a null transaction.
                string goodsLabelDetail = GoodsLabel.GetBillGoodsLabelDetail(myDb, myConn, null, GoodsLabel.GetGoodsLabelBillName(GoodsLabel.GoodsLabelBill.ShopTin), id);

                sb.Length = 0;
                // Label rows are added with negated quantity, so the per-key sum leaves the
                // quantity not yet covered by labels. A bill quantity of 5 with three labels of 1
                // each leaves 2.
                sb.AppendLine(" INSERT INTO [" + shopTinSizeVerticalTable + "]( Goods_No, ColorID, Long, Size, Quantity )");
                sb.AppendLine(" SELECT Goods_No, ColorID, Long, Size, -1 * ISNULL(Quantity,0)");
                sb.AppendLine(" FROM [" + goodsLabelDetail + "]");
                DbCommand cmd = myDb.GetSqlStringCommand(sb.ToString());
                cmd.Connection = myConn;
                cmd.ExecuteNonQuery();

                sb.Length = 0;
                sb.AppendLine(" INSERT INTO [" + goodsLabelDetail + "]( LabelNo, ScanTime, Goods_No, ColorID, Long, Size, Quantity )");
                // Only positive remainders are added back as label rows with an empty LabelNo and
                // NULL ScanTime. Sizes where labels match or exceed the bill add nothing.
                sb.AppendLine(" SELECT '' As LabelNo, NULL, Goods_No, ColorID, Long, Size, SUM(Quantity) As Quantity");
                sb.AppendLine(" FROM [" + shopTinSizeVerticalTable + "]");
                sb.AppendLine(" GROUP BY Goods_No, ColorID, Long, Size");
                sb.AppendLine(" HAVING SUM(Quantity) > 0");
                cmd = myDb.GetSqlStringCommand(sb.ToString());
                cmd.Connection = myConn;
                cmd.ExecuteNonQuery();

                sb.Length = 0;
                // Price columns are added to the label table so the final SELECT can return them
                // with each row.
                sb.AppendLine(" ALTER TABLE [" + goodsLabelDetail + "] ADD DpPrice Numeric(18,4) NULL");
                sb.AppendLine(" ALTER TABLE [" + goodsLabelDetail + "] ADD UnitPrice Numeric(18,4) NULL");
                sb.AppendLine(" ALTER TABLE [" + goodsLabelDetail + "] ADD BalancePrice Numeric(18,4) NULL");
                sb.AppendLine(" ALTER TABLE [" + goodsLabelDetail + "] ADD OutPrice Numeric(18,4) NULL");
                cmd = myDb.GetSqlStringCommand(sb.ToString());
                cmd.Connection = myConn;
                cmd.ExecuteNonQuery();

                sb.Length = 0;
                // DpPrice comes from Goods, and the other prices from this bill's SS line with the
                // same goods number. Rows whose goods has no SS line in this bill keep NULL
                // prices, because the WHERE on B.ShopTinID excludes them from the update.
                sb.AppendLine(" UPDATE A SET UnitPrice = ISNULL(B.UnitPrice,0), DpPrice = ISNULL(G.UnitPrice,0)");
                sb.AppendLine("        , BalancePrice = ISNULL(B.BalancePrice,0), OutPrice = ISNULL(B.OutPrice,0) ");
                sb.AppendLine(" FROM [" + goodsLabelDetail + "] A");
                sb.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("      LEFT JOIN ShopTinSSGoods B ON A.Goods_No = B.Goods_No");
                sb.AppendLine(" WHERE B.ShopTinID = @ShopTinID");
                cmd = myDb.GetSqlStringCommand(sb.ToString());
                myDb.AddInParameter(cmd, "@ShopTinID", DbType.AnsiString, id);
                cmd.Connection = myConn;
                cmd.ExecuteNonQuery();


                sb.Length = 0;
                // The result lists scanned labels and unlabeled remainders together. The LEFT
                // JOINs keep a row even when its name, color or size lookup finds nothing.
                sb.AppendLine(" SELECT A.LabelNo, A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long, A.Size, GS.FieldName, A.Quantity,");
                sb.AppendLine("        A.DpPrice, A.UnitPrice, A.BalancePrice, A.OutPrice, A.ScanTime ");
                sb.AppendLine(" FROM [" + goodsLabelDetail + "] A");
                sb.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("      LEFT JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
                sb.AppendLine("      LEFT JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No AND A.Size = GS.Size");
                cmd = myDb.GetSqlStringCommand(sb.ToString());
                cmd.Connection = myConn;
                ds = myDb.ExecuteDataSet(cmd);
                ds.Tables[0].TableName = "GoodsLabel";
            }
            return ds;
        }

        #endregion
    }
}
