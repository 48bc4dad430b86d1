using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 企业图文素材
    /// </summary>
    public class CorpArticleMaterial : BaseDAL<CorpArticleMaterialInfo>
    {
    }
}
