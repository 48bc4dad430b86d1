using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员订单凭据
    /// </summary>
    public class MemberOrderProof : BaseDAL<MemberOrderProofInfo>
    {
    }
}
