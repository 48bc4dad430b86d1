using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员状态变更日志
    /// </summary>
    public class MemberStateChangeLog : BaseDAL<MemberStateChangeLogInfo>
    {
    }
}
