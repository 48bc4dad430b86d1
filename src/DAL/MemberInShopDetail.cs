using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员在门店的归属
    /// </summary>
    public class MemberInShopDetail : BaseDAL<MemberInShopDetailInfo>
    {
    }
}
