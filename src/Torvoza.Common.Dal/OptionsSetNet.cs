/*
 * Passes an option lookup straight to Generic.GetOptions and returns its text.
 */
namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 系统选项
    /// </summary>
    public static class OptionsSetNet
    {
        public static string GetOptionDataByName(string name)
        {
            return Generic.GetOptions(name);
        }
    }
}
