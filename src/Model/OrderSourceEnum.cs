namespace NewMem.Model
{
    /// <summary>
    /// 订单来源
    /// </summary>
    public enum OrderSourceEnum
    {
        /// <summary>
        /// 线上订单
        /// </summary>
        AddFromYoudian = 2
    }
}
