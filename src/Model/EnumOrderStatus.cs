namespace NewMem.Model
{
    /// <summary>
    /// 订单状态
    /// </summary>
    public enum EnumOrderStatus
    {
        /// <summary>
        /// 已完成
        /// </summary>
        FinishOrder = 2
    }
}
