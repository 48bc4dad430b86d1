namespace NewMem.Model
{
    /// <summary>
    /// 商品类型
    /// </summary>
    public enum EnumProType
    {
        /// <summary>
        /// 会员权益包
        /// </summary>
        MemberCardBag = 3
    }
}
