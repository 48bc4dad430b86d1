namespace NewMem.Model
{
    /// <summary>
    /// 文件保存目录类型
    /// </summary>
    public enum PathTypeEnum
    {
        /// <summary>
        /// 微信卡券
        /// </summary>
        WXCardPath = 1
    }
}
