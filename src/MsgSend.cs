/*
 * Serves a member-messaging feature: it builds branch and staff filter lists, turns member
 * searches into OpenId lists, uploads media and articles, mass-sends news, image, card or text
 * messages, records send history, and stores article materials. Most public methods wrap their
 * result in a ResultMessage and return it as JSON. AddMpNews returns the raw API JObject because
 * SendMsgByOpenIds reads media_id from it. Each upload or send first exchanges the caller's token
 * for an access token through SyncFrom.GetAccessToken. After a successful send, a history insert
 * is queued on the thread pool with the msg_id from the API response, and MsgSendHistory later
 * pages those rows back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NewMem.utility;
using NewMem.Model;
using NewMem.DAL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NewMem.Sync;
using NewMem.Cache;

namespace NewMem.BLL
{
    public class MsgSend
    {
        /// <summary>
        /// Starts from the company's search conditions returned by the data layer and adds two
        /// arrays, Branchs and Salers, taken from the synced branch list and the user list (which
        /// includes users on leave).
        /// </summary>
        public string SearchCondition(UserInfo userInfo)
        {
            ResultMessage res = new ResultMessage();
            JObject resdata = new JObject();
            try
            {
                resdata = DALFactory<DAL.MsgSend>.Instance.SearchCondition(userInfo.CompanyCode);

                var allBranchs =  SyncFrom.GetBranchs(userInfo.CompanyCode, 1);
                var allUsers = SyncFrom.GetUsersWithLeave(userInfo.CompanyCode);

                // Branch-level users only see their own branch and its users, and only when the
                // company's access-control setting returns 1. In that case the two arrays are
                // filtered but not sorted. Otherwise every branch is kept and ordered with
                // IsBranch descending and then Id ascending, so entries with IsBranch 1 come
                // before those with 0.
                if (userInfo.IsBranch == 1 && BLLFactory<CompanyExtendedConfig>.Instance.AccessControl(userInfo.CompanyCode) == 1)
                {
                    // JArray.FromObject rebuilds a JArray from the filtered tokens so that the
                    // result can be reassigned to the same variables.
                    allBranchs = JArray.FromObject(allBranchs.Where(ti => ti.Value<int>("Id") == userInfo.BranchId));
                    allUsers = JArray.FromObject(allUsers.Where(ti => ti.Value<int>("BranchId") == userInfo.BranchId));
                }
                else
                {
                    allBranchs = JArray.FromObject(allBranchs.OrderByDescending(a => a.Value<int>("IsBranch")).ThenBy(a => a.Value<int>("Id")));
                }

                // Entries whose IsBranch is 0 get a fixed suffix added to Name. On the restricted
                // path this only happens if the user's own branch record has IsBranch 0. Only
                // properties of the items change, not the array itself, so enumerating while
                // editing is fine.
                foreach (JObject jo in allBranchs.Where(a => a.Value<int>("IsBranch") == 0))
                {
                    jo.SetProperty("Name", jo.GetValueExt("Name","") + "(平台)");
                }
                resdata.SetProperty("Branchs", allBranchs);
                resdata.SetProperty("Salers", allUsers);

                res.Data = resdata;
                return JsonConvert.SerializeObject(res);
            }
            catch (Exception ex)
            {
                // The full exception text is logged, and `throw;` rethrows the same exception to
                // the caller.
                Log.Error(this.GetType(), "获取会员搜索条件接口异常,msg=" + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Asks the data layer for every matching member in a single page. Data holds their
        /// OpenIds, and Message holds the comma-joined phone numbers from TelPhones that matched no
        /// member.
        /// </summary>
        public string MemberSearch(string comCode, JObject jsonPara)
        {
            ResultMessage res = new ResultMessage();
            // JObject.Add throws if the key already exists, so the caller's jsonPara must not
            // already carry PageIndex or PageSize. The caller's object is changed in place. The
            // page size of 1,000,000 makes one page cover all results.
            jsonPara.Add("PageIndex", 1);
            jsonPara.Add("PageSize", 1000000);
            JArray resdata = new JArray();
            
            try
            {
                JObject apiRes = DALFactory<DAL.MsgSend>.Instance.MemberSearch(comCode, jsonPara);
                JArray members = apiRes.GetValueExt<JArray>("Data");
                    
                // Example: TelPhones "138,139,,138" splits to ["138","139","","138"], Distinct
                // gives ["138","139",""], and dropping empties leaves ["138","139"]. If one member
                // has Phone "138", Message ends up as "139".
                List<string> phoneData = jsonPara.GetValueExt("TelPhones", "").Split(',').Distinct().Where(i => !string.IsNullOrEmpty(i)).ToList();

                foreach (JObject member in members)
                {
                    resdata.Add(member.GetValueExt<string>("OpenId"));
                    // List.Remove drops only the first match and does nothing when the phone is
                    // absent. Because the list was made distinct, one removal per member is
                    // enough.
                    phoneData.Remove(member.GetValueExt<string>("Phone"));
                }
                res.Message = string.Join(",", phoneData);
                res.Data = resdata;
                return JsonConvert.SerializeObject(res);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "会员查询接口异常,msg=" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Uses the same data-layer search as MemberSearch but keeps whatever paging the caller
        /// sent. It returns the whole API object as Data, with no OpenId extraction.
        /// </summary>
        public string MemberSearchResult(string comCode, JObject jsonPara)
        {
            ResultMessage res = new ResultMessage();
            
            try
            {
                JObject apiRes = DALFactory<DAL.MsgSend>.Instance.MemberSearch(comCode, jsonPara);
                res.Data = apiRes;
                return JsonConvert.SerializeObject(res);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "会员查询接口异常,msg=" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Uploads the local file with the fixed type "image" and returns the media id string in
        /// Data. This method has no try/catch, so failures reach the caller without being logged
        /// here.
        /// </summary>
        public string AddMpMaterial(string token, string fileName, string localName)
        {
            var access_token = SyncFrom.GetAccessToken(token);
            ResultMessage res = new ResultMessage();

            string MediaId = DALFactory<DAL.MsgSend>.Instance.AddMpMaterial(access_token, "image", fileName, localName);

            res.Data = MediaId;
            return JsonConvert.SerializeObject(res);
        }

        /// <summary>
        /// The request body is the caller's JObject serialized as-is. The raw response is logged
        /// and returned unwrapped so that SendMsgByOpenIds can read media_id and errcode.
        /// </summary>
        public JObject AddMpNews(string token, JObject data)
        {
            var access_token = SyncFrom.GetAccessToken(token);
            ResultMessage res = new ResultMessage();

            JObject resresult = DALFactory<DAL.MsgSend>.Instance.AddMpNews(access_token, data.ToString());

            Log.Info(this.GetType(), JsonConvert.SerializeObject(resresult));
            return resresult;
        }

        /// <summary>
        /// Uploads an image and returns the URL produced by the data layer in Data.
        /// </summary>
        public string AddMpImage(string token, string fileName, string localName)
        {
            var access_token = SyncFrom.GetAccessToken(token);
            ResultMessage res = new ResultMessage();

            var url = DALFactory<DAL.MsgSend>.Instance.AddMpImage(access_token, fileName, localName);

            res.Data = url;
            return JsonConvert.SerializeObject(res);
        }

        /// <summary>
        /// Only card_id is copied from the input, so any other fields in data are not sent. A
        /// missing errcode counts as 0, and only a positive errcode is turned into a failure
        /// message carrying errmsg. Otherwise the API's content field is returned in Data.
        /// </summary>
        public string AddMpCard(string token, JObject data)
        {
            var para = new JObject();
            para.Add("card_id", data.GetValueExt("card_id", ""));
            var access_token = SyncFrom.GetAccessToken(token);
            ResultMessage res = new ResultMessage();

            JObject resresult = DALFactory<DAL.MsgSend>.Instance.AddMpCard(access_token, para.ToString());
            if (resresult.GetValueExt<int>("errcode", 0) > 0)
                return Commons.ShowMessage(StatusEnum.添加失败, resresult.GetValueExt("errmsg", ""));
            res.Data = resresult.GetValueExt("content", "");

            return JsonConvert.SerializeObject(res);
        }

        /// <summary>
        /// Dispatches on MsgType: mpnews, image, wxcard or text. Each branch builds the request
        /// with touser set to the OpenIds array, a type-specific object and msgtype. If the API
        /// reports a non-zero errcode, the method logs it and returns a send-failure message with
        /// errmsg.
        /// </summary>
        public string SendMsgByOpenIds(string comCode, string token, JObject jsonPara)
        {
            var access_token = SyncFrom.GetAccessToken(token);
            
            JArray openids = jsonPara.GetValueExt<JArray>("OpenIds");
            string msgType = jsonPara.GetValueExt<string>("MsgType");
            ResultMessage res = new ResultMessage();

            JObject result = new JObject();
            JObject para = new JObject();
            // Every request carries a fresh clientmsgid: a GUID with the hyphens removed, so 32
            // hexadecimal characters.
            para.Add("clientmsgid", Guid.NewGuid().ToString().Replace("-", string.Empty));

            if (msgType == "mpnews")
            {
                JArray articles = jsonPara.GetValueExt<JArray>("Articles");
                JObject articleobj = new JObject();
                articleobj.Add("articles", articles);
                // News messages need uploading first. AddMpNews does its own token exchange, and
                // the media_id it returns is used both for the send and for the history lookup.
                JObject newsres = AddMpNews(token, articleobj);
                string mediaId = newsres.GetValueExt<string>("media_id");

                JObject mediaobj = new JObject();
                mediaobj.Add("media_id", mediaId);
                para.Add("touser", openids);
                para.Add("mpnews", mediaobj);
                para.Add("msgtype", msgType);
                para.Add("send_ignore_reprint", 0);

                result = DALFactory<DAL.MsgSend>.Instance.SendNewsMsg(access_token, para.ToString());
                if(result.GetValueExt<int>("errcode", 0) != 0)
                {
                    Log.Error(this.GetType(), "推送图文失败，接口返回信息："+ JsonConvert.SerializeObject(result));
                    return Commons.ShowMessage(StatusEnum.发送失败, result.GetValueExt("errmsg", ""));
                }

                // The history row is written in the background, and the success response does not
                // wait for it. The lambda captures result so that it can pass on the msg_id from
                // the send response.
                Task.Run(() =>
                {
                    SendMpNewsHistory(comCode, access_token, mediaId, result.GetValueExt<long>("msg_id"));
                });

            }
            else if (msgType == "image")
            {
                // The image branch expects jsonPara to contain an image object holding an existing
                // media_id. No upload happens here.
                string mediaId = jsonPara.GetValueExt<JObject>("image").GetValueExt<string>("media_id");
                JObject mediaobj = new JObject();
                mediaobj.Add("media_id", mediaId);
                para.Add("touser", openids);
                para.Add("image", mediaobj);
                para.Add("msgtype", msgType);

                result = DALFactory<DAL.MsgSend>.Instance.SendImageMsg(access_token, para.ToString());

                if (result.GetValueExt<int>("errcode", 0) != 0)
                {
                    Log.Error(this.GetType(), "推送图片失败，接口返回信息："+ JsonConvert.SerializeObject(result));
                    return Commons.ShowMessage(StatusEnum.发送失败, result.GetValueExt("errmsg", ""));
                }

                Task.Run(() =>
                {
                    SendMpImageHistory(comCode, mediaId, result.GetValueExt<long>("msg_id"));
                });
            }
            else if (msgType == "wxcard")
            {
                // The card branch reads card_id from the wxcard object and sends only that field.
                string cardId = jsonPara.GetValueExt<JObject>("wxcard").GetValueExt<string>("card_id");
                JObject cardobj = new JObject();
                cardobj.Add("card_id", cardId);
                para.Add("touser", openids);
                para.Add("wxcard", cardobj);
                para.Add("msgtype", msgType);

                result = DALFactory<DAL.MsgSend>.Instance.SendCardMsg(access_token, para.ToString());
                if (result.GetValueExt<int>("errcode", 0) != 0)
                {
                    Log.Error(this.GetType(), "推送卡券失败，接口返回信息："+ JsonConvert.SerializeObject(result));
                    return Commons.ShowMessage(StatusEnum.发送失败, result.GetValueExt("errmsg", ""));
                }

                Task.Run(() =>
                {
                    // The original token is passed here rather than access_token, because
                    // SendMpCardHistory calls SyncFrom.GetWxCards with it.
                    SendMpCardHistory(token, comCode, cardId, result.GetValueExt<long>("msg_id"));
                });
            }
            else if (msgType == "text")
            {
                // content is read only to become the history title. The whole text object is
                // forwarded to the API unchanged.
                string content = jsonPara.GetValueExt<JObject>("text").GetValueExt<string>("content");

                var textJP = jsonPara.GetValueExt<JObject>("text");
                para.Add("touser", openids);
                para.Add("text", textJP);

                para.Add("msgtype", msgType);

                result = DALFactory<DAL.MsgSend>.Instance.SendTextMsg(access_token, para.ToString());
                if (result.GetValueExt<int>("errcode", 0) != 0)
                {
                    Log.Error(this.GetType(), "推送文本失败，接口返回信息："+ JsonConvert.SerializeObject(result));
                    return Commons.ShowMessage(StatusEnum.发送失败, result.GetValueExt("errmsg", ""));
                }
                Task.Run(() =>
                {
                    SendMpTextHistory(comCode, content, result.GetValueExt<long>("msg_id"));
                });
            }

            // Reached after any branch whose send returned errcode 0.
            return Commons.ShowMessage(StatusEnum.success);
        }

        /// <summary>
        /// Fetches the news material back by media_id and inserts one history row per news item.
        /// Every row shares the same mediaId and msgId. Nothing is recorded if the lookup returns a
        /// non-zero errcode or has no news_item entries.
        /// </summary>
        public void SendMpNewsHistory(string comCode, string access_token, string mediaId, long msgId)
        {
            var para = new JObject();
            para.Add("media_id", mediaId);
            JObject mediaResult = DALFactory<DAL.MsgSend>.Instance.GetMpMaterial(access_token, para.ToString());
            if (mediaResult.GetValueExt<int>("errcode", 0) == 0)
            {
                JArray newsItems = mediaResult.GetValueExt<JArray>("news_item", new JArray());
                if (newsItems.Count > 0)
                {
                    foreach (JObject newsItem in newsItems)
                    {
                        MsgSendHistoryInfo info = new MsgSendHistoryInfo();
                        info.DateAdded= DateTime.Now;
                        info.CompanyCode= comCode;
                        info.Title= newsItem.GetValueExt("Title","");
                        info.MsgType = "mpnews";
                        info.MediaId = mediaId;
                        info.Result = "发送成功";
                        info.MsgId = msgId;
                        info.SentContent = newsItem.GetValueExt("url", "");
                        // Counts start at 0 on insert; this class never updates them.
                        info.SentCount = 0;
                        info.ErrorCount = 0;

                        DALFactory<DAL.MsgSend>.Instance.Insert(info);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the stored material record by MediaId so that its LocalUrl can be saved as
        /// SentContent. If there is no matching record, SentContent is an empty string.
        /// </summary>
        public void SendMpImageHistory(string comCode, string mediaId, long msgId)
        {
            var scMedia = new SearchCondition();
            scMedia.AddCondition("MediaId", mediaId, OperateType.等于);
            WxMaterialInfo info = DALFactory<DAL.WxMaterial>.Instance.FindByCondition(scMedia.ConditionStr);
            string imageUrl = string.Empty;
            if (info != null)
            {
                imageUrl = info.LocalUrl;
            }
            
            MsgSendHistoryInfo newsInfo = new MsgSendHistoryInfo();
            newsInfo.DateAdded = DateTime.Now;
            newsInfo.CompanyCode = comCode;
            newsInfo.Title = "图片";
            newsInfo.MsgType = "image";
            newsInfo.MediaId = mediaId;
            newsInfo.Result = "发送成功";
            newsInfo.MsgId = msgId;
            newsInfo.SentContent = imageUrl;
            newsInfo.SentCount = 0;
            newsInfo.ErrorCount = 0;

            DALFactory<DAL.MsgSend>.Instance.Insert(newsInfo);
        }

        /// <summary>
        /// Gets the card list through SyncFrom.GetWxCards. The row's Title is the title of the sent
        /// card, and SentContent is a JSON object holding NickName, HeadImg and CardTitle.
        /// </summary>
        public void SendMpCardHistory(string token, string comCode, string cardId, long msgId)
        {
            var paraObj = new JObject();
            string cardTitle = string.Empty;
            JObject viewObj = JObject.Parse(SyncFrom.GetWxCards(token));
            // A ResponseId of 0 (or a missing one) is treated as success. In any other case
            // paraObj stays empty, so SentContent becomes "{}" and Title becomes an empty string.
            if (viewObj.GetValueExt<int>("ResponseId", 0) == 0)
            {
                JObject dataObj = viewObj.GetValueExt<JObject>("Data");
                string NickName = dataObj.GetValueExt("NickName", "");
                string HeadImg = dataObj.GetValueExt("HeadImg", "");

                
                JArray cards = dataObj.GetValueExt<JArray>("Cards", new JArray());
                if (cards.Count > 0)
                {
                    // The matching card is chosen by CardId, and only the first match is used.
                    JObject cardObj = cards.FirstOrDefault(ti => ti.Value<string>("CardId") == cardId) as JObject;
                    cardTitle = cardObj.GetValueExt("Title", "");
                }
                paraObj.Add("NickName", NickName);
                paraObj.Add("HeadImg", HeadImg);
                paraObj.Add("CardTitle", cardTitle);
            }

            MsgSendHistoryInfo info = new MsgSendHistoryInfo();
            info.DateAdded = DateTime.Now;
            info.CompanyCode = comCode;
            info.Title = cardTitle;
            info.MsgType = "wxcard";
            info.MediaId = "";
            info.Result = "发送成功";
            info.MsgId = msgId;
            info.SentContent = paraObj.ToString();
            info.SentCount = 0;
            info.ErrorCount = 0;

            DALFactory<DAL.MsgSend>.Instance.Insert(info);
        }

        /// <summary>
        /// For text messages the content itself is stored as Title, and no media id or SentContent
        /// is recorded.
        /// </summary>
        public void SendMpTextHistory(string comCode, string content, long msgId)
        {
            MsgSendHistoryInfo info = new MsgSendHistoryInfo();
            info.DateAdded = DateTime.Now;
            info.CompanyCode = comCode;
            info.Title = content;
            info.MsgType = "text";
            info.MediaId = "";
            info.Result = "发送成功";
            info.MsgId = msgId;
            info.SentContent = "";
            info.SentCount = 0;
            info.ErrorCount = 0;

            DALFactory<DAL.MsgSend>.Instance.Insert(info);
        }


        /// <summary>
        /// Pages through this company's send history, filtered by MsgType and by a fuzzy Title
        /// match on Keys when those values are non-empty. PageIndex defaults to 1 and PageSize
        /// defaults to 15.
        /// </summary>
        public string MsgSendHistory(string comCode, JObject jsonPara)
        {
            ResultMessage res = new ResultMessage();
            JArray resDataList = new JArray();

            string Keys = jsonPara.GetValueExt("Keys","");
            string StartDate = jsonPara.GetValueExt("StartDate", "");
            string EndDate = jsonPara.GetValueExt("EndDate", "");
            string MsgType = jsonPara.GetValueExt("MsgType", "");
            int PageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
            int PageSize = jsonPara.GetValueExt<int>("PageSize", 15);

            var pi = new PageInfo() { PageIndex = PageIndex, PageSize = PageSize };
            var sc = new SearchCondition();
            sc.AddCondition("CompanyCode", comCode, OperateType.等于);
            if (!string.IsNullOrEmpty(MsgType))
            {
                sc.AddCondition("MsgType", MsgType, OperateType.等于);
            }
            if (!string.IsNullOrEmpty(Keys))
            {
                sc.AddCondition("Title", Keys, OperateType.模糊);
            }
            // The date filter is always added, with its value written as "start|end". When both
            // inputs are missing the value is just "|".
            sc.AddCondition("DateAdded", jsonPara.GetValueExt("StartDate", "") + "|" + jsonPara.GetValueExt("EndDate", "") , OperateType.时间区间);
            

            List<MsgSendHistoryInfo> infoList = DALFactory<DAL.MsgSend>.Instance.List(sc.ConditionStr, pi);

            if(infoList.Count > 0)
            {
                // The rows are converted to a JArray through a JSON round trip. When the page is
                // empty, Data stays an empty array.
                resDataList = JArray.Parse(JsonConvert.SerializeObject(infoList));
            }

            // The PageInfo passed to List is serialized after the call, so any paging fields the
            // data layer sets on it appear in the response next to Data.
            JObject newsAPI = JObject.Parse(JsonConvert.SerializeObject(pi));
            newsAPI.SetProperty("Data", resDataList);
            res.Data = newsAPI;
            return JsonConvert.SerializeObject(res);

        }


        /// <summary>
        /// Validates and stores a batch of article materials for the user's company. Nothing is
        /// inserted unless every article passes every check.
        /// </summary>
        public string ArticleMaterialAdd(UserInfo userInfo, JObject jsonPara)
        {
            try
            {
                JArray articles = jsonPara.GetValueExt("articles", new JArray());
                if (articles.Count == 0)
                    return Commons.ShowMessage(StatusEnum.参数错误, "素材不能为空");

                var cArtMaterialDal = NewMem.DAL.DALFactory<NewMem.DAL.CorpArticleMaterial>.Instance;
                List<CorpArticleMaterialInfo> realInfos = new List<CorpArticleMaterialInfo>();

                // Checks each article in order and stops at the first problem. Title, author,
                // cover_pic and content must all be non-empty, and cover_pic must begin with
                // "http", which also accepts "https".
                foreach (JObject item in articles)
                {
                    if (string.IsNullOrEmpty(item.GetValueExt("title","")))
                        return Commons.ShowMessage(StatusEnum.参数错误, "标题不能为空");

                    if (string.IsNullOrEmpty(item.GetValueExt("author","")))
                        return Commons.ShowMessage(StatusEnum.参数错误, "作者不能为空");

                    if (string.IsNullOrEmpty((item.GetValueExt("cover_pic",""))))
                        return Commons.ShowMessage(StatusEnum.参数错误, "封面图片不能为空");

                    if (!item.GetValueExt("cover_pic","").StartsWith("http"))
                        return Commons.ShowMessage(StatusEnum.参数错误, "封面图片必须为全路径");

                    if (string.IsNullOrEmpty(item.GetValueExt("content","")))
                        return Commons.ShowMessage(StatusEnum.参数错误, "内容不能为空");

                    realInfos.Add(new CorpArticleMaterialInfo()
                    {
                        title = item.GetValueExt("title",""),
                        author = item.GetValueExt("author", ""),
                        cover_pic = item.GetValueExt("cover_pic", ""),
                        content = item.GetValueExt("content",""),
                        CompanyCode= userInfo.CompanyCode,
                        forward_times=0
                    });
                }
                
                // Duplicates within the request are caught by comparing counts. For example,
                // titles "A","B","A" give 3 entries against 2 distinct values, so the request is
                // rejected.
                if (realInfos.Count != realInfos.Select(u => u.title).Distinct().Count())
                {
                    return Commons.ShowMessage(StatusEnum.参数错误, "标题不能重复");
                }

                var sc = new SearchCondition();
                sc.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
                // All the new titles are joined with commas into one contains-style condition,
                // scoped to the company. Any stored rows that come back are listed by title in the
                // error message.
                sc.AddCondition("title", string.Join(",", realInfos.Select(u => u.title)), OperateType.包含);
                var infos = cArtMaterialDal.List(sc.ConditionStr);
                if (infos.Count > 0)
                {
                    var existTitles = string.Join(",", infos.Select(u => u.title));
                    return Commons.ShowMessage(StatusEnum.参数错误, "以下标题系统中已存在：" + existTitles);
                }

                // Rows are inserted one at a time after every check has passed.
                foreach (var realInfo in realInfos)
                {
                    cArtMaterialDal.Insert(realInfo);
                }

                
                return Commons.ShowMessage(StatusEnum.success);
            }
            catch (Exception ex)
            {
                // The request parameters are logged together with the exception, and the exception
                // is then rethrown.
                Log.Error(this.GetType(), "添加素材接口出错，para=" + JsonConvert.SerializeObject(jsonPara), ex);
                throw;
            }
        }
    }
}
