/*
 * A row of the exchange-order view. It combines the order's code, details, points, branch and kind
 * code (PartnerId) with the member's name, phone, card number, level and join date, so listings
 * need no separate member lookup.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 积分兑换及权益核销订单(含会员信息)
    /// </summary>
    public class vMemberExchangeOrderInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public string OrderCode { get; set; }
        public int MemberId { get; set; }
        public string RealName { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// Spelled VIPCardNum here, unlike VipCardNum on the member row.
        /// </summary>
        public string VIPCardNum { get; set; }
        public string LevelName { get; set; }
        /// <summary>
        /// 会员加入日期
        /// </summary>
        public DateTime JoinDate { get; set; }
        public string Details { get; set; }
        /// <summary>
        /// 扣减的积分
        /// </summary>
        public int Points { get; set; }
        public int PartnerId { get; set; }
        public int BranchId { get; set; }
        public string BranchName { get; set; }
        public string UserNameAdded { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
