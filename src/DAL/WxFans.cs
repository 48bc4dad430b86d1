using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 公众号粉丝
    /// </summary>
    public class WxFans : BaseDAL<WxFansInfo>
    {
    }
}
