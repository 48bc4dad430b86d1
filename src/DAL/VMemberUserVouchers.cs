using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员的优惠券(视图)
    /// </summary>
    public class VMemberUserVouchers : BaseDAL<VMemberUserVouchersInfo>
    {
    }
}
