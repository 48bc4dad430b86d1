/*
 * Produces the member report and its export. Each method gets the company's access-control value,
 * derives a shop id from it and the user, and passes both to the Report DAL, returning the result
 * serialized inside a ResultMessage. Failures are logged with the request parameters and turned
 * into an exception-status message instead of being rethrown.
 */
using NewMem.DAL;
using NewMem.Model;
using NewMem.utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace NewMem.BLL
{
    public class Report
    {
        public string ReportForMemberData(UserInfo userInfo, JObject jsonPara)
        {
            var result = new ResultMessage();

            try
            {


                // accessControl is computed once and used both for the DAL call and for GetShopId,
                // so both see the same value.
                int accessControl = AccessControl(userInfo.CompanyCode);
                var data = DALFactory<NewMem.DAL.Report>.Instance.ReportForMemberData(userInfo.CompanyCode, accessControl, GetShopId(userInfo, accessControl), jsonPara);
                result.Data = data;
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), $"会员报表接口失败,para={jsonPara.ToString()};errmsg={ex.Message}");
                return Commons.ShowMessage(StatusEnum.Exception, "");
            }
        }

        public string ReportForMemberExprot(UserInfo userInfo, JObject jsonPara)
        {
            var result = new ResultMessage();

            try
            {
                int accessControl = AccessControl(userInfo.CompanyCode);
                var data = DALFactory<NewMem.DAL.Report>.Instance.ReportForMemberExport(userInfo.CompanyCode, accessControl, GetShopId(userInfo, accessControl),jsonPara);
                result.Data = data;
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), $"会员报表导出接口失败,para={jsonPara.ToString()};errmsg={ex.Message}",ex);
                return Commons.ShowMessage(StatusEnum.Exception, "");
            }
        }
        private int GetShopId(UserInfo userInfo, int accessControl)
        {
            // A branch user is scoped to their BranchId only when access control is 1; IsBranch 1
            // with accessControl 0 queries shop 0, as does any head-office user.
            return (userInfo.IsBranch == 1 && accessControl == 1) ? userInfo.BranchId : 0;
        }

        private int AccessControl(string companyCode)
        {
            return BLLFactory<CompanyExtendedConfig>.Instance.AccessControl(companyCode);
        }
    }
}
