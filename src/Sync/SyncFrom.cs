/*
 * Reaches the platform over HTTP at the ErpUrl setting. Call builds the URL, sends a GET when no
 * body is given and otherwise POSTs the JSON text, then parses the reply as a JObject. Read
 * methods go through GetData, which throws MyException with the platform's Message when ResponseId
 * is not 0 and otherwise returns Data for the caller to cast. Write and notify methods use Call
 * directly and treat ResponseId 0 as true. WechatPay returns the failure text through its ref
 * message.
 */
using System;
using NewMem.utility;
using Newtonsoft.Json.Linq;

namespace NewMem.Sync
{
    /// <summary>
    /// 从平台(ERP)取数据、调用平台接口,平台地址为配置ErpUrl
    /// </summary>
    public static class SyncFrom
    {
        /// <summary>
        /// 调用平台接口,body为空时GET,返回{ResponseId,Message,Data}
        /// </summary>
        internal static JObject Call(string path, JObject body = null)
        {
            string url = Commons.App("ErpUrl") + path;
            // The reply must parse as a JSON object; any other reply makes JObject.Parse throw.
            return JObject.Parse(body == null ? HttpHelper.Get(url) : HttpHelper.Post(url, body.ToString()));
        }

        /// <summary>
        /// 调用平台接口取Data,失败时抛出平台的提示
        /// </summary>
        private static JToken GetData(string path)
        {
            JObject result = Call(path);
            // Because the default here is 0, a reply without ResponseId counts as success. The
            // write methods below default to 1 instead.
            if (result.GetValueExt<int>("ResponseId", 0) != 0)
                throw new MyException(result.GetValueExt("Message"));
            // Data is returned as is and callers cast it. A Data of another JSON kind makes that
            // cast throw.
            return result["Data"];
        }

        private static string Code(string companyCode)
        {
            // Escapes the value for a query string. Null becomes empty, so the parameter is still
            // sent. For example, a&b is sent as a%26b.
            return Uri.EscapeDataString(companyCode ?? "");
        }

        /// <summary>
        /// 商品分类,Ids为下级分类Id
        /// </summary>
        public static JArray GetCategorys(string companyCode)
        {
            return (JArray)GetData("categorys?companyCode=" + Code(companyCode));
        }

        /// <summary>
        /// 门店,type为1时含总部(平台)
        /// </summary>
        public static JArray GetBranchs(string companyCode, int type = 0)
        {
            return (JArray)GetData("branchs?companyCode=" + Code(companyCode) + "&type=" + type);
        }

        /// <summary>
        /// 在职员工
        /// </summary>
        public static JArray GetLoginUsers(string companyCode)
        {
            return (JArray)GetData("users?companyCode=" + Code(companyCode));
        }

        /// <summary>
        /// 员工(含离职)
        /// </summary>
        public static JArray GetUsersWithLeave(string companyCode)
        {
            return (JArray)GetData("users?withLeave=1&companyCode=" + Code(companyCode));
        }

        /// <summary>
        /// 公众号的access_token
        /// </summary>
        public static string GetAccessToken(string token)
        {
            return (string)GetData("accessToken?token=" + Code(token));
        }

        /// <summary>
        /// 公众号的卡券,返回平台接口的原文
        /// </summary>
        public static string GetWxCards(string token)
        {
            // Uses Call rather than GetData, so ResponseId is not checked and the whole reply,
            // failure included, comes back as JSON text.
            return Call("wxCards?token=" + Code(token)).ToString();
        }

        public static string GetAppId(string companyCode)
        {
            return (string)GetData("appId?companyCode=" + Code(companyCode));
        }

        public static JArray GetProduct(string companyCode)
        {
            return (JArray)GetData("products?companyCode=" + Code(companyCode));
        }

        /// <summary>
        /// 添加商品,返回商品Id,0为失败(如商品已存在)
        /// </summary>
        public static int ProductInsert(string companyCode, string proName)
        {
            // ResponseId is not checked here. A missing Data reads as the default 0, the same
            // value as a failure.
            return Call("products/insert", new JObject { { "CompanyCode", companyCode }, { "ProName", proName } }).GetValueExt<int>("Data", 0);
        }

        public static bool ProductUpdate(string companyCode, int proId, string proName)
        {
            // Defaults ResponseId to 1, so a reply without it counts as failure.
            return Call("products/update", new JObject { { "CompanyCode", companyCode }, { "ProId", proId }, { "ProName", proName } }).GetValueExt<int>("ResponseId", 1) == 0;
        }

        /// <summary>
        /// 删除商品,ERP有业务时返回false
        /// </summary>
        public static bool ProductDelete(string companyCode, int proId, string proName)
        {
            return Call("products/delete", new JObject { { "CompanyCode", companyCode }, { "ProId", proId }, { "ProName", proName } }).GetValueExt<int>("ResponseId", 1) == 0;
        }

        private static bool SendTmpMsg(string companyCode, string type, JObject para)
        {
            // JObject.Add throws if para already holds CompanyCode or Type, so callers must leave
            // out those keys. These Adds change the caller's object in place.
            para.Add("CompanyCode", companyCode);
            para.Add("Type", type);
            return Call("tmpMsgs", para).GetValueExt<int>("ResponseId", 1) == 0;
        }

        /// <summary>
        /// 店员回复通知
        /// </summary>
        public static bool SendTmpMsg4SendReplyMessage(string companyCode, int memberId)
        {
            return SendTmpMsg(companyCode, "SendReplyMessage", new JObject { { "MemberId", memberId } });
        }

        /// <summary>
        /// 积分变动通知
        /// </summary>
        public static bool SendTmpMsg4IntegralChange(string companyCode, int memberId, string reason, DateTime time, int points)
        {
            // Time is stored as a JSON date value, so the posted text carries it in Json.NET's
            // ISO-style date form.
            return SendTmpMsg(companyCode, "IntegralChange", new JObject { { "MemberId", memberId }, { "Reason", reason }, { "Time", time }, { "Points", points } });
        }

        /// <summary>
        /// 核销通知
        /// </summary>
        public static bool SendTmpMsg4CheckCode(string companyCode, string openId, string shopName, string proName, string title)
        {
            return SendTmpMsg(companyCode, "CheckCode", new JObject { { "OpenId", openId }, { "ShopName", shopName }, { "ProName", proName }, { "Title", title } });
        }

        /// <summary>
        /// 微信支付下单,返回H5调起支付的参数,失败时message为错误信息
        /// </summary>
        public static JObject WechatPay(string openId, string companyCode, string orderCode, int totalFee, string ip, string body, ref string message)
        {
            JObject result = Call("pay", new JObject { { "OpenId", openId }, { "CompanyCode", companyCode }, { "OrderCode", orderCode }, { "TotalFee", totalFee }, { "Ip", ip }, { "Body", body } });
            // A nonzero or missing ResponseId is a failure: message gets the platform text and
            // null is returned. On success, message is left untouched.
            if (result.GetValueExt<int>("ResponseId", 1) != 0)
            {
                message = result.GetValueExt("Message");
                return null;
            }
            return result.GetValueExt<JObject>("Data");
        }
    }
}
