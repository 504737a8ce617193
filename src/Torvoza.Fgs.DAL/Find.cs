/*
 * Reads condition values by ID from a table with ID and Data columns, overwriting the caller's
 * variable only when a row exists, so its prior value acts as the default.
 */
using System;
using System.Data;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 查找条件
    /// </summary>
    public static class Find
    {
        /// <summary>
        /// 取条件表中该ID的Data，没有时保持原值
        /// </summary>
        public static void GetValue(DataTable conditions, string id, ref int value)
        {
            DataRow row = GetRow(conditions, id);
            // A row with blank or non-numeric Data still sets value, to 0.
            if (row != null) value = ConvertService.ConvertToInt(row["Data"]);
        }

        public static void GetValue(DataTable conditions, string id, ref string value)
        {
            DataRow row = GetRow(conditions, id);
            if (row != null) value = ConvertService.ConvertToString(row["Data"]);
        }

        private static DataRow GetRow(DataTable conditions, string id)
        {
            // IDs match ignoring case; the first match wins.
            foreach (DataRow row in conditions.Rows)
                if (string.Equals(ConvertService.ConvertToString(row["ID"]), id, StringComparison.OrdinalIgnoreCase))
                    return row;
            return null;
        }
    }
}
