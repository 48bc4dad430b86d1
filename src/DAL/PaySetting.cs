/*
 * Looks up the company's official-account payment setting by CompanyCode through the inherited
 * condition search, and returns the row as a JObject, or null when no row matches.
 */
using System;
using NewMem.Model;
using NewMem.utility;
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
            var s = new SearchCondition();
            s.AddCondition("CompanyCode", companyCode, OperateType.Equal);
            PaySettingInfo setting = FindByCondition(s.ConditionStr);
            return setting == null ? null : JObject.FromObject(setting);
        }
    }
}
