/*
 * Serves app-facing member and IM requests, wrapping each payload in a ResultMessage and returning
 * it serialized as a JSON string. Member search and the data-board method first get the company's
 * access-control value from CompanyExtendedConfig through BLLFactory, then pass it to the Member
 * DAL together with the caller's UserInfo. The IM method builds an account id from the company
 * code and user id, and asks the IM User client for a token. Every method logs any exception and
 * rethrows it, so callers see failures as exceptions rather than as an error message.
 */
using NewMem.DAL;
using NewMem.IM.methods;
using NewMem.Model;
using NewMem.utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace NewMem.BLL
{
    public class App
    {
        public string MemberSearch(UserInfo userInfo,JObject jsonPara)
        {
            var result = new ResultMessage();
            try
            {
                var totalMember = 0;
                var pageCount = 0;
                var rowCount = 0;
                // Paging values come from the request's PageIndex and PageSize, with 1 and 15
                // passed to GetValueExt as fallbacks.
                int pageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
                int pageSize = jsonPara.GetValueExt<int>("PageSize", 15);
                var page = new PageInfo() { PageIndex = pageIndex, PageSize = pageSize };

                var accessControl = BLLFactory<CompanyExtendedConfig>.Instance.AccessControl(userInfo.CompanyCode);
                // The DAL fills the three ref counters: totalMember becomes TotalMembers, while
                // pageCount and rowCount are copied onto the PageInfo before it is serialized.
                JArray data = DALFactory<NewMem.DAL.Member>.Instance.MemberSearch4App(userInfo, accessControl, jsonPara, ref totalMember, ref pageCount, ref rowCount);
                page.TotalPages = pageCount;
                page.TotalRows = rowCount;
                // Round-tripping the PageInfo through JSON turns its properties into a JObject, so
                // the TotalMembers and Data keys can be added next to them.
                JObject retData = JObject.Parse(JsonConvert.SerializeObject(page));
                retData.Add("TotalMembers", totalMember);


                retData.Add("Data", data);

                result.Data = retData;
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), $"app会员查询接口异常,msg={ex.ToString()}");
                throw ex;
            }
        }


        public string GetIMToken(UserInfo userInfo)
        {
            var result = new ResultMessage();
            var obj = new JObject();
            try
            {
                var im = new User(Commons.App("imkey"), Commons.App("imsecret"));
                // For company code C01 and user id 7 the account id is kf_C01_7, and the same
                // value is returned as UserId.
                var accid = "kf_" + userInfo.CompanyCode + "_" + userInfo.Id.ToString();
                var name = userInfo.Real;
                var icon = "";
                var token = im.getToken(accid, name, icon).getToken();
                obj.SetProperty("Token", token);
                obj.SetProperty("UserId", accid);
                result.Data = obj;
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), $"IM获取Token接口异常,kf={JsonConvert.SerializeObject(userInfo)}msg={ex.ToString()}",ex);
                throw ex;
            }
        }

        public string GetWxUserInfo(string userId)
        {
            var result = new ResultMessage();
            var obj = new JObject();
            try
            {
                // Takes the third underscore-separated segment as the member key, so kf_C01_42
                // looks up 42; an id with fewer than two underscores throws, which is logged and
                // rethrown.
                var id = userId.Split('_')[2];
                var member = DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(id);
                obj.SetProperty("UserId", userId);
                // A member that is not found still yields a response, with an empty name and
                // avatar.
                obj.SetProperty("UserName", member?.NickName ?? "");
                obj.SetProperty("HeadImgUrl", member?.AvatarUrl ?? "");
                result.Data = obj;
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), $"获取会员信息接口异常,kf={JsonConvert.SerializeObject(userId)}msg={ex.ToString()}");
                throw ex;
            }
        }

        public string MemberOverview(UserInfo userInfo, JObject jsonPara)
        {
            var result = new ResultMessage();

            try
            {
                // Head-office users (IsBranch 0) query with shop id 0, and branch users are scoped
                // to their BranchId.
                var shopId = userInfo.IsBranch == 0 ? 0 : userInfo.BranchId;
                var dataResult = DALFactory<NewMem.DAL.Member>.Instance.MemberOverview(userInfo.CompanyCode, shopId);
                result.Data = dataResult;
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), $"数据看板-会员概况接口异常,msg={ex.ToString()}");
                throw ;
            }
        }

      public string MemberDataKanban(UserInfo userInfo, JObject jsonPara)
        {
            var result = new ResultMessage();

            try
            {
                var accessControl= BLLFactory<CompanyExtendedConfig>.Instance.AccessControl(userInfo.CompanyCode);
                var dataResult = DALFactory<NewMem.DAL.Member>.Instance.MemberDataKanban(userInfo, accessControl);
                result.Data = dataResult;
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), $"数据看板-会员概况接口异常,msg={ex.ToString()}");
                throw;
            }
        }
    }
}
