using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 公司授权的公众号(与WxResponseAuthorizerInfoDAL同表)
    /// </summary>
    public class AuthorizeInfo : BaseDAL<WxResponseAuthorizerInfo>
    {
    }
}
