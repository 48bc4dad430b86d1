using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NewMem.utility
{
    /// <summary>
    /// 公共方法
    /// </summary>
    public static class Commons
    {
        private static readonly Random random = new Random();
        private static readonly Lazy<JObject> settings = new Lazy<JObject>(() =>
            JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))));

        /// <summary>
        /// 读取配置(程序目录下appsettings.json)
        /// </summary>
        public static string App(string key)
        {
            return settings.Value.GetValueExt(key);
        }

        /// <summary>
        /// 文件目录(配置FileFolder下的子目录,不存在则创建)
        /// </summary>
        public static string FileFolder(string subFolder)
        {
            string dir = Path.Combine(AppContext.BaseDirectory, App("FileFolder"), subFolder);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// 返回状态和提示信息
        /// </summary>
        public static string ShowMessage(StatusEnum status, string msg = "")
        {
            return JsonConvert.SerializeObject(new ResultMessage { ResponseId = (int)status, Message = msg });
        }

        /// <summary>
        /// 返回状态、数据和提示信息
        /// </summary>
        public static string ShowMessageData(StatusEnum status, object data, string msg)
        {
            return JsonConvert.SerializeObject(new ResultMessage { ResponseId = (int)status, Message = msg, Data = data });
        }

        /// <summary>
        /// 内存分页,填写总行数和总页数
        /// </summary>
        public static JArray GetPagingInfo(JArray all, PageInfo page)
        {
            page.SetTotalRows(all.Count);
            return new JArray(all.Skip((page.PageIndex - 1) * page.PageSize).Take(page.PageSize));
        }

        /// <summary>
        /// List转DataTable,列为对象的属性
        /// </summary>
        public static DataTable ConvertToDataTable<T>(List<T> list)
        {
            var dt = new DataTable(typeof(T).Name);
            var props = typeof(T).GetProperties();
            foreach (var p in props)
                dt.Columns.Add(p.Name, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType);
            foreach (var item in list)
                dt.Rows.Add(props.Select(p => p.GetValue(item) ?? DBNull.Value).ToArray());
            return dt;
        }

        /// <summary>
        /// 生成单号:类型+时间+4位随机数
        /// </summary>
        public static string CreateOrderCode(int type)
        {
            lock (random)
                return type + DateTime.Now.ToString("yyyyMMddHHmmssfff") + random.Next(1000, 10000);
        }

        /// <summary>
        /// 本机IP
        /// </summary>
        public static string GetIp
        {
            get
            {
                var ip = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                return (ip ?? IPAddress.Loopback).ToString();
            }
        }

        public static string CreateBarCode(int width, int height, string text)
        {
            throw new NotImplementedException("The members' mobile pages (H5)");
        }

        public static string CreateQRCode1(string url, int size, int pathType = 0)
        {
            throw new NotImplementedException("Member rights bags, vouchers and their exchange (NewMem.BLL.MemberRights)");
        }

        public static string CreateWechatPayCouponQRCode(string url, string couponName)
        {
            throw new NotImplementedException("Member rights bags, vouchers and their exchange (NewMem.BLL.MemberRights)");
        }

        /// <summary>
        /// 发送短信,返回短信网关的结果(ResponseID为0表示成功)
        /// </summary>
        public static string SendSms(string phone, string tpl, JObject para, string tplId, string companyCode)
        {
            var body = new JObject { { "Phone", phone }, { "Tpl", tpl }, { "TplId", tplId }, { "Para", para }, { "CompanyCode", companyCode } };
            return HttpHelper.Post(App("SmsUrl") + "send", body.ToString());
        }

        /// <summary>
        /// 微信JS-SDK页面签名
        /// </summary>
        public static JObject GetWechatSign(string appId, string appSecret, string url)
        {
            string wxUrl = App("WechatUrl");
            var token = JObject.Parse(HttpHelper.Get(wxUrl + "cgi-bin/token?grant_type=client_credential&appid=" + Uri.EscapeDataString(appId) + "&secret=" + Uri.EscapeDataString(appSecret)));
            if (token.GetValueExt<int>("errcode", 0) != 0)
                throw new MyException("获取access_token失败:" + token.GetValueExt("errmsg"));
            var ticket = JObject.Parse(HttpHelper.Get(wxUrl + "cgi-bin/ticket/getticket?type=jsapi&access_token=" + token.GetValueExt("access_token")));
            if (ticket.GetValueExt<int>("errcode", 0) != 0)
                throw new MyException("获取jsapi_ticket失败:" + ticket.GetValueExt("errmsg"));
            string nonceStr = Guid.NewGuid().ToString("N");
            string timestamp = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
            string str = "jsapi_ticket=" + ticket.GetValueExt("ticket") + "&noncestr=" + nonceStr + "&timestamp=" + timestamp + "&url=" + url;
            string signature = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(str))).ToLower();
            return new JObject { { "appId", appId }, { "timestamp", timestamp }, { "nonceStr", nonceStr }, { "signature", signature } };
        }
    }
}
