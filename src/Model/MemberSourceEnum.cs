namespace NewMem.Model
{
    /// <summary>
    /// 会员来源(1零售开单 3手工录入 4导入)
    /// </summary>
    public enum MemberSourceEnum
    {
        /// <summary>
        /// 微信粉丝
        /// </summary>
        AddFromWechat = 2,
        /// <summary>
        /// 网页购买权益包
        /// </summary>
        AddFromWeb = 5,
        /// <summary>
        /// 领取服务
        /// </summary>
        ApplyService = 6
    }
}
