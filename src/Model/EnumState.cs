namespace NewMem.Model
{
    /// <summary>
    /// 状态
    /// </summary>
    public enum EnumState
    {
        /// <summary>
        /// 入会
        /// </summary>
        Join = 1
    }
}
