namespace NewMem.Model
{
    /// <summary>
    /// 会员类型
    /// </summary>
    public enum EnumMemberType
    {
        /// <summary>
        /// 普通会员
        /// </summary>
        NormalMem = 1
    }
}
