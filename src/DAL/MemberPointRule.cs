using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 积分规则
    /// </summary>
    public class MemberPointRule : BaseDAL<MemberPointRuleInfo>
    {
    }
}
