namespace NewMem.Model
{
    /// <summary>
    /// 单据类型(610积分兑换 611权益核销)
    /// </summary>
    public enum EnumTicketType
    {
        /// <summary>
        /// 购买会员权益包
        /// </summary>
        MemberCardBag = 612
    }
}
