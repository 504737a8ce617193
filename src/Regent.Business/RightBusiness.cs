/*
 * Looks up the Customer_ID stored for a user in the Right table and returns it trimmed.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Regent.Business
{
    /// <summary>
    /// 权限业务
    /// </summary>
    public static class RightBusiness
    {
        /// <summary>
        /// 用户所属渠道编号
        /// </summary>
        public static string GetChannelByUserNo(string userNo)
        {
            Database myDb = DatabaseService.NewDatabase();
            DbCommand cmd = myDb.GetSqlStringCommand("SELECT Customer_ID FROM [Right] WHERE UserNo = @UserNo");
            myDb.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
            // ExecuteScalar takes the first column of the first row, so if one user has several
            // rows only the first is used.
            return ConvertService.ConvertToString(myDb.ExecuteScalar(cmd)).Trim();
        }
    }
}
