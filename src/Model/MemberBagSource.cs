namespace NewMem.Model
{
    /// <summary>
    /// 权益包来源
    /// </summary>
    public enum MemberBagSource
    {
        /// <summary>
        /// 公众号购买
        /// </summary>
        ApplyWeChat = 2
    }
}
