namespace NewMem.Model
{
    /// <summary>
    /// 状态变更对象类型
    /// </summary>
    public enum EnumExtendedType
    {
        /// <summary>
        /// 入会
        /// </summary>
        Join = 1
    }
}
