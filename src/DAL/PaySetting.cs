using System;
using NewMem.Model;
using Newtonsoft.Json.Linq;

namespace NewMem.DAL
{
    /// <summary>
    /// 公众号支付配置
    /// </summary>
    public class PaySetting : BaseDAL<PaySettingInfo>
    {
        /// <summary>
        /// 公司的公众号AppId,AppSecret
        /// </summary>
        public JObject GetPaySetting(string companyCode)
        {
            throw new NotImplementedException("The members' mobile pages (H5)");
        }
    }
}
