using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员资料修改记录
    /// </summary>
    public class MemberUpdateHistory : BaseDAL<MemberUpdateHistoryInfo>
    {
    }
}
