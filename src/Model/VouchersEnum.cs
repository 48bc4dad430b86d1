namespace NewMem.Model
{
    /// <summary>
    /// 优惠券状态
    /// </summary>
    public enum VouchersEnum
    {
        /// <summary>
        /// 已核销
        /// </summary>
        Used = 3
    }
}
