using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员权益包
    /// </summary>
    public class MemberRightsBag : BaseDAL<MemberRightsBagInfo>
    {
    }
}
