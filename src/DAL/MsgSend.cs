/*
 * Supports mass messaging to members through the WeChat official account API. SearchCondition
 * supplies the level and tag filter options. MemberSearch turns the chosen filters into a paged
 * query over members that have an OpenId, using InList to add each IN list to the shared parameter
 * list. The other methods build an API address from the WechatUrl setting and the access token,
 * post JSON or a file, and return the parsed reply; only the two upload methods check it, throwing
 * MyException on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
            // The token is URL-escaped, and a null token becomes empty. path is appended directly
            // after the configured base, so any separator must come from the setting.
            return Commons.App("WechatUrl") + path + "?access_token=" + Uri.EscapeDataString(accessToken ?? "");
        }

        private static JObject WxPost(string path, string accessToken, string json)
        {
            // The reply is parsed and returned as is, without checking errcode.
            return JObject.Parse(HttpHelper.Post(WxUrl(path, accessToken), json));
        }

        /// <summary>
        /// 群发的筛选项
        /// </summary>
        public JObject SearchCondition(string companyCode)
        {
            var paras = new List<object> { companyCode };
            // Both queries use companyCode as @p0. System tags are left out of Tags, which are
            // sorted by Weight descending.
            return new JObject
            {
                { "Levels", ToJArray(Query("SELECT `Id`,`Name` FROM `MemberLevel` WHERE `CompanyCode`=@p0 ORDER BY `Level`,`Id`", paras)) },
                { "Tags", ToJArray(Query("SELECT `Id`,`Name`,`Color` FROM `MemberTags` WHERE `CompanyCode`=@p0 AND `IsSystem`=0 ORDER BY `Weight` DESC,`Id`", paras)) }
            };
        }

        /// <summary>
        /// 按条件查会员(分页),Data为会员
        /// </summary>
        public JObject MemberSearch(string companyCode, JObject jsonPara)
        {
            var paras = new List<object> { companyCode };
            //只查有OpenId(能收到群发)的会员
            string where = " WHERE `CompanyCode`=@p0 AND `OpenId`<>''";
            // Each InList call appends its values after the current parameters, so the order of
            // these calls decides the @p numbers; an empty filter adds nothing.
            string levels = InList("`LevelId`", jsonPara.GetValueExt("LevelIds", ""), paras);
            if (levels != "")
                where += " AND " + levels;
            //会员门店或门店归属记录在所选门店中
            string shops = InList("`ShopId`", jsonPara.GetValueExt("ShopIds", ""), paras);
            if (shops != "")
                where += " AND (" + shops + " OR `Id` IN (SELECT `MemberId` FROM `MemberInShopDetail` WHERE `CompanyCode`=@p0 AND " + shops + "))";
            string kfs = InList("`KFId`", jsonPara.GetValueExt("KFIds", ""), paras);
            if (kfs != "")
                where += " AND " + kfs;
            // Phones must match exactly, not by pattern.
            string phones = InList("`Phone`", jsonPara.GetValueExt("TelPhones", ""), paras);
            if (phones != "")
                where += " AND " + phones;
            string tags = InList("`TagId`", jsonPara.GetValueExt("TagIds", ""), paras);
            if (tags != "")
                where += " AND `Id` IN (SELECT `MemberId` FROM `MemberUserTags` WHERE `CompanyCode`=@p0 AND " + tags + ")";
            return PageQuery("SELECT `Id`,`OpenId`,`Phone`,`RealName`,`NickName`,`LevelName`,`ShopName`,`KFName` FROM `Member`" + where,
                "SELECT COUNT(1) FROM `Member`" + where, " ORDER BY `Id` DESC", paras, jsonPara);
        }

        /// <summary>
        /// 逗号分隔的值写成 字段 IN (参数...),没有值时为空
        /// </summary>
        private static string InList(string field, string values, List<object> paras)
        {
            // Values are split on commas and trimmed, with blanks and duplicates dropped, so "3,
            // 5,,3" becomes 3 and 5.
            var list = values.Split(',').Select(v => v.Trim()).Where(v => v != "").Distinct().ToList();
            if (list.Count == 0)
                return "";
            // Placeholder names are numbered from the current count before the values are added.
            // With only companyCode in paras, the example gives "@p1,@p2", and AddRange then puts
            // 3 and 5 at those indices.
            string names = string.Join(",", list.Select((v, i) => "@p" + (paras.Count + i)));
            paras.AddRange(list);
            return field + " IN (" + names + ")";
        }

        /// <summary>
        /// 上传永久素材,返回media_id
        /// </summary>
        public string AddMpMaterial(string accessToken, string type, string fileName, string localName)
        {
            // The file is sent in the form field media, and type is added as a second query
            // argument.
            var result = JObject.Parse(HttpHelper.PostFile(WxUrl("cgi-bin/material/add_material", accessToken) + "&type=" + type, "media", fileName, localName));
            string mediaId = result.GetValueExt("media_id");
            // A reply without media_id counts as a failure and throws with WeChat's errmsg. Only a
            // success is recorded in WxMaterial, with its local name.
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
            // This endpoint reports failure with a nonzero errcode. A missing errcode counts as 0,
            // so the url is returned.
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
            // All four send methods post to the same mass-send endpoint; the JSON body supplied by
            // the caller decides the message kind.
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
