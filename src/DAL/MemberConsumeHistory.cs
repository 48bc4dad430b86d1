using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员消费及积分记录
    /// </summary>
    public class MemberConsumeHistory : BaseDAL<MemberConsumeHistoryInfo>
    {
    }
}
