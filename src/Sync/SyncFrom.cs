using System;
using Newtonsoft.Json.Linq;

namespace NewMem.Sync
{
    /// <summary>
    /// 从平台(ERP)取数据、调用平台接口
    /// </summary>
    public static class SyncFrom
    {
        public static JArray GetCategorys(string companyCode) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public static JArray GetBranchs(string companyCode, int type = 0) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public static JArray GetLoginUsers(string companyCode) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public static JArray GetUsersWithLeave(string companyCode) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public static string GetAccessToken(string token) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public static string GetWxCards(string token) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public static string GetAppId(string companyCode) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public static JArray GetProduct(string companyCode) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public static int ProductInsert(string companyCode, string proName) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public static bool ProductUpdate(string companyCode, int proId, string proName) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public static bool ProductDelete(string companyCode, int proId, string proName) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public static bool SendTmpMsg4SendReplyMessage(string companyCode, int memberId) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public static bool SendTmpMsg4IntegralChange(string companyCode, int memberId, string reason, DateTime time, int points) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public static bool SendTmpMsg4CheckCode(string companyCode, string openId, string shopName, string proName, string title) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
        public static JObject WechatPay(string openId, string companyCode, string orderCode, int totalFee, string ip, string body, ref string message) { throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start"); }
    }
}
