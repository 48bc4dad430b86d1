/*
 * One product line of a member's consumption. It is tied to the member by MemberId and to the
 * order by OrderCode, and carries the points for that product.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 会员消费明细
    /// </summary>
    public class MemberConsumeDetailInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public int MemberId { get; set; }
        public string OrderCode { get; set; }
        public int ProId { get; set; }
        public string ProName { get; set; }
        public decimal ProPoints { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
