using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 权益包的优惠券
    /// </summary>
    public class MemberVouchers : BaseDAL<MemberVouchersInfo>
    {
    }
}
