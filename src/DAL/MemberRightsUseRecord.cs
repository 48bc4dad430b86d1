using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 权益核销记录
    /// </summary>
    public class MemberRightsUseRecord : BaseDAL<MemberRightsUseRecordInfo>
    {
    }
}
