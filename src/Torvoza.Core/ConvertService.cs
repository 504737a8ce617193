/*
 * Turns loosely typed values such as data cells into strings, flags, integers and dates using
 * invariant culture, never throwing: values not already of the target type go through
 * ConvertToString, so null and DBNull reach the type's default.
 */
using System;
using System.Globalization;

namespace Torvoza.Core
{
    /// <summary>
    /// 类型转换服务：null、DBNull 及无法转换的值返回该类型的空值
    /// </summary>
    public static class ConvertService
    {
        public static string ConvertToString(object value)
        {
            if (value == null || value is DBNull) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool ConvertToBool(object value)
        {
            if (value is bool b) return b;
            string text = ConvertToString(value).Trim();
            if (bool.TryParse(text, out b)) return b;
            // Numeric text is true when non-zero: "2" and "-0.5" give true, "0" and "abc" give
            // false.
            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) && d != 0;
        }

        public static int ConvertToInt(object value)
        {
            if (value is bool b) return b ? 1 : 0;
            // A failed parse leaves 0, and the cast truncates, so "3.9" gives 3; values outside
            // the int range give 0.
            decimal.TryParse(ConvertToString(value).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d);
            return d >= int.MinValue && d <= int.MaxValue ? (int)d : 0;
        }

        public static DateTime ConvertToDateTime(object value)
        {
            if (value is DateTime d) return d;
            DateTime.TryParse(ConvertToString(value), CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
            return d;
        }
    }
}
