/*
 * A purchasable member rights bag of a company, linked to a product by ProId and priced by Price.
 * Its services, points rules, discounts, vouchers and other services are stored as JSON text
 * columns that callers must parse. ValidDate and IsVisible are integer settings.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 会员权益包
    /// </summary>
    public class MemberRightsBagInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public int ProId { get; set; }
        public int ValidDate { get; set; }
        public int IsVisible { get; set; }
        /// <summary>
        /// 公众号购买次数上限,0不限
        /// </summary>
        public int GzhBuyLimit { get; set; }
        /// <summary>
        /// 服务(json数组)
        /// </summary>
        public string Services { get; set; }
        public string PointRules { get; set; }
        /// <summary>
        /// 折扣规则(json数组)
        /// </summary>
        public string DiscountRules { get; set; }
        /// <summary>
        /// 优惠券(json数组)
        /// </summary>
        public string Vouchers { get; set; }
        /// <summary>
        /// 其它服务(json字符串数组)
        /// </summary>
        public string OtherServices { get; set; }
        public string Remark { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
