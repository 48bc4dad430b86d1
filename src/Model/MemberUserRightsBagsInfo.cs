/*
 * A rights bag held by a member, identified by BagUid alongside BagId. It records the source order
 * and source type, the shop, and the expiry date.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 会员拥有的权益包
    /// </summary>
    public class MemberUserRightsBagsInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public int MemberId { get; set; }
        /// <summary>
        /// 权益包Id,服务积分转成的包为负的服务Id
        /// </summary>
        public int BagId { get; set; }
        public string BagName { get; set; }
        public string BagUid { get; set; }
        public string SourceOrder { get; set; }
        public int Source { get; set; }
        public int ShopId { get; set; }
        public string ShopName { get; set; }
        public DateTime ExpireDate { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
