/*
 * Stores IM chat messages and answers queries over them, with each public method returning a JSON
 * string built from a ResultMessage or from Commons.ShowMessage. ImMsgRecordInsert reads company
 * and user ids out of underscore-separated user ids, reshapes image content, may queue an
 * auto-reply on a background task, and then inserts the record. The query methods build
 * "kf_"/"wx_" user ids and parameter objects for the DAL's GetIMMsgRecord, GetChatedMembers or
 * GetChatedMemberCount. GetSalers and GetSalersMemberCount add a MemberCount to each login user
 * that SyncFrom returns. Each method catches its own errors, logs them with its input and returns
 * a 程序出错 message instead of throwing.
 */
using System;
using System.Linq;
using NewMem.DAL;
using NewMem.Model;
using NewMem.utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NewMem.Sync;
using System.Threading.Tasks;

namespace NewMem.BLL
{
    /// <summary>
    /// 保存会员、菜单上的IM聊天记录
    /// </summary>
    public class ImMsgRecord
    {
        /// <summary>
        /// Expects fromUserId and toUserId in the form prefix_company_id. For example, "kf_ABC_12"
        /// gives CompanyCode "ABC" and FromId "12". An id with fewer than three parts throws at the
        /// Split index, so the outer catch logs it and returns 程序出错 without inserting anything.
        /// </summary>
        public string ImMsgRecordInsert(ImMsgRecordInfo msg)
        {
            try
            {
                var _sendTime = DataConvert.ConvertLongToDateTime(msg.msgTimestamp, 0);
                string comCode = msg.fromUserId.Split('_')[1];
                string msgType = msg.objectName;
                // For image messages, the stored content is cut down to a JSON object holding only
                // the image URI under "content". For example, {"imageUri":"u","x":1} is stored as
                // {"content":"u"}, and a missing imageUri stores "". Every other message type is
                // kept unchanged.
                if (msgType == "RC:ImgMsg")
                {
                    JObject _imgCon = new JObject();
                    _imgCon.Add("content", JObject.Parse(msg.content).GetValueExt("imageUri", ""));
                    msg.content = _imgCon.ToString();
                }
                msg.CompanyCode = comCode;
                msg.DateAdded = _sendTime;
                msg.FromId = msg.fromUserId.Split('_')[2];
                msg.ToId = msg.toUserId.Split('_')[2];
                //发送欢迎语datetime diff hour greater 6
                try
                {
                    // The welcome check runs only when the sender id starts with "kf", ignoring
                    // case. Messages from any other prefix go straight to the insert.
                    if (msg.fromUserId.StartsWith("kf", StringComparison.OrdinalIgnoreCase))
                    {
                        var _sql = new SearchCondition();
                        _sql.AddCondition("CompanyCode", comCode);
                        // A record belongs to these two when its sender and receiver are both one
                        // of the two user ids, in either direction.
                        _sql.AddCondition("fromUserId", msg.fromUserId + "," + msg.toUserId, OperateType.包含);
                        _sql.AddCondition("toUserId", msg.fromUserId + "," + msg.toUserId, OperateType.包含);
                        // The auto-reply is sent only when no record between these two ids is
                        // less than 6 hours old, counted in whole hours by DATEDIFF. For example,
                        // a record from 5 hours 59 minutes ago stops the send.
                        _sql.AddCondition("DATEDIFF(HOUR,DateAdded,GETDATE())", "6", OperateType.小于);
                        // The check runs before the Insert below, so the current message is not
                        // counted against itself. If the order were reversed, the just-stored
                        // record would always be found and the reply would never be sent.
                        var _executeHi = DALFactory<NewMem.DAL.ImMsgRecord>.Instance.Exist(_sql.ConditionStr);
                        if (!_executeHi)
                        {
                            int bid = 0;
                            // A non-numeric ToId leaves bid at 0, and that 0 is passed on as it
                            // is.
                            int.TryParse(msg.ToId, out bid);
                            // The send is started and not awaited, so the insert goes ahead at
                            // once. An exception inside the task never reaches the surrounding
                            // catch.
                            Task.Factory.StartNew(() => SyncFrom.SendTmpMsg4SendReplyMessage(comCode, bid));
                        }
                    }
                }
                catch (Exception)
                { }
                DALFactory<NewMem.DAL.ImMsgRecord>.Instance.Insert(msg);
                return Commons.ShowMessage(StatusEnum.成功, "");
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "写入融云推送消息记录失败,para=" + JsonConvert.SerializeObject(msg) + ";errmsg=" + ex.Message);
                return Commons.ShowMessage(StatusEnum.程序出错, "");
            }
        }
        /// <summary>
        /// Returns the whole conversation between a member and the staff user in the member's KFId.
        /// Empty start and end dates and a page size of 100000 are passed so that the conversation
        /// comes back as a single page.
        /// </summary>
        public string ImMsgRecord4H5(MemberInfo memInfo)
        {
            ResultMessage rm = new ResultMessage();
            JArray memberChat = new JArray();
            try
            {
                string memUser = "wx_" + memInfo.CompanyCode + "_" + memInfo.Id.ToString();
                string kfUser = "kf_" + memInfo.CompanyCode + "_" + memInfo.KFId.ToString();
                var _imPara = new JObject
                {
                    {"memUser", memUser},
                    {"kfUser", kfUser},
                    {"startDate", ""},
                    {"endDate", ""},
                    {"pageIndex", 1},
                    {"pageSize", 100000}
                };
                var _memberResult = DALFactory<NewMem.DAL.ImMsgRecord>.Instance.GetIMMsgRecord(memInfo.CompanyCode, _imPara);
                // Only the "Data" array of the DAL result is returned, without its paging fields.
                // If "Data" is missing, rm.Data is null.
                memberChat = _memberResult.GetValueExt("Data", (JArray)null);
                rm.Data = memberChat;
                return JsonConvert.SerializeObject(rm);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "查询聊天记录失败,para=" + JsonConvert.SerializeObject(memInfo) + ";errmsg=" + ex.Message);
                return Commons.ShowMessage(StatusEnum.程序出错, "");
            }
        }

        public string GetSalersMemberCount(UserInfo userInfo, JObject jsonPara)
        {
            string keys = jsonPara.GetValueExt("Keys", "");
            int branchId = jsonPara.GetValueExt("BranchId", 0);
            ResultMessage rm = new ResultMessage();
            try
            {
                //只能查看自己门店
                if (userInfo.IsBranch == 1)//店员
                {
                    if (BLLFactory<CompanyExtendedConfig>.Instance.AccessControl(userInfo.CompanyCode) == 1)
                    {
                        if (userInfo.BranchId != branchId)
                        {
                            return Commons.ShowMessage(StatusEnum.程序出错, "抱歉您没有相关门店的操作权限");
                        }
                    }
                }
                var users = SyncFrom.GetLoginUsers(userInfo.CompanyCode).ToList();
                if (!string.IsNullOrEmpty(keys))
                {
                    // Keys is matched as a case-sensitive substring of each user's "Real" value.
                    users = users.Where(item => ((JObject)item).GetValueExt("Real", "").Contains(keys)).ToList();
                }
                // A BranchId of 0 or less means no branch filter is applied.
                if (branchId > 0)
                {
                    users = users.Where(item => ((JObject)item).GetValueExt("BranchId", 0) == branchId).ToList();
                }
                // All remaining user ids are sent in one DAL call, so the counts cost a single
                // query however many users there are.
                var chatedCounts = DALFactory<NewMem.DAL.ImMsgRecord>.Instance.GetChatedMemberCount(userInfo.CompanyCode, users.Select(item => ((JObject)item).GetValueExt("Id", 0)).ToArray());
                foreach (var u in users)
                {
                    JObject user = (JObject)u;
                    // KFID and Id are both read as strings before comparing, so a numeric KFID
                    // still matches a numeric Id.
                    JObject uch = chatedCounts.FirstOrDefault(item => ((JObject)item).GetValueExt("KFID", "") == user.GetValueExt("Id", "")) as JObject;
                    user.SetProperty<int>("MemberCount", uch.GetValueExt("MemberCount", 0));
                }
                rm.Data = users;
                return JsonConvert.SerializeObject(rm);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "查询店员记录失败,para=" + JsonConvert.SerializeObject(jsonPara) + ";errmsg=" + ex.Message);
                return Commons.ShowMessage(StatusEnum.程序出错, "");
            }
        }

        /// <summary>
        /// 按聊天记录查询店员列表
        /// </summary>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string GetSalers(string comCode, JObject jsonPara)
        {
            string keys = jsonPara.GetValueExt("Keys", "");
            ResultMessage rm = new ResultMessage();
            JArray memberArr = new JArray();
            JArray chatedInfo = new JArray();
            try
            {
                //为啥历史聊天没有只要引入所有店员
                JArray users = SyncFrom.GetLoginUsers(comCode);

                memberArr = users;
                if (!string.IsNullOrEmpty(keys))
                {
                    // When the company has no login users, memberArr stays as the empty list, and
                    // the result is an empty array.
                    if (users.Count > 0)
                    {
                        JArray selectedUsers = new JArray();
                        foreach (JObject user in users)
                        {
                            string userName = user.GetValueExt("Real", "");
                            if (userName.Contains(keys))
                            {
                                selectedUsers.Add(user);
                            }
                        }
                        memberArr = selectedUsers;
                    }
                }
                foreach (JObject user in memberArr)
                {
                    string _kfId = user.GetValueExt("Id", "");
                    var _mdSql = new SearchCondition();
                    _mdSql.AddCondition("CompanyCode", comCode);
                    _mdSql.AddCondition("KFId", _kfId);
                    var _mdProp = new JObject
                    {
                        {"kfUser", "kf_" + comCode + "_" + _kfId},
                        {"pageIndex", 1},
                        {"pageSize", 1000}
                    };
                    var mdResult = DALFactory<NewMem.DAL.ImMsgRecord>.Instance.GetChatedMembers(comCode, _mdProp);
                    var totalCount = mdResult.GetValueExt("TotalRows", 0);
                    // TotalRows is the member count, and it defaults to 0 when the result has no
                    // TotalRows field.
                    user.SetProperty("MemberCount", totalCount);
                    chatedInfo.Add(user);
                }
                rm.Data = chatedInfo;
                return JsonConvert.SerializeObject(rm);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "查询店员记录失败,para=" + JsonConvert.SerializeObject(jsonPara) + ";errmsg=" + ex.Message);
                return Commons.ShowMessage(StatusEnum.程序出错, "");
            }
        }

        /// <summary>
        /// 查询店员下会员列表
        /// </summary>
        /// <param name="comCode"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string GetMembersBySalerId(string comCode, JObject jsonPara)
        {
            var _kfId = jsonPara.GetValueExt("KFId", "");
            if (string.IsNullOrEmpty(_kfId))
            {
                return Commons.ShowMessage(StatusEnum.提示信息, "请选择店员!");
            }
            ResultMessage rm = new ResultMessage();
            JObject memberArr = new JObject();
            try
            {
                var _kfUser = "kf_" + comCode + "_" + _kfId;
                // This adds kfUser to the caller's own JObject. If jsonPara already holds a
                // "kfUser" property, JObject.Add throws, and the catch below logs the error and
                // returns 程序出错.
                jsonPara.Add("kfUser", _kfUser);
                memberArr = DALFactory<NewMem.DAL.ImMsgRecord>.Instance.GetChatedMembers(comCode, jsonPara);
                rm.Data = memberArr;
                return JsonConvert.SerializeObject(rm);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "查询会员列表失败,para=" + JsonConvert.SerializeObject(jsonPara) + ";errmsg=" + ex.Message);
                return Commons.ShowMessage(StatusEnum.程序出错, "");
            }
        }

        /// <summary>
        /// 查封退服务，查看聊天记录
        /// </summary>
        /// <param name="comCode"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string GetChatRecord(string comCode, JObject jsonPara)
        {
            JObject memberChat = new JObject();
            var _kfId = jsonPara.GetValueExt("KFId", "");
            var _memberId = jsonPara.GetValueExt("MemberId", "");
            var _startDate = jsonPara.GetValueExt<string>("StartDate", "");
            var _endDate = jsonPara.GetValueExt<string>("EndDate", "");
            var pageIndex = jsonPara.GetValueExt("PageIndex", 1);
            var pageSize = jsonPara.GetValueExt("PageSize", 15);
            ResultMessage rm = new ResultMessage();
            try
            {
                var memUser = "wx_" + comCode + "_" + _memberId;
                var kfUser = "kf_" + comCode + "_" + _kfId;
                var _imPara = new JObject
                {
                    {"memUser", memUser},
                    {"kfUser", kfUser},
                    {"startDate", _startDate},
                    {"endDate", _endDate},
                    {"pageIndex", pageIndex},
                    {"pageSize", pageSize}
                };
                // Unlike ImMsgRecord4H5, the whole DAL result object is returned, with its paging
                // fields, not only its Data array.
                memberChat = DALFactory<NewMem.DAL.ImMsgRecord>.Instance.GetIMMsgRecord(comCode, _imPara);
                rm.Data = memberChat;
                return JsonConvert.SerializeObject(rm);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "查询会员列表失败,para=" + JsonConvert.SerializeObject(jsonPara) + ";errmsg=" + ex.Message);
                return Commons.ShowMessage(StatusEnum.程序出错, "");
            }
        }
    }
}
