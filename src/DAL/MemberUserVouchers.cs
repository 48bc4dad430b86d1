using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员的优惠券
    /// </summary>
    public class MemberUserVouchers : BaseDAL<MemberUserVouchersInfo>
    {
    }
}
