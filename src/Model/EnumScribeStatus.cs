namespace NewMem.Model
{
    /// <summary>
    /// 粉丝关注状态
    /// </summary>
    public enum EnumScribeStatus
    {
        /// <summary>
        /// 已关注
        /// </summary>
        Enable = 1
    }
}
