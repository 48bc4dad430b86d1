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
        /// 会员未使用且未过期的卡券
        /// </summary>
        public JArray GetCouponByOpenId(string companyCode, string openId)
        {
            throw new NotImplementedException("The members' mobile pages (H5)");
        }
    }
}
