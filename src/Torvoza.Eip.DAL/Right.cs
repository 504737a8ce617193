/*
 * Checks a user's right by counting UserRight rows that match both the user number and the right
 * name, using a Database newly built by DatabaseService on each call.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Eip.DAL
{
    /// <summary>
    /// 用户权限
    /// </summary>
    public static class Right
    {
        /// <summary>
        /// 用户是否有该权限
        /// </summary>
        public static bool IsHaveRight(string userNo, string rightName)
        {
            Database myDb = DatabaseService.NewDatabase();
            DbCommand cmd = myDb.GetSqlStringCommand("SELECT COUNT(1) FROM UserRight WHERE UserNo = @UserNo AND RightName = @RightName");
            myDb.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
            myDb.AddInParameter(cmd, "RightName", DbType.AnsiString, rightName);
            // A NULL or non-numeric result converts to 0 and so reads as no right.
            return ConvertService.ConvertToInt(myDb.ExecuteScalar(cmd)) > 0;
        }
    }
}
