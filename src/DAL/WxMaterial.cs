using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 微信素材
    /// </summary>
    public class WxMaterial : BaseDAL<WxMaterialInfo>
    {
    }
}
