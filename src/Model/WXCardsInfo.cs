/*
 * A WeChat card coupon received by a member, keyed by company and OpenId. GetCouponByOpenId
 * returns only cards with Status 0 whose ExpireDate is after the current time.
 */
using System;

namespace NewMem.Model
{
    /// <summary>
    /// 会员领取的微信卡券
    /// </summary>
    public class WXCardsInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public string OpenId { get; set; }
        public string CardId { get; set; }
        public string Code { get; set; }
        public string Title { get; set; }
        public decimal ReduceCost { get; set; }
        public int Status { get; set; }
        public DateTime ExpireDate { get; set; }
    }
}
