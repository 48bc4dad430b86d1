/*
 * Looks up a company's extended config row by company code, taking the lowest Id when several
 * match. Returns its member-shop statistics switch, or 0 when there is no row.
 */
using NewMem.Model;
using NewMem.utility;

namespace NewMem.DAL
{
    /// <summary>
    /// 公司扩展配置
    /// </summary>
    public class CompanyExtendedConfig : BaseDAL<CompanyExtendedConfigInfo>
    {
        /// <summary>
        /// 会员归属门店统计开关,1启用;公司没有配置时为0
        /// </summary>
        public int AccessControl(string companyCode)
        {
            var s = new SearchCondition();
            s.AddCondition("CompanyCode", companyCode, OperateType.Equal);
            CompanyExtendedConfigInfo config = FindByCondition(s.ConditionStr);
            return config == null ? 0 : config.AccessControl;
        }
    }
}
