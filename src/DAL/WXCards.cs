/*
 * Reads the WeChat card coupons a member has received for a company and OpenId, keeping only those
 * with Status 0 that expire after the current time, soonest expiry first, as a JArray.
 */
using System;
using NewMem.Model;
using Newtonsoft.Json.Linq;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员领取的微信卡券
    /// </summary>
    public class WXCards : BaseDAL<WXCardsInfo>
    {
        /// <summary>
        /// 会员未使用(Status为0)且未过期的卡券
        /// </summary>
        public JArray GetCouponByOpenId(string companyCode, string openId)
        {
            string sql = "SELECT * FROM `WXCards` WHERE `CompanyCode`=@p0 AND `OpenId`=@p1 AND `Status`=0 AND `ExpireDate`>NOW() ORDER BY `ExpireDate`";
            return ToJArray(Query(sql, new object[] { companyCode, openId }));
        }
    }
}
