/*
 * One redemption of a rights-bag product by a member. It names the bag by both BagId and BagUid,
 * the product by ProId, and the exchange order it belongs to.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 权益核销记录
    /// </summary>
    public class MemberRightsUseRecordInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public int MemberId { get; set; }
        public int BagId { get; set; }
        public string BagUid { get; set; }
        public int ProId { get; set; }
        public string ExchangeOrder { get; set; }
        public string Remark { get; set; }
        public int UserIdAdded { get; set; }
        public string UserNameAdded { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
