using System;
using NewMem.Model;
using Newtonsoft.Json.Linq;

namespace NewMem.DAL
{
    /// <summary>
    /// 群发消息及记录
    /// </summary>
    public class MsgSend : BaseDAL<MsgSendHistoryInfo>
    {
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
            throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start");
        }

        /// <summary>
        /// 新增永久图文素材
        /// </summary>
        public JObject AddMpNews(string accessToken, string json)
        {
            throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start");
        }

        /// <summary>
        /// 上传图文消息内的图片,返回url
        /// </summary>
        public string AddMpImage(string accessToken, string fileName, string localName)
        {
            throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start");
        }

        /// <summary>
        /// 卡券图文消息内容
        /// </summary>
        public JObject AddMpCard(string accessToken, string json)
        {
            throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start");
        }

        /// <summary>
        /// 按OpenId群发图文
        /// </summary>
        public JObject SendNewsMsg(string accessToken, string json)
        {
            throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start");
        }

        /// <summary>
        /// 按OpenId群发图片
        /// </summary>
        public JObject SendImageMsg(string accessToken, string json)
        {
            throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start");
        }

        /// <summary>
        /// 按OpenId群发卡券
        /// </summary>
        public JObject SendCardMsg(string accessToken, string json)
        {
            throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start");
        }

        /// <summary>
        /// 按OpenId群发文本
        /// </summary>
        public JObject SendTextMsg(string accessToken, string json)
        {
            throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start");
        }

        /// <summary>
        /// 获取永久素材
        /// </summary>
        public JObject GetMpMaterial(string accessToken, string json)
        {
            throw new NotImplementedException("Stand-ins for the outside systems, the project's clients of them, Redis, and the start");
        }
    }
}
