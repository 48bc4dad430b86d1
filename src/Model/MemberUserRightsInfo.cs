/*
 * One product right inside a member's rights bag, tied to the bag by BagId and BagUid. It holds
 * TotalCount granted and RestCount left, and is valid until ExpireDate.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 会员的权益
    /// </summary>
    public class MemberUserRightsInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public int MemberId { get; set; }
        public int BagId { get; set; }
        public string BagUid { get; set; }
        /// <summary>
        /// 来源订单;服务积分转成的权益为服务积分
        /// </summary>
        public string SourceOrder { get; set; }
        public int ProId { get; set; }
        public string ProName { get; set; }
        public int TotalCount { get; set; }
        /// <summary>
        /// Uses remaining. TotalCount minus RestCount gives the number already used.
        /// </summary>
        public int RestCount { get; set; }
        public DateTime ExpireDate { get; set; }
    }
}
