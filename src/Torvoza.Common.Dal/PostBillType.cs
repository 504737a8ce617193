namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 登账单据类型
    /// </summary>
    public enum PostBillType
    {
        店铺调入单登账
    }
}
