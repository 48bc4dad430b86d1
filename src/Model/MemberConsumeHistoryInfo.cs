/*
 * One consumption or points record of a member, keyed by MemberId and OrderCode. The member report
 * joins it on MemberId and counts only rows with Status 2 and OrderMoney above 0. The report also
 * filters OrderDate by the chosen window and ShopId by the shop.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 会员消费及积分记录
    /// </summary>
    public class MemberConsumeHistoryInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public int MemberId { get; set; }
        /// <summary>
        /// Member status as stored with this record, separate from Status, which holds the order's
        /// state.
        /// </summary>
        public int MemberStatus { get; set; }
        public string Phone { get; set; }
        public string VipCardNum { get; set; }
        public string OrderCode { get; set; }
        public DateTime OrderDate { get; set; }
        public decimal OrderMoney { get; set; }
        public decimal Discount { get; set; }
        public decimal DepositMoney { get; set; }
        public decimal Points { get; set; }
        public int ServicePoints { get; set; }
        /// <summary>
        /// 商品明细(json数组);手工补录时为说明文字
        /// </summary>
        public string Details { get; set; }
        /// <summary>
        /// 来源 3手工补录积分 6积分兑换 7服务积分
        /// </summary>
        public int Source { get; set; }
        /// <summary>
        /// 订单状态 2已完成
        /// </summary>
        public int Status { get; set; }
        public string Remark { get; set; }
        public int ShopId { get; set; }
        public string ShopName { get; set; }
        public int UserIdAdded { get; set; }
        public string UserNameAdded { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
