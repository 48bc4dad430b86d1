using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员等级
    /// </summary>
    public class MemberLevel : BaseDAL<MemberLevelInfo>
    {
    }
}
