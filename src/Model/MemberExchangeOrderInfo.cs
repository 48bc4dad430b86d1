/*
 * A points-exchange or rights-redemption order for a member, with its money, points and product
 * details. The kind of order is held in PartnerId, and BranchId and BranchName record where the
 * order was made.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 积分兑换及权益核销订单
    /// </summary>
    public class MemberExchangeOrderInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public string OrderCode { get; set; }
        public int MemberId { get; set; }
        public decimal Money { get; set; }
        /// <summary>
        /// Whole points here, while member balances are held as decimal.
        /// </summary>
        public int Points { get; set; }
        /// <summary>
        /// 商品明细(json数组)
        /// </summary>
        public string Details { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// 订单类型 610积分兑换 611权益核销
        /// </summary>
        public int PartnerId { get; set; }
        public int BranchId { get; set; }
        public string BranchName { get; set; }
        public int UserIdAdded { get; set; }
        public string UserNameAdded { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
