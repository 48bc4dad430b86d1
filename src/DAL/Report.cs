using System;
using Newtonsoft.Json.Linq;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员报表
    /// </summary>
    public class Report
    {
        /// <summary>
        /// 会员报表
        /// </summary>
        public JObject ReportForMemberData(string companyCode, int accessControl, int shopId, JObject jsonPara)
        {
            throw new NotImplementedException("Staff app, mass-message search, IM chat records and member reports");
        }

        /// <summary>
        /// 会员报表导出,返回文件名
        /// </summary>
        public string ReportForMemberExport(string companyCode, int accessControl, int shopId, JObject jsonPara)
        {
            throw new NotImplementedException("Staff app, mass-message search, IM chat records and member reports");
        }
    }
}
