using System;
using NewMem.Model;
using NewMem.utility;
using Newtonsoft.Json.Linq;

namespace NewMem.DAL
{
    /// <summary>
    /// 群发消息及记录
    /// </summary>
    public class MsgSend : BaseDAL<MsgSendHistoryInfo>
    {
        /// <summary>
        /// 公众号接口地址(配置WechatUrl)
        /// </summary>
        private static string WxUrl(string path, string accessToken)
        {
            return Commons.App("WechatUrl") + path + "?access_token=" + Uri.EscapeDataString(accessToken ?? "");
        }

        private static JObject WxPost(string path, string accessToken, string json)
        {
            return JObject.Parse(HttpHelper.Post(WxUrl(path, accessToken), json));
        }

        /// <summary>
        /// 群发的筛选项
        /// </summary>
        public JObject SearchCondition(string companyCode)
        {
            throw new NotImplementedException("Staff app, mass-message search, IM chat records and member reports");
        }

        /// <summary>
        /// 按条件查会员(分页),Data为会员
        /// </summary>
        public JObject MemberSearch(string companyCode, JObject jsonPara)
        {
            throw new NotImplementedException("Staff app, mass-message search, IM chat records and member reports");
        }

        /// <summary>
        /// 上传永久素材,返回media_id
        /// </summary>
        public string AddMpMaterial(string accessToken, string type, string fileName, string localName)
        {
            var result = JObject.Parse(HttpHelper.PostFile(WxUrl("cgi-bin/material/add_material", accessToken) + "&type=" + type, "media", fileName, localName));
            string mediaId = result.GetValueExt("media_id");
            if (string.IsNullOrEmpty(mediaId))
                throw new MyException("上传素材失败:" + result.GetValueExt("errmsg"));
            DALFactory<WxMaterial>.Instance.Insert(new WxMaterialInfo { MediaId = mediaId, LocalUrl = localName });
            return mediaId;
        }

        /// <summary>
        /// 新增永久图文素材
        /// </summary>
        public JObject AddMpNews(string accessToken, string json)
        {
            return WxPost("cgi-bin/material/add_news", accessToken, json);
        }

        /// <summary>
        /// 上传图文消息内的图片,返回url
        /// </summary>
        public string AddMpImage(string accessToken, string fileName, string localName)
        {
            var result = JObject.Parse(HttpHelper.PostFile(WxUrl("cgi-bin/media/uploadimg", accessToken), "media", fileName, localName));
            if (result.GetValueExt<int>("errcode", 0) != 0)
                throw new MyException("上传图片失败:" + result.GetValueExt("errmsg"));
            return result.GetValueExt("url");
        }

        /// <summary>
        /// 卡券图文消息内容
        /// </summary>
        public JObject AddMpCard(string accessToken, string json)
        {
            return WxPost("card/mpnews/gethtml", accessToken, json);
        }

        /// <summary>
        /// 按OpenId群发图文
        /// </summary>
        public JObject SendNewsMsg(string accessToken, string json)
        {
            return WxPost("cgi-bin/message/mass/send", accessToken, json);
        }

        /// <summary>
        /// 按OpenId群发图片
        /// </summary>
        public JObject SendImageMsg(string accessToken, string json)
        {
            return WxPost("cgi-bin/message/mass/send", accessToken, json);
        }

        /// <summary>
        /// 按OpenId群发卡券
        /// </summary>
        public JObject SendCardMsg(string accessToken, string json)
        {
            return WxPost("cgi-bin/message/mass/send", accessToken, json);
        }

        /// <summary>
        /// 按OpenId群发文本
        /// </summary>
        public JObject SendTextMsg(string accessToken, string json)
        {
            return WxPost("cgi-bin/message/mass/send", accessToken, json);
        }

        /// <summary>
        /// 获取永久素材
        /// </summary>
        public JObject GetMpMaterial(string accessToken, string json)
        {
            return WxPost("cgi-bin/material/get_material", accessToken, json);
        }
    }
}
