using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 公司授权的公众号
    /// </summary>
    public class WxResponseAuthorizerInfoDAL : BaseDAL<WxResponseAuthorizerInfo>
    {
    }
}
