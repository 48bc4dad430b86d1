using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 服务积分配置
    /// </summary>
    public class MemberServicePointsConfig : BaseDAL<MemberServicePointsConfigInfo>
    {
    }
}
