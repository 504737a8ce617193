/*
 * Short aliases that forward to ConvertService, so both classes convert the same way.
 */
namespace Torvoza.Core
{
    /// <summary>
    /// 数据转换（同 ConvertService）
    /// </summary>
    public static class DataConvert
    {
        public static int ToInt(object value)
        {
            return ConvertService.ConvertToInt(value);
        }

        public static string ToString(object value)
        {
            return ConvertService.ConvertToString(value);
        }
    }
}
