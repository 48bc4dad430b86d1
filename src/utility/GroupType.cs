namespace NewMem.utility
{
    /// <summary>
    /// 分组统计方式
    /// </summary>
    public enum GroupType
    {
        计算数量 = 0, Count = 0
    }
}
