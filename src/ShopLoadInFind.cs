/*
 * Builds a report of channel transfer-in bills (ShopTin) from the filters in QueryCondition. Query
 * first collects one row per matching bill into a scratch table with zeroed placeholder columns.
 * It then fills those columns with a chain of UPDATE statements: print status, stock status,
 * received quantity and amounts, original quantity, and the difference between the two quantities.
 * It can then drop rows without a difference. Finally it copies the rows, with display headers and
 * optional price columns, into the report table kept for this ID. The statements run in this order
 * because each one reads values that earlier ones wrote.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Report.Server;
using Torvoza.Common;
using Torvoza.Eip.DAL.Controls;
using Torvoza.Common.Dal;
using Torvoza.Eip.DAL;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 渠道调拨查找类
    /// </summary>
    public class ShopLoadInFind : ReportBase
    {
        /// <summary>
        /// Returns null for every user number, so this report supplies no output item data set.
        /// </summary>
        public override DataSet GetOutputItem(string userNo)
        {
            return null;
        }
        /// <summary>
        /// Returns the result that GetResultData builds from the number of rows written to the
        /// report table. Filters reach the SQL through QueryManager and through the selection
        /// tables read below.
        /// </summary>
        public override DataSet Query()
        {            
            Database database = DatabaseService.NewDatabase();
            StringBuilder sqlBuilder = new StringBuilder();

            // The scratch table made by the first statement is read and changed by every later
            // statement. All of them therefore share this one open connection, which is disposed
            // on return.
            using (DbConnection connection = database.CreateConnection())
            {
                connection.Open();
                QueryManager queryManager = new QueryManager(QueryCondition) { Database = database };
                // Clears any data stored earlier for this report ID before a new result is
                // written.
                ReportHelper.DropReportData(ID);

                string tempTableName = DatabaseService.NewTempTableName();
                // Each helper returns the name of a table of selected keys, or an empty string
                // when nothing limits that field; an empty name adds no filter further down. The
                // second call reads the selection for the sending shop.
                string tinShopIdTable = Customer.GetCustomerTable(database, connection, QueryCondition, false);
                string toutShopIdTable = Customer.GetCustomerTable(database, connection, QueryCondition, "outcustomer", false);
                string goodsNoTable = Goods.GetGoodsTable(database, connection, QueryCondition, false);
                // IsPrint is read as text so that a blank value can mean no print filter, which is
                // different from false.
                string isPrint = queryManager.GetDataByID("IsPrint");

                #region 添加查询参数
                // Each call ties a query field to a column, and GetConditionSQL later turns these
                // into AND clauses with parameters. The aliases used here (A, B, RO, RP) must
                // match the joins in the SELECT below, so a join cannot be removed while a
                // condition still refers to it.
                queryManager.AddSQLCondition("ShopTinID", "A.ShopTinID", DbType.AnsiString);
                queryManager.AddSQLCondition("Manual_ID", "A.Manual_ID", DbType.AnsiString);
                queryManager.AddSQLCondition("ShopToutID", "A.ShopToutID", DbType.AnsiString);

                queryManager.AddSQLCondition("Operator", "A.Operator", DbType.AnsiString);
                queryManager.AddSQLCondition("OperatorName", "RO.UserName", DbType.AnsiString);
                queryManager.AddSQLCondition("PostUser", "A.PostUser", DbType.AnsiString);
                queryManager.AddSQLCondition("PostUserName", "RP.UserName", DbType.AnsiString);
                queryManager.AddSQLCondition("Type", "A.Type", DbType.AnsiString);

                queryManager.AddSQLCondition("BillDateBegin", "A.Tin_Date", DbType.DateTime);
                queryManager.AddSQLCondition("BillDateEnd", "A.Tin_Date", DbType.DateTime);
                queryManager.AddSQLCondition("PostedDateBegin", "A.PostedDate", DbType.DateTime);
                queryManager.AddSQLCondition("PostedDateEnd", "A.PostedDate", DbType.DateTime);
                queryManager.AddSQLCondition("Posted", "A.Posted", DbType.Boolean);

                queryManager.AddSQLCondition("TinShop", "A.TinShop", DbType.AnsiString);
                queryManager.AddSQLCondition("ToutShop", "A.ToutShop", DbType.AnsiString);

                queryManager.AddSQLCondition("Goods_No", "B.Goods_No", DbType.AnsiString);
                #endregion

                // The configured quantity type is spliced into each CAST, so the scratch table's
                // quantity columns take that type.
                string strQuantityFieldType = Commons.GetQuantityFieldType();
                sqlBuilder.Clear();
                // SELECT INTO creates the scratch table from these expressions. Each CAST(0 AS
                // ...) both reserves a column for a later UPDATE and fixes its type. The join to
                // ShopTinGoods gives one row per goods line, and DISTINCT folds these back to one
                // row per bill, since every selected value comes from the bill header or its
                // lookups.
                sqlBuilder.AppendLine("SELECT DISTINCT A.ShopToutID,A.ShopTinID, A.Tin_Date, A.Manual_ID, A.Posted, A.TinShop, CT.Abbrev AS TinShopAbv, ");
                sqlBuilder.AppendLine(" A.ToutShop, TOS.Abbrev AS ToutShopAbv, A.FmWarehouse_No, W.Warehouse_Na AS FmWarehouse_Na,");
                sqlBuilder.AppendLine(" A.BuisnessManID, BM.Name AS BuisnessManName, CAST(0 AS BIT) AS PrintStatus,");
                sqlBuilder.AppendLine(" CAST(0 AS Numeric(18,2)) As Amount, CAST(0 AS " + strQuantityFieldType + ") AS OriginalQuantity, CAST(0 AS " + strQuantityFieldType + ") AS Quantity,");
                sqlBuilder.AppendLine(" CAST(0 AS BIT) As IsReceive, CAST(0 AS BIT) As IsInStock, CAST(0 AS " + strQuantityFieldType + ") AS ChangeQuantity,");
                sqlBuilder.AppendLine(" CAST(0 AS Numeric(18,2)) As DpAmount, CAST(0 AS Numeric(18,2)) As BalanceAmount,");
                sqlBuilder.AppendLine(" ISNULL(A.JiZhang,0) JiZhang, A.JiZhangOperator, A.JiZhangDate, A.Input_Date, A.PostedDate,");
                sqlBuilder.AppendLine(" A.Operator, RO.UserName As OperatorName, A.PostUser, RP.UserName As PostUserName,");
                sqlBuilder.AppendLine(" CAST(A.Remark AS VARCHAR(200)) AS Remark");
                sqlBuilder.AppendLine("INTO " + tempTableName);
                sqlBuilder.AppendLine("FROM ShopTin A");
                sqlBuilder.AppendLine("     INNER JOIN [ShopTinGoods] B ON A.ShopTinID = B.ShopTinID");
                sqlBuilder.AppendLine("     INNER JOIN [Customer] CT ON CT.Customer_ID = A.TinShop");
                sqlBuilder.AppendLine("     LEFT JOIN [Customer] TOS ON TOS.Customer_ID = A.ToutShop");
                sqlBuilder.AppendLine("     LEFT JOIN [Warehouse] W ON W.Warehouse_No = A.FmWarehouse_No");
                sqlBuilder.AppendLine("     LEFT JOIN [RIGHT] RO ON RO.UserNO = A.Operator");
                sqlBuilder.AppendLine("     LEFT JOIN [RIGHT] RP ON RP.UserNO = A.PostUser");
                sqlBuilder.AppendLine("     LEFT JOIN [BuisnessMan] BM ON A.BuisnessManID = BM.BuisnessManID");
                // WHERE 1 = 1 lets every following filter start with AND, whether or not any
                // filter is added.
                sqlBuilder.AppendLine(" WHERE 1 = 1 ");
                // A blank IsPrint adds no filter. True keeps only bills that have a CMoveIn row in
                // BillPrint, and false keeps only bills without one.
                if (!string.IsNullOrWhiteSpace(isPrint))
                    if (ConvertService.ConvertToBool(isPrint))
                        sqlBuilder.AppendLine("     AND EXISTS( SELECT 1 FROM BillPrint WHERE BillType = 'CMoveIn' AND BillNo = A.ShopTinID )");
                    else
                        sqlBuilder.AppendLine("     AND NOT EXISTS( SELECT 1 FROM BillPrint WHERE BillType = 'CMoveIn' AND BillNo = A.ShopTinID )");
                if (!string.IsNullOrEmpty(toutShopIdTable))
                    sqlBuilder.AppendLine("     AND EXISTS (SELECT 1 FROM [" + toutShopIdTable + "] WHERE Customer_ID = A.ToutShop)");
                if (!string.IsNullOrEmpty(tinShopIdTable))
                    sqlBuilder.AppendLine("     AND EXISTS (SELECT 1 FROM [" + tinShopIdTable + "] WHERE Customer_ID = A.TinShop)");
                if (!string.IsNullOrEmpty(goodsNoTable))
                    sqlBuilder.AppendLine("     AND EXISTS (SELECT 1 FROM [" + goodsNoTable + "] WHERE Goods_No = B.Goods_No)");
                // The QueryManager conditions go last. queryManager is passed to ExecuteCommand so
                // that its parameter values go with this statement; the later statements take no
                // parameters.
                sqlBuilder.AppendLine(queryManager.GetConditionSQL());
                DatabaseHelper.ExecuteCommand(database, connection, sqlBuilder.ToString(), queryManager);

                sqlBuilder.Length = 0;
                // Marks as printed every bill that has a CMoveIn entry in BillPrint; all other
                // bills keep the 0 placeholder.
                sqlBuilder.AppendLine(" UPDATE A SET PrintStatus = 1");
                sqlBuilder.AppendLine(" FROM [" + tempTableName + "] A");
                sqlBuilder.AppendLine(" WHERE EXISTS( SELECT 1 FROM BillPrint ");
                sqlBuilder.AppendLine("               WHERE BillType = 'CMoveIn' AND A.ShopTInID = BillNo )");
                DatabaseHelper.ExecuteCommand(database, connection, sqlBuilder.ToString());

                sqlBuilder.Length = 0;
                // IsInStock becomes 1 when the bill's Posted flag in ShopTin is 1; a null flag
                // counts as 0.
                sqlBuilder.AppendLine(" UPDATE [" + tempTableName + "] SET IsInStock = CASE WHEN ISNULL(B.Posted,0) = 1 THEN 1 ELSE 0 END ");
                sqlBuilder.AppendLine(" FROM [" + tempTableName + "] A INNER JOIN  ShopTin B ON A.ShopTInID = B.ShopTInID");
                sqlBuilder.AppendLine(" WHERE 1 = 1 ");
                DatabaseHelper.ExecuteCommand(database, connection, sqlBuilder.ToString());

                // A nonzero IsSearchByGoods, together with a goods selection, limits the totals
                // below to the selected goods instead of all lines of each bill.
                int isSearchByGoods = ConvertService.ConvertToInt(queryManager.GetDataByID("IsSearchByGoods"));
                sqlBuilder.Length = 0;
                // Sums the ShopTinSSGoods lines of each bill. Example: lines of 3 at unit price 10
                // and 2 at unit price 5 give Quantity 5 and Amount 40. DpAmount prices each line
                // at the receiving shop's tag price from vGoodsDpPrice, counted as 0 when no price
                // row matches. Bills with no such lines are skipped by the INNER JOIN and keep
                // their zero placeholders.
                sqlBuilder.AppendLine(" UPDATE A SET Quantity = ISNULL(B.Quantity,0), Amount = ISNULL(B.Amount,0), DpAmount = ISNULL(B.DpAmount,0), BalanceAmount = ISNULL(B.BalanceAmount,0)");
                sqlBuilder.AppendLine(" FROM [" + tempTableName + "] A");
                sqlBuilder.AppendLine("    INNER JOIN (");
                sqlBuilder.AppendLine("        SELECT A.ShopTinID, SUM(ISNULL(A.Quantity,0)) As Quantity,");
                sqlBuilder.AppendLine("               SUM(ISNULL(A.Quantity,0) * ISNULL(A.UnitPrice,0) ) As Amount,");
                sqlBuilder.AppendLine("               SUM(ISNULL(A.Quantity,0) * ISNULL(C.DpPriceByRetail,0) ) As DpAmount,");
                sqlBuilder.AppendLine("               SUM(ISNULL(A.Quantity,0) * ISNULL(A.BalancePrice,0) ) As BalanceAmount");
                sqlBuilder.AppendLine("        FROM [ShopTinSSGoods] A ");
                sqlBuilder.AppendLine("             INNER JOIN ShopTin B ON A.ShopTinID = B.ShopTinID");
                sqlBuilder.AppendLine("             LEFT  JOIN vGoodsDpPrice C ON A.Goods_No = C.Goods_No AND B.TinShop = C.Customer_ID");
                sqlBuilder.AppendLine("        WHERE EXISTS( SELECT 1 FROM " + tempTableName + " WHERE A.ShopTinID = ShopTinID )");
                if (isSearchByGoods != 0 && !string.IsNullOrWhiteSpace(goodsNoTable))
                    sqlBuilder.AppendLine("     AND EXISTS (SELECT 1 FROM [" + goodsNoTable + "] WHERE Goods_No = A.Goods_No)");
                sqlBuilder.AppendLine("        GROUP BY A.ShopTinID");
                sqlBuilder.AppendLine("    ) B ON A.ShopTinID = B.ShopTinID");
                DatabaseHelper.ExecuteCommand(database, connection, sqlBuilder.ToString());

                sqlBuilder.Length = 0;
                // OriginalQuantity sums the ShopTinGoods lines of each bill, and IsReceive is 1
                // when that sum is not zero. SUM skips null quantities, and a sum over only nulls
                // becomes 0 through ISNULL.
                sqlBuilder.AppendLine(" UPDATE A SET OriginalQuantity = ISNULL(B.Quantity,0), IsReceive = (CASE WHEN ISNULL(B.Quantity,0)<>0 THEN 1 ELSE 0 END) ");
                sqlBuilder.AppendLine(" FROM [" + tempTableName + "] A");
                sqlBuilder.AppendLine("    INNER JOIN (");
                sqlBuilder.AppendLine("        SELECT A.ShopTinID, SUM(B.Quantity) AS Quantity ");
                sqlBuilder.AppendLine("        FROM ShopTin A ");
                sqlBuilder.AppendLine("        INNER JOIN [ShopTinGoods] B ON A.ShopTinID = B.ShopTinID");
                sqlBuilder.AppendLine("        WHERE EXISTS( SELECT 1 FROM [" + tempTableName + "] WHERE A.ShopTinID = ShopTinID )");
                if (isSearchByGoods != 0 && !string.IsNullOrWhiteSpace(goodsNoTable))
                    sqlBuilder.AppendLine("     AND EXISTS (SELECT 1 FROM [" + goodsNoTable + "] WHERE Goods_No = B.Goods_No)");
                sqlBuilder.AppendLine("        GROUP BY A.ShopTinID");
                sqlBuilder.AppendLine("    ) B ON A.ShopTinID = B.ShopTinID");
                DatabaseHelper.ExecuteCommand(database, connection, sqlBuilder.ToString());

                // The difference is the original quantity minus the received quantity, set to 0
                // when the original is 0. Example: original 10 and quantity 8 give 2; original 0
                // and quantity 5 give 0.
                string sql = string.Format("UPDATE [{0}] SET ChangeQuantity = CASE WHEN ISNULL(OriginalQuantity,0)=0 THEN 0 ELSE ISNULL(OriginalQuantity,0) - ISNULL(Quantity,0) END", tempTableName);
                DatabaseHelper.ExecuteCommand(database, connection, sql);

                #region 添加是否显示差异单(后置)
                // This must run after the ChangeQuantity update. When IsOnlyShowChange equals 1,
                // bills whose difference is 0 are removed before the final copy.
                if (ConvertService.ConvertToInt(queryManager.GetDataByID("IsOnlyShowChange")) == 1)
                {
                    sql = string.Format("DELETE FROM [{0}] WHERE ISNULL(ChangeQuantity,0) = 0 ", tempTableName);
                    DatabaseHelper.ExecuteCommand(database, connection, sql);
                }                
                #endregion

                sqlBuilder.Length = 0;
                // IDENTITY in SELECT INTO gives each copied row a RowNumber starting at 1. ORDER
                // BY sorts the rows by newest date first, then by bill number.
                sqlBuilder.AppendLine("SELECT IDENTITY(INT, 1, 1) AS RowNumber, ShopTinID AS [单号], Manual_ID AS [手工单号], Tin_Date AS [日期], ShopToutID AS [渠道调出单号]");
                sqlBuilder.AppendLine(", rtrim(ToutShop) AS [调出渠道编号], ToutShopAbv AS [调出渠道简称], rtrim(TinShop) AS [调入渠道编号]");
                sqlBuilder.AppendLine(", TinShopAbv AS [调入渠道简称], BuisnessManID AS [营业员编号], BuisnessManName AS [营业员名称], Quantity AS [数量]");
                // Each amount column appears only when the current user holds the matching right,
                // so the report table's columns can differ from user to user.
                if(Right.IsHaveRight(base.UserNo, "ShowDpPrice"))
                    sqlBuilder.AppendLine(", DpAmount AS [吊牌额]");
                if (Right.IsHaveRight(base.UserNo, "ShopLoadInShowRetailPrice"))
                    sqlBuilder.AppendLine("     , Amount AS [零售额]");
                if (Right.IsHaveRight(base.UserNo, "ShopLoadInShowBalancePrice"))
                    sqlBuilder.AppendLine("     , BalanceAmount AS [结算额]");
                sqlBuilder.AppendLine("     , OriginalQuantity AS [业务状态#原单数], ChangeQuantity AS [业务状态#差异数]");
                sqlBuilder.AppendLine("     , JiZhang AS [记账状态#记账], JiZhangOperator AS [记账状态#记账人], JiZhangDate AS [记账状态#记账日期]");
                sqlBuilder.AppendLine("     , Operator AS [单据状态#操作员], Input_Date AS [单据状态#录入日期]");
                sqlBuilder.AppendLine("     , Posted AS [单据状态#审核], PostUser AS [单据状态#审核人], PostedDate AS [单据状态#审核日期]");
                sqlBuilder.AppendLine("     , PrintStatus AS [单据状态#打印], Remark AS [备注]");
                // The result goes into the table that ReportHelper names for this report ID, the
                // same ID whose data was dropped at the start.
                sqlBuilder.AppendLine("INTO " + ReportHelper.GetTempDatabaseTable(ID));
                sqlBuilder.AppendLine(" FROM [" + tempTableName + "]");
                sqlBuilder.AppendLine(" ORDER BY Tin_Date DESC, ShopTinID ASC");

                // The row count returned by the final SELECT INTO is the number of report rows
                // passed to GetResultData.
                int rowCount = DatabaseHelper.ExecuteCommand(database, connection, sqlBuilder.ToString());
                return GetResultData(rowCount, "");
            }
        }        
    }
}
