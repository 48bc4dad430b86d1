using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员消费明细
    /// </summary>
    public class MemberConsumeDetail : BaseDAL<MemberConsumeDetailInfo>
    {
    }
}
