/*
 * Links a member to a shop and to the staff member assigned to them there, along with the user who
 * added the link.
 */
namespace NewMem.Model
{
    /// <summary>
    /// 会员在门店的归属
    /// </summary>
    public class MemberInShopDetailInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public int MemberId { get; set; }
        public int ShopId { get; set; }
        public string ShopName { get; set; }
        public int KFId { get; set; }
        public string KFName { get; set; }
        public int UserIdAdded { get; set; }
        public string UserNameAdded { get; set; }
    }
}
