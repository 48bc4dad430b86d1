/*
 * Serves the member-facing H5 pages for the one member held in _memberInfo. Each public method
 * reads its input from a JObject, queries DAL and BLL factories or SyncFrom lookups, and returns a
 * string, mostly a serialized ResultMessage. Verification codes tie several methods together:
 * SendVerifyCode and SendVerifyCodeOnly store a code in Redis per phone through
 * SendVerifyCodeCore, and BindPhone, MemberRightsBagPay and ReceiveService compare that code and
 * remove it before they write members, bags or orders. BindPhone, ImproveMainInfo and
 * MemberMainInfo write the member they end with back to the Redis session through RedisForH5User,
 * and BindPhone and ImproveMainInfo also change _memberInfo in place. Most methods log and rethrow
 * on failure, while a few turn the exception into an error message instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NewMem.DAL;
using NewMem.Model;
using NewMem.utility;
using NewMem.Sync;
using NewMem.Cache;
using NewMem.IM;

namespace NewMem.BLL
{
    /// <summary>
    /// H5业务逻辑类
    /// </summary>
    public class H5
    {
        /// <summary>
        /// Session member every call runs for: its Id, CompanyCode, OpenId, Phone and KF fields
        /// drive each query below. BindPhone fills it and gives it a new Id on its new-member path,
        /// and ImproveMainInfo changes Gender and BirthDay on it.
        /// </summary>
        private MemberInfo _memberInfo;

        /// <summary>
        /// Keeps the given member object itself rather than a copy, so changes made by BindPhone or
        /// ImproveMainInfo are visible to the caller that passed it in.
        /// </summary>
        public H5(MemberInfo _memberInfo)
        {
            this._memberInfo = _memberInfo;
        }



        #region 会员详情
        /// <summary>
        /// 会员基本信息
        /// </summary>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string MemberMainInfo(JObject jsonPara, string redisKey)
        {
            var resultMessage = new ResultMessage();
            try
            {
                var jsonObj = new JObject();

                #region 普通会员
                #region 会员基本信息
                
                // The level table is read only when LevelId is positive; a zero LevelId or a
                // missing level row leaves _level at 0, and that 0 is reported as Level.
                MemberLevelInfo level = _memberInfo.LevelId > 0 ? DALFactory<MemberLevel>.Instance.FindByPrimaryKey(_memberInfo.LevelId.ToString()) : null;
                int _level = 0;
                if (level != null)
                {
                    _level = level.Level;
                }
                
                // The member row is reloaded from the database by Id. When Id is 0 or the row is
                // missing, jsonObj stays an empty object and the call still returns success with
                // empty Data.
                var memberInDB = _memberInfo.Id > 0 ? DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(_memberInfo.Id.ToString()) : null;
                
                if (memberInDB != null)
                {
                    // Round-tripping the entity through JSON puts every member column into the
                    // response, and the extra fields are then added to or removed from that
                    // object.
                    jsonObj = JObject.Parse(JsonConvert.SerializeObject(memberInDB));
                  
                    // The cached H5 session under redisKey is replaced with the freshly loaded
                    // row, so the session matches the database after this call.
                    RedisForH5User.SetH5UserFromRedis(redisKey, memberInDB);
                    
                    // Only the number of WeChat coupons found for this company and OpenId is
                    // returned, as VouchersCount; the coupons themselves are listed by MyVouchers.
                    var vouchers = DALFactory<WXCards>.Instance.GetCouponByOpenId(memberInDB.CompanyCode, memberInDB.OpenId);
                    jsonObj.SetProperty("VouchersCount", vouchers.Count);

                    jsonObj.SetProperty("Level", _level);
                    // Points is reported as the sum of both balances and ServicePoints is then
                    // dropped, so the client sees one figure. For example, Points 120 and
                    // ServicePoints 30 give Points 150.
                    jsonObj.SetProperty("Points", memberInDB.Points + memberInDB.ServicePoints);
                    jsonObj.Remove("ServicePoints");

                    // The company's AccessControl value is passed to the client unchanged under
                    // the name PointsToShop.
                    int pointConfig = BLLFactory<CompanyExtendedConfig>.Instance.AccessControl(memberInDB.CompanyCode);
                    jsonObj.SetProperty("PointsToShop", pointConfig);
                }

                // A missing member does not count as an error here: Data is the empty object built
                // above.
                resultMessage.Data = jsonObj;
                return JsonConvert.SerializeObject(resultMessage);
                #endregion
                #endregion
            }
            catch (Exception ex)
            {
                // The whole session member is serialized into the log line before the exception is
                // rethrown to the caller.
                Log.Error(GetType(), "会员基本信息接口异常,memberInfo=" + JsonConvert.SerializeObject(_memberInfo) + "msg=" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// H5订单凭据
        /// </summary>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string OrderProof(JObject jsonPara)
        {
            ResultMessage resultMessage = new ResultMessage();
            JObject data = new JObject();
            try
            {
                // The presale marker is removed from the code before the lookup and before the
                // barcode is drawn. For example, "[预售]A100" is searched and encoded as "A100".
                string orderCode = jsonPara.GetValueExt("OrderCode").Replace("[预售]","");
                // Width and height default to 0 when absent and go unchanged to
                // Commons.CreateBarCode.
                int width = jsonPara.GetValueExt<int>("Width", 0);
                int height = jsonPara.GetValueExt<int>("Height", 0);

                SearchCondition c = new SearchCondition();
                // Filtering on both OrderCode and the session member's Id means a code that
                // belongs to another member finds no row and ends in the not-found exception
                // below.
                c.AddCondition("OrderCode", orderCode, OperateType.Equal);
                c.AddCondition("MemberId", _memberInfo.Id.ToString(), OperateType.Equal);
                MemberOrderProofInfo orderInfo = DALFactory<MemberOrderProof>.Instance.FindByCondition(c.ConditionStr);
                if (orderInfo != null)
                {
                    // The shop address is not stored on the order, so it is taken from the
                    // company's branch list by matching the branch Id to the order's ShopId.
                    JArray branchs = SyncFrom.GetBranchs(orderInfo.CompanyCode);
                    JObject branch = (JObject)branchs.FirstOrDefault(ti =>
                    {
                        return ti.Value<int>("Id") == orderInfo.ShopId;
                    });
                    string ShopAddress = "";
                    // Falls back to null when the branch has no Address, and the null is written
                    // into the response as ShopAddress.
                    ShopAddress = branch.GetValueExt("Address", (string)null);
                    // Details is stored as JSON text; an empty string becomes an empty array and
                    // any other value is parsed, so malformed text raises an exception that ends
                    // in the catch below.
                    data = new JObject
                    {
                        {"OrderCode",orderInfo.OrderCode},
                        {"OrderDate",orderInfo.OrderDate},
                        {"BarCode",Commons.CreateBarCode(width,height,orderCode)},
                        {"ShopName",orderInfo.ShopName},
                        {"ShopAddress",ShopAddress},
                        {"KFName",orderInfo.UserNameAdded},
                        {"OrderMoney",orderInfo.OrderMoney},
                        {"Details",orderInfo.Details == "" ? new JArray() : JArray.Parse(orderInfo.Details)},
                        {"DepositMoney",orderInfo.DepositMoney}
                    };
                }
                else
                {
                    // This MyException is caught by the block below, logged and rethrown, so a
                    // missing order reaches the caller as an exception rather than an error
                    // message.
                    throw new MyException("未找到订单信息");
                }
                resultMessage.Data = data;
                return JsonConvert.SerializeObject(resultMessage);
            }
            catch (Exception ex)
            {
                Log.Error(GetType(), "H5订单凭据接口异常,msg=" + ex.ToString());
                throw ex;
            }
        }


        /// <summary>
        /// 线下订单消费记录详情
        /// </summary>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string OrderPreview(JObject jsonPara)
        {
            ResultMessage resultMessage = new ResultMessage();
            JObject data = new JObject();
            try
            {
                // Unlike OrderProof, the code is used exactly as sent, with no presale marker
                // removed and no barcode drawn.
                string orderCode = jsonPara.GetValueExt("OrderCode");
                SearchCondition c = new SearchCondition();
                c.AddCondition("OrderCode", orderCode, OperateType.Equal);
                c.AddCondition("MemberId", _memberInfo.Id.ToString(), OperateType.Equal);
                // The lookup is limited to the session member's orders in the consumption history
                // table, so another member's order code is not found.
                MemberConsumeHistoryInfo orderInfo = DALFactory<MemberConsumeHistory>.Instance.FindByCondition(c.ConditionStr);
                if (orderInfo != null)
                {
                    JArray branchs = SyncFrom.GetBranchs(orderInfo.CompanyCode);
                    JObject branch = (JObject)branchs.FirstOrDefault(ti =>
                    {
                        return ti.Value<int>("Id") == orderInfo.ShopId;
                    });
                    string ShopAddress = "";
                    ShopAddress = branch.GetValueExt("Address", (string)null);
                    // OrderMoney is reported before the discount by adding Discount back, and the
                    // discount is shown on its own. For example, a stored OrderMoney of 90 with
                    // Discount 10 shows OrderMoney 100 and DiscountMoney 10.
                    data = new JObject
                    {
                        {"OrderCode",orderInfo.OrderCode},
                        {"OrderDate",orderInfo.OrderDate},
                        {"ShopName",orderInfo.ShopName},
                        {"ShopAddress",ShopAddress},
                        {"KFName",orderInfo.UserNameAdded},
                        {"OrderMoney",orderInfo.OrderMoney+orderInfo.Discount},
                        {"Details",orderInfo.Details == "" ? new JArray() : JArray.Parse(orderInfo.Details)},
                        {"DiscountMoney",orderInfo.Discount}
                    };
                }
                else
                {
                    throw new MyException("未找到订单信息");
                }
                resultMessage.Data = data;
                return JsonConvert.SerializeObject(resultMessage);
            }
            catch (Exception ex)
            {
                Log.Error(GetType(), "H5订单消费记录接口异常,msg=" + ex.ToString());
                throw ex;
            }
        }
        #endregion

        #region 积分明细接口 PointsHistory
        /// <summary>
        /// 积分明细
        /// </summary>
        /// <returns></returns>
        public string PointsHistory(JObject jsonPara)
        {
            ResultMessage resultMessage = new ResultMessage();
            JArray jsonArray = new JArray();
            try
            {
                // Page defaults to 1 and size to 15 when the client sends no paging values.
                int PageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
                int PageSize = jsonPara.GetValueExt<int>("PageSize", 15);
                PageInfo page = new PageInfo()
                {
                    PageIndex= PageIndex,
                    PageSize = PageSize,
                    
                };
                SearchCondition c = new SearchCondition();

                c.AddCondition("MemberId", _memberInfo.Id.ToString(), OperateType.Equal);
                // Detail lines with zero points are left out, so only lines that earned or spent
                // points are listed.
                c.AddCondition("ProPoints", "0", OperateType.NotEqual);

                // The same page object is passed to the query and is serialized into the response
                // only afterwards, so any values the query sets on it reach the client.
                List<MemberConsumeDetailInfo> pList = DALFactory<MemberConsumeDetail>.Instance.List(c.ConditionStr,page );

                if (pList.Count > 0)
                {
                    foreach (var item in pList)
                    {
                        jsonArray.Add(new JObject
                        {
                            { "ProName",item.ProName},
                            {"OrderDate",item.DateAdded},
                            {"Points",item.ProPoints}
                        });
                    }
                }
                // The response's Data is the page object itself, with the point balance and the
                // rows added to it as extra properties.
                JObject pageJo = JObject.Parse(JsonConvert.SerializeObject(page));
                // The balance comes from the session member, not from this query, and holds Points
                // only, without the ServicePoints that MemberMainInfo adds to it.
                pageJo.SetProperty<decimal>("Points", _memberInfo.Points);
                pageJo.SetProperty<JArray>("Data", jsonArray);
                resultMessage.Data = pageJo;
                return JsonConvert.SerializeObject(resultMessage);
            }
            catch (Exception ex)
            {
                Log.Error(GetType(), "积分明细接口异常,msg=" + ex.ToString());
                throw ex;
            }
        }
        #endregion

        #region 门店列表接口 ShopList
        /// <summary>
        /// 门店列表
        /// </summary>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string ShopList(JObject jsonPara)
        {
            ResultMessage resultMessage = new ResultMessage();

            // Paging is read before the try block, so a failure here is not logged by this
            // method's catch.
            int PageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
            int PageSize = jsonPara.GetValueExt<int>("PageSize", 15);
            PageInfo page = new PageInfo()
            {
                PageIndex = PageIndex,
                PageSize = PageSize,
            };
            JArray result = new JArray();
            try
            {
                // All branches of the member's company are fetched at once, and paging is then
                // applied in memory below.
                JArray jarray = SyncFrom.GetBranchs(_memberInfo.CompanyCode);
                if (jarray.Count > 0)
                {
                    // RowId numbers the branches from 1 in the order SyncFrom returns them, before
                    // paging, so the numbers continue across pages. For example, page 2 with size
                    // 15 starts at RowId 16.
                    int row = 1;
                    foreach (JObject jo in jarray)
                    {
                        // JObject.Add throws when the key is already present, so this step
                        // requires the branch objects not to carry a RowId already.
                        jo.Add("RowId", row);
                        result.Add(jo);
                        row++;
                    }
                }
                // Commons.GetPagingInfo cuts the numbered list down to the requested page; the
                // page object is serialized afterwards with that page's rows as Data.
                JArray page1 = Commons.GetPagingInfo(result, page);
                JObject restj = JObject.Parse(JsonConvert.SerializeObject(page));
                restj.SetProperty<JArray>("Data", page1);
                resultMessage.Data = restj;
                return JsonConvert.SerializeObject(resultMessage);
            }
            catch (Exception ex)
            {
                Log.Error(GetType(), "门店列表接口异常,msg=" + ex.ToString());
                throw ex;
            }

        }
        #endregion

        #region 订单列表接口 OrderList
        /// <summary>
        /// 订单列表
        /// </summary>
        /// <returns></returns>
        public string OrderList(JObject jsonPara)
        {
            ResultMessage resultMessage = new ResultMessage();
            JArray jsonArray = new JArray();
            try
            {
                int PageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
                int PageSize = jsonPara.GetValueExt<int>("PageSize", 15);
            
                PageInfo page = new PageInfo()
                {
                    PageIndex = PageIndex,
                    PageSize = PageSize,
                };
                SearchCondition c = new SearchCondition();
             
                c.AddCondition("MemberId", _memberInfo.Id.ToString(), OperateType.Equal);
                // Only finished orders count, and orders with Source 3 are excluded from the list.
                c.AddCondition("Status", ((int)EnumOrderStatus.FinishOrder).ToString(), OperateType.Equal);
                c.AddCondition("Source", "3", OperateType.NotEqual);
                
                List<MemberConsumeHistoryInfo> pList = DALFactory<MemberConsumeHistory>.Instance.List(c.ConditionStr,page);

                if (pList.Count > 0)
                {
                    foreach (var item in pList)
                    {
                        // Online orders from the AddFromYoudian source get a fixed text label, and
                        // any other source is shown as its number in text; Details is parsed from
                        // JSON text as in OrderProof.
                        jsonArray.Add(new JObject
                        {
                            { "OrderCode",item.OrderCode},
                            {"OrderDate",item.OrderDate},
                            {"OrderMoney",item.OrderMoney},
                            {"Source",item.Source==(int)OrderSourceEnum.AddFromYoudian?"线上订单":item.Source.ToString()},
                            {"ShopName",item.ShopName},
                            {"Details",item.Details == "" ? new JArray() : JArray.Parse(item.Details)}
                        });
                    }
                }
                JObject pageJo = JObject.Parse(JsonConvert.SerializeObject(page));
                // TotalMoney is the session member's TotalOrderMoney, not a sum of the rows listed
                // on this page.
                pageJo.SetProperty<decimal>("TotalMoney", _memberInfo.TotalOrderMoney);
                pageJo.SetProperty<JArray>("Data", jsonArray);
                resultMessage.Data = pageJo;
                return JsonConvert.SerializeObject(resultMessage);
            }
            catch (Exception ex)
            {
                Log.Error(GetType(), "消费记录接口异常,msg=" + ex.ToString());
                throw ex;
            }
        }
        #endregion

        #region 专属客服接口 MyPersonalKF
        /// <summary>
        /// 专属客服信息
        /// </summary>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string MyPersonalKF(JObject jsonPara)
        {
            ResultMessage resultMessage = new ResultMessage();
            JObject jsonObj = new JObject();
            try
            {
                SearchCondition c = new SearchCondition();

                // Without an assigned staff member (KFId 0 or less) the response is an empty
                // object with success.
                if (_memberInfo.KFId > 0)
                {
                    // The staff member is found in the company's login users by Id, and that
                    // user's BranchId then picks the shop from the branch list.
                    JArray jarray = SyncFrom.GetLoginUsers(_memberInfo.CompanyCode);
                    if (jarray.Count > 0)
                    {
                        JObject kf = (JObject)jarray.FirstOrDefault(ti =>
                        {
                            return ti.Value<int>("Id") == _memberInfo.KFId;
                        });
                        JArray shops = SyncFrom.GetBranchs(_memberInfo.CompanyCode);
                        JObject shop = (JObject)shops.FirstOrDefault(ti =>
                        {
                            return ti.Value<int>("Id") == kf.GetValueExt("BranchId", 0);
                        });


                        // Each field falls back to an empty string when the key is missing from
                        // the staff or shop record.
                        jsonObj.SetProperty("RealName", kf.GetValueExt("Real", "", false));
                        jsonObj.SetProperty("Phone", kf.GetValueExt("Phone", "", false));
                        jsonObj.SetProperty("BranchName", shop.GetValueExt("Name", "", false));
                        jsonObj.SetProperty("BranchAddress", shop.GetValueExt("Address", "", false));
                        jsonObj.SetProperty("BranchPhone", shop.GetValueExt("Phone", "", false));
                    }
                }
                resultMessage.Data = jsonObj;

                return JsonConvert.SerializeObject(resultMessage);
            }
            catch (Exception ex)
            {
                Log.Error(GetType(), "专属客服接口异常,msg=" + ex.ToString());
                throw ex;

            }
        }
        #endregion

        #region IM云
        /// <summary>
        /// 获取im token
        /// </summary>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string GetIMToken(JObject jsonPara)
        {
            ResultMessage resultMessage = new ResultMessage();
            JObject jsonObj = new JObject();
            try
            {
                // A member with no bound phone gets the same six keys as a normal reply, all empty
                // strings, with success status, so the client can detect that no IM session is
                // possible.
                if (string.IsNullOrEmpty(_memberInfo.Phone))
                {
                    jsonObj.SetProperty("UserId", "");
                    jsonObj.SetProperty("UserName", "");
                    jsonObj.SetProperty("HeadImgUrl", "");
                    jsonObj.SetProperty("Token", "");
                    jsonObj.SetProperty("ToUserId", "");
                    jsonObj.SetProperty("ToUserName", "");
                    resultMessage.Data = jsonObj;
                    return JsonConvert.SerializeObject(resultMessage);
                }
                string openId = _memberInfo.OpenId;
                SearchCondition cons = new SearchCondition();
                cons.AddCondition("OpenId", openId, OperateType.Equal);
                cons.AddCondition("CompanyCode", _memberInfo.CompanyCode, OperateType.Equal);
                // The member is reloaded from the database by OpenId and company; when several
                // rows match, the one with the lowest Id is used.
                MemberInfo info = DALFactory<NewMem.DAL.Member>.Instance.List(cons.ConditionStr).OrderBy(u => u.Id).FirstOrDefault();
                if (info == null)
                {
                    return Commons.ShowMessage(StatusEnum.DbOptError, "未找到会员信息");
                }

                // The IM user client is built from the imkey and imsecret application settings.
                NewMem.IM.methods.User User = new NewMem.IM.methods.User(Commons.App("imkey"), Commons.App("imsecret"));
                // The IM user id is built from the company code and member Id. For example,
                // company C01 and member 42 give "wx_C01_42".
                string UserId = "wx_" + info.CompanyCode + "_" + info.Id.ToString();
                string UserName = info.NickName;
                // Only an empty string triggers the default avatar setting; any other value,
                // including null, is passed to the IM service as it is.
                string HeadImgUrl = info.AvatarUrl == "" ? Commons.App("wx_default_img") : info.AvatarUrl;
                try
                {
                    // A failure to get a token is logged and returned as a DbOptError message, not
                    // thrown, so the outer catch does not run for it.
                    string token = User.getToken(UserId, UserName, HeadImgUrl).getToken();

                    jsonObj.SetProperty("UserId", UserId);
                    jsonObj.SetProperty("UserName", UserName);
                    jsonObj.SetProperty("HeadImgUrl", HeadImgUrl);
                    jsonObj.SetProperty("Token", token);
                }
                catch (Exception ex)
                {
                    Log.Error(GetType(), "获取融云token失败 msg" + ex.Message);
                    return Commons.ShowMessage(StatusEnum.DbOptError, "获取融云token失败");
                }

                // ToUserId is filled only when the member has a staff member and that staff Id is
                // found among the company's login users; otherwise it is an empty string.
                if (info.KFId == 0)
                {
                    jsonObj.SetProperty("ToUserId", "");
                }
                else
                {
                    //客服是否有效
                    JArray kfs = SyncFrom.GetLoginUsers(_memberInfo.CompanyCode);
                    // An empty login-user list is treated like an unknown staff member, and
                    // ToUserId is left empty.
                    if (kfs.Count > 0)
                    {
                        JObject kf = (JObject)kfs.FirstOrDefault(ti =>
                        {
                            return ti.Value<int>("Id") == _memberInfo.KFId;
                        });
                        if (kf == null)
                        {
                            jsonObj.SetProperty("ToUserId", "");
                        }
                        else
                        {
                            // The staff IM id follows the member pattern with a kf prefix. For
                            // example, company C01 and KFId 7 give "kf_C01_7".
                            jsonObj.SetProperty("ToUserId", "kf_" + info.CompanyCode + "_" + info.KFId.ToString());
                        }
                    }
                    else
                    {
                        jsonObj.SetProperty("ToUserId", "");
                    }
                }

                // ToUserName is set from the database row in every branch, including the ones
                // where ToUserId is empty.
                jsonObj.SetProperty("ToUserName", info.KFName);
                resultMessage.Data = jsonObj;
                return JsonConvert.SerializeObject(resultMessage);
            }
            catch (Exception ex)
            {
                Log.Error(GetType(), "IM获取Token接口异常,memer=" + JsonConvert.SerializeObject(_memberInfo) + "msg=" + ex.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 获取im token
        /// </summary>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string GetIMToken1(JObject jsonPara)
        {
            ResultMessage resultMessage = new ResultMessage();
            JObject jsonObj = new JObject();
            try
            {
                if (string.IsNullOrEmpty(_memberInfo.Phone))
                {
                    jsonObj.SetProperty("UserId", "");
                    jsonObj.SetProperty("UserName", "");
                    jsonObj.SetProperty("HeadImgUrl", "");
                    jsonObj.SetProperty("Token", "");
                    jsonObj.SetProperty("ToUserId", "");
                    jsonObj.SetProperty("ToUserName", "");
                    resultMessage.Data = jsonObj;
                    return JsonConvert.SerializeObject(resultMessage);
                }
                string openId = _memberInfo.OpenId;
                SearchCondition cons = new SearchCondition();
                cons.AddCondition("OpenId", openId, OperateType.Equal);
                cons.AddCondition("CompanyCode", _memberInfo.CompanyCode, OperateType.Equal);
                MemberInfo info = DALFactory<NewMem.DAL.Member>.Instance.List(cons.ConditionStr).OrderBy(u => u.Id).FirstOrDefault();
                if (info == null)
                {
                    return Commons.ShowMessage(StatusEnum.DbOptError, "未找到会员信息");
                }
                // Unlike GetIMToken, this variant writes the whole reloaded member row to the info
                // log.
                Log.Info(GetType(), "Mem=" + JsonConvert.SerializeObject(info));
                // The client, user id and avatar are built exactly as in GetIMToken.
                NewMem.IM.methods.User User = new NewMem.IM.methods.User(Commons.App("imkey"), Commons.App("imsecret"));
                string UserId = "wx_" + info.CompanyCode + "_" + info.Id.ToString();
                string UserName = info.NickName;
                string HeadImgUrl = info.AvatarUrl == "" ? Commons.App("wx_default_img") : info.AvatarUrl;
                if (User == null)
                {
                    Log.Error(GetType(), "融云User失败" + JsonConvert.SerializeObject(User));
                    return Commons.ShowMessage(StatusEnum.DbOptError, "融云user失败");
                }

                string token;
                try
                {
                    // Here a token failure is rethrown after logging, so the outer catch logs it
                    // again and rethrows instead of returning an error message.
                    token = User.getToken(UserId, UserName, HeadImgUrl).getToken();
                    jsonObj.SetProperty("UserId", UserId);
                    jsonObj.SetProperty("UserName", UserName);
                    jsonObj.SetProperty("HeadImgUrl", HeadImgUrl);
                    jsonObj.SetProperty("Token", token);
                }
                catch (Exception ex)
                {
                    Log.Error(GetType(), "融云失败 msg" + ex.Message);
                    throw;
                }
                if (info.KFId == 0)
                {
                    jsonObj.SetProperty("ToUserId", "");
                }
                else
                {
                    // Unlike GetIMToken, the staff Id is not checked against the login-user list;
                    // any nonzero KFId produces a ToUserId.
                    jsonObj.SetProperty("ToUserId", "kf_" + info.CompanyCode + "_" + info.KFId.ToString());
                }
                jsonObj.SetProperty("ToUserName", info.KFName);

                resultMessage.Data = jsonObj;
                return JsonConvert.SerializeObject(resultMessage);
            }
            catch (Exception ex)
            {
                Log.Error(GetType(), "IM获取Token接口异常,memer=" + JsonConvert.SerializeObject(_memberInfo) + "msg=" + ex.ToString());
                throw ex;
            }
        }
        #endregion

        #region  绑定手机号 SendVerifyCode
        /// <summary>
        /// 发送短信验证码
        /// </summary>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string SendVerifyCode(JObject jsonPara)
        {
            // The phone is validated before any Redis or database access, so a badly formatted
            // number never counts against the send limit.
            var m= jsonPara.GetValueExt("Phone");
            if (!Validator.IsPhone(m))
            {
              return  Commons.ShowMessage(StatusEnum.ParaError,"手机号格式不正确"   );
            }

            try
            {
                // RedisForVerifyCode.IsAllowSend decides per phone number whether another send is
                // allowed yet; a refused request gets a ParaError message.
                if (!RedisForVerifyCode.IsAllowSend(m))
                {
                    return  Commons.ShowMessage(StatusEnum.ParaError,"发送过快请稍后重试"   );
                }
                
                // A member whose session already carries a phone cannot start binding again.
                if (!string.IsNullOrEmpty(_memberInfo.Phone))
                {
                    return Commons.ShowMessage(StatusEnum.ParaError, "该用户已经绑定过手机号");
                }

                var VipMemDAL = DALFactory<NewMem.DAL.Member>.Instance;
                SearchCondition cons = new SearchCondition();
                cons.AddCondition("CompanyCode", _memberInfo.CompanyCode, OperateType.Equal);
                cons.AddCondition("OpenId", _memberInfo.OpenId, OperateType.Equal);
                // The request is refused when any member row with this company and the session
                // OpenId already exists.
                if (VipMemDAL.Exist(cons.ConditionStr))
                {
                    return Commons.ShowMessage(StatusEnum.ParaError, "此微信号已经被其他会员绑定，请更换微信号");
                }

                // This second query looks for another member holding the requested phone in the
                // same company, skipping rows whose OpenId is a single space.
                cons = new SearchCondition();
                cons.AddCondition("CompanyCode", _memberInfo.CompanyCode, OperateType.Equal);
                cons.AddCondition("Phone", m, OperateType.Equal);
                cons.AddCondition("OpenId", " ", OperateType.NotEqual);
                MemberInfo mem2 = VipMemDAL.List(cons.ConditionStr).OrderBy(u => u.Id).FirstOrDefault();
                // A phone held by a row with the same OpenId passes; only a row with a different
                // OpenId blocks the send.
                if (mem2 != null && mem2.OpenId != _memberInfo.OpenId)
                {
                    return Commons.ShowMessage(StatusEnum.ParaError, "该手机号已经被其他用户使用");
                }

                // All checks passed, so the shared core method sends the code and stores it for
                // later comparison.
                return SendVerifyCodeCore(jsonPara, m, _memberInfo.CompanyCode);
            }
            catch (Exception ex)
            {
                Log.Error(GetType(), string.Format("发送短信失败，参数：{0}，异常={1}", jsonPara, ex));
                throw ex;
            }
        }
        /// <summary>
        /// 发送短信验证码
        /// </summary>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string SendVerifyCodeOnly(JObject jsonPara)
        {
            // Only the phone format and the send rate are checked here; none of SendVerifyCode's
            // binding checks run before the code is sent.
            var m = jsonPara.GetValueExt("Phone");
            if (!Validator.IsPhone(m))
            {
                return Commons.ShowMessage(StatusEnum.ParaError, "手机号格式不正确");
            }

            try
            {
                if (!RedisForVerifyCode.IsAllowSend(m))
                {
                    return Commons.ShowMessage(StatusEnum.ParaError, "发送过快请稍后重试");
                }
                return SendVerifyCodeCore(jsonPara, m, _memberInfo.CompanyCode);
            }
            catch (Exception ex)
            {
                Log.Error(GetType(), string.Format("发送短信失败，参数：{0}，异常={1}", jsonPara, ex));
                throw ex;
            }
        }
        /// <summary>
        /// 发送验证码短信核心方法
        /// </summary>
        /// <param name="jsonPara"></param>
        /// <param name="phone"></param>
        /// <param name="companyCode"></param>
        /// <returns></returns>
        private string SendVerifyCodeCore(JObject jsonPara, string phone, string companyCode)
        {
            // The ProductionEnvironment setting decides whether a real SMS is sent; only the value
            // "1" selects the production branch.
            string productionEnvironment = Commons.App("ProductionEnvironment");
            string code;
            JObject sendRestult;
            if (productionEnvironment.Equals("1", StringComparison.OrdinalIgnoreCase))
            {
                var tpl = "sms-tmpl-PLACEHOLDER";
                var tplid = "1012";
                // Four bytes from the cryptographic random number generator supply the number the
                // code is derived from.
                byte[] randomBytes = new byte[4];
                using (var rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(randomBytes);
                }
                // The unsigned value modulo 899999 lies in 0 to 899998, and adding 100000 gives a
                // six-digit code from 100000 to 999998. For example, a remainder of 23456 gives
                // "123456".
                code = (BitConverter.ToUInt32(randomBytes, 0) % 899999 + 100000).ToString();
                JObject para = new JObject
                {
                    {"code",code }
                };
                // Commons.SendSms returns JSON text; text that cannot be parsed throws, and the
                // exception reaches the calling method's catch, which logs and rethrows it.
                sendRestult = JObject.Parse(Commons.SendSms(phone, tpl, para, tplid, companyCode));
            }
            else
            {
                // Outside production no SMS is sent: the code is the fixed value set here and a
                // reply object is built by hand that passes the success check below.
                code = "111111";
                sendRestult = new JObject
                {
                    {"ResponseID",0 }
                };
            }
            
            // ResponseID 0 counts as success, and a reply without ResponseID also reads as 0. Only
            // on success is the code stored in Redis under the phone, which is what BindPhone,
            // MemberRightsBagPay and ReceiveService later compare against.
            if (sendRestult != null && sendRestult.GetValueExt<int>("ResponseID", 0) == 0)
            {
                RedisForVerifyCode.SetVerifyCode(phone, code);
                return Commons.ShowMessage(StatusEnum.Success);
            }
            // On failure nothing is stored, so a code the user might still receive cannot be used.
            Log.Info(GetType(), string.Format("发送短信失败，参数：{0}，接口返回={1}", jsonPara, sendRestult));
            return Commons.ShowMessage(StatusEnum.DbOptError, "短信发送失败");
        }

        /// <summary>
        /// 绑定手机号
        /// </summary>
        /// <param name="cookieKey"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string BindPhone(string cookieKey, JObject jsonPara)
        {
            try
            {
                // Both values are read as strings; when either is empty the method skips all work
                // and returns the message at the end.
                string verifyCode = jsonPara.GetValueExt("VerifyCode");
                string phone = jsonPara.GetValueExt("Phone");
                // Everything from here to the success message runs only when both phone and code
                // were sent.
                if (phone != "" && verifyCode != "")
                {


                    var VipMemDAL = DALFactory<NewMem.DAL.Member>.Instance;
                    SearchCondition cons = new SearchCondition();
                    cons.AddCondition("CompanyCode", _memberInfo.CompanyCode, OperateType.Equal);
                    cons.AddCondition("OpenId", _memberInfo.OpenId, OperateType.Equal);
                    // The same OpenId existence check as in SendVerifyCode runs again here, before
                    // the code is compared.
                    if (VipMemDAL.Exist(cons.ConditionStr))
                    {
                        return Commons.ShowMessage(StatusEnum.ParaError, "此微信号已经被其他会员绑定，请更换微信号");
                    }


                    // The code is removed only after it matches, so a wrong code leaves the stored
                    // one usable for another try. Removal comes before any database write, so a
                    // later failure still uses up the code.
                    string _VerifyCode = RedisForVerifyCode.GetVerifyCode(phone);
                    if (!verifyCode.Equals(_VerifyCode))
                    {
                        return Commons.ShowMessage(StatusEnum.ParaError, "验证码错误");
                    }
                    RedisForVerifyCode.RemoveVerifyCode(phone);
                    Log.Info(GetType(), "member=" + JsonConvert.SerializeObject(_memberInfo));
                    cons = new SearchCondition();
                    cons.AddCondition("Phone", phone, OperateType.Equal);
                    cons.AddCondition("CompanyCode", _memberInfo.CompanyCode, OperateType.Equal);
                    // The member who already holds this phone in the company is looked up; the
                    // lowest Id wins when several match, and the result decides between updating
                    // that row and inserting the session member.
                    MemberInfo mem2 = VipMemDAL.List(cons.ConditionStr).OrderBy(u => u.Id).FirstOrDefault();
                    int ShopId = 0;
                    string ShopName = "";
                    // A shop is taken from the assigned staff member only when that user record is
                    // flagged IsBranch 1; otherwise ShopId stays 0 and the shop steps below are
                    // skipped.
                    if (_memberInfo.KFId > 0)
                    {
                        JArray kfs = SyncFrom.GetLoginUsers(_memberInfo.CompanyCode);
                        JObject kf = (JObject)kfs.FirstOrDefault(ti =>
                        {
                            return ti.Value<int>("Id") == _memberInfo.KFId;
                        });
                        if (kf != null)
                        {
                            if (kf.GetValueExt<int>("IsBranch", 0) == 1)
                            {
                                ShopId = kf.GetValueExt<int>("BranchId", 0);
                                ShopName = kf.GetValueExt<string>("BranchName");
                            }
                        }
                    }

                    // AccessControl 1 switches on the per-shop member records and per-shop state
                    // logging further down.
                    int isAccessAll = BLLFactory<CompanyExtendedConfig>.Instance.AccessControl(_memberInfo.CompanyCode);

                    #region 新建会员
                    int memId = 0;
                    #region 如果系统已存在会员
                    // Existing member path: the phone owner's row takes over the session's OpenId,
                    // nickname and avatar and keeps its own Id, which becomes memId.
                    if (mem2 != null)
                    {
                        memId = mem2.Id;
                        //系统已存在会员
                        //更新openid,微信昵称，头像
                        JObject updateObj = new JObject
                        {
                            { "OpenId", _memberInfo.OpenId},
                            { "NickName", _memberInfo.NickName},
                            { "AvatarUrl", _memberInfo.AvatarUrl}
                        };
                        // The card number is filled with the phone only when the row has none, so
                        // an existing card number is kept.
                        if (string.IsNullOrEmpty(mem2.VipCardNum))
                        {
                            updateObj.Add("VipCardNum", phone);
                            mem2.VipCardNum = phone;
                        }
                        // The staff member and shop are overwritten only when a shop was found
                        // above; otherwise the row keeps its own ShopId and KFId.
                        if (ShopId > 0)
                        {
                            updateObj.Add("ShopId", ShopId);
                            updateObj.Add("ShopName", ShopName);
                            updateObj.Add("KFId", _memberInfo.KFId);
                            updateObj.Add("KFName", _memberInfo.KFName);

                            mem2.ShopId = ShopId;
                            mem2.ShopName = ShopName;
                            mem2.KFId = _memberInfo.KFId;
                            mem2.KFName = _memberInfo.KFName;
                        }
                        cons = new SearchCondition();
                        cons.AddCondition("Id", memId.ToString(), OperateType.Equal);
                        // Only the fields gathered in updateObj are written, matched on the row
                        // Id.
                        VipMemDAL.UpdateByCondition(updateObj.ToString(), cons.ConditionStr);

                        // With AccessControl on, one Join state-change entry is written for each
                        // of this member's shop records that has orders, using that record's shop
                        // and staff member.
                        if (isAccessAll == 1)
                        {
                            //会员归属门店统计
                            cons = new SearchCondition();
                            cons.AddCondition("CompanyCode", _memberInfo.CompanyCode, OperateType.Equal);
                            cons.AddCondition("MemberId", memId.ToString(), OperateType.Equal);
                            cons.AddCondition("TotalOrderCount", "0", OperateType.GreaterThan);
                            // The query covers shop records of this member in this company with
                            // TotalOrderCount above 0; when none exist, nothing is logged.
                            List<MemberInShopDetailInfo> localShops = DALFactory<MemberInShopDetail>.Instance.List(cons.ConditionStr);
                            if (localShops.Any())
                            {
                                MemberStateChangeLog log = DALFactory<MemberStateChangeLog>.Instance;
                                foreach (var localShop in localShops)
                                {
                                    log.Insert(new MemberStateChangeLogInfo
                                    {
                                        CompanyCode = mem2.CompanyCode,
                                        ExtendedId = memId.ToString(),
                                        ExtendedType = (int)EnumExtendedType.Join,
                                        State = (int)EnumState.Join,
                                        MemberType = (int)EnumMemberType.NormalMem,
                                        BranchId = localShop.ShopId,
                                        UserId = localShop.KFId
                                    });
                                }
                            }
                        }
                        else
                        {
                            // With AccessControl off, one Join entry is logged only when the
                            // member already has orders, using the row's ShopId and KFId, which
                            // may have just been replaced at the shop step above.
                            if (mem2.TotalOrderCount > 0)
                            {
                                //会员归属门店统计
                                var log = DALFactory<MemberStateChangeLog>.Instance;
                                log.Insert(new MemberStateChangeLogInfo
                                {
                                    CompanyCode = mem2.CompanyCode,
                                    ExtendedId = memId.ToString(),
                                    ExtendedType = (int)EnumExtendedType.Join,
                                    State = (int)EnumState.Join,
                                    MemberType = (int)EnumMemberType.NormalMem,
                                    BranchId = mem2.ShopId,
                                    UserId = mem2.KFId
                                });
                            }
                        }


                        // The in-memory row is aligned with the update before it is cached; Status
                        // is set only on this copy, as the update above did not include it.
                        mem2.OpenId = _memberInfo.OpenId;
                        mem2.NickName = _memberInfo.NickName;
                        mem2.AvatarUrl = _memberInfo.AvatarUrl;
                        mem2.Status = (int)MemberStatusEnum.Enable;
                        //返回成功
                        RedisForH5User.SetH5UserFromRedis(cookieKey, mem2);
                    }
                    #endregion
                    #region 新增会员
                    else
                    {
                        // New member path: the session member itself is completed and inserted. A
                        // missing staff member is only logged and does not stop the insert.
                        if (_memberInfo.KFId == 0)
                        {
                            Log.Info(GetType(), "客服没有保存进来");
                        }
                        _memberInfo.Phone = phone;
                        _memberInfo.DateAdded = DateTime.Now;
                        _memberInfo.Status = (int)MemberStatusEnum.Enable;
                        _memberInfo.VipCardNum = phone;
                        _memberInfo.UserIdAdded = _memberInfo.KFId;
                        _memberInfo.UserNameAdded = _memberInfo.KFName;
                        _memberInfo.ShopId = ShopId;
                        _memberInfo.ShopName = ShopName;
                        // Source 0 means the session did not record where the member came from, so
                        // the member is treated as having joined through WeChat.
                        if (_memberInfo.Source == 0)
                        {
                            //默认公众号入会
                            _memberInfo.Source = (int)MemberSourceEnum.AddFromWechat;
                        }
                        // The new identity is written into both _memberInfo.Id and memId, so the
                        // cached session and the shop step below use the real Id.
                        var tmpId = VipMemDAL.InsertRetIdentity(_memberInfo);
                        memId = _memberInfo.Id = DataConvert.ToInt32(tmpId.ToString());

                        //返回成功
                        RedisForH5User.SetH5UserFromRedis(cookieKey, _memberInfo);
                    }
                    #endregion

                    // The shop record is kept in step only when a shop was found and AccessControl
                    // is on: it is inserted when this member has none for that shop, or its staff
                    // member is replaced when it differs.
                    if (ShopId > 0)
                    {
                        if (isAccessAll == 1)
                        {
                            //会员归属门店统计
                            cons = new SearchCondition();
                            cons.AddCondition("CompanyCode", _memberInfo.CompanyCode, OperateType.Equal);
                            cons.AddCondition("MemberId", memId.ToString(), OperateType.Equal);
                            cons.AddCondition("ShopId", ShopId.ToString(), OperateType.Equal);
                            MemberInShopDetail localShop = DALFactory<MemberInShopDetail>.Instance;
                            // The lookup key is company, member and shop, so each member has at
                            // most one record per shop through this path.
                            MemberInShopDetailInfo localShopInfo = localShop.FindByCondition(cons.ConditionStr);
                            if (localShopInfo == null)
                            {
                                localShopInfo = new MemberInShopDetailInfo
                                {
                                    CompanyCode = _memberInfo.CompanyCode,
                                    MemberId = memId,
                                    ShopId = ShopId,
                                    ShopName = ShopName,
                                    KFId = _memberInfo.KFId,
                                    KFName = _memberInfo.KFName,
                                    UserIdAdded = _memberInfo.KFId,
                                    UserNameAdded = _memberInfo.KFName
                                };
                                localShop.Insert(localShopInfo);
                            }
                            else
                            {
                                // An existing record is rewritten only when its staff member
                                // differs, using the same company, member and shop condition as
                                // the lookup.
                                if (localShopInfo.KFId != _memberInfo.KFId)
                                {
                                    JObject updateObj = new JObject
                                    {
                                        { "KFId", _memberInfo.KFId},
                                        { "KFName", _memberInfo.KFName}
                                    };
                                    localShop.UpdateByCondition(updateObj.ToString(), cons.ConditionStr);
                                }
                            }
                        }
                    }

                    #endregion
                    return Commons.ShowMessage(StatusEnum.Success);
                }
                // Reached only when the phone or the code was empty.
                return Commons.ShowMessage(StatusEnum.ParaError, "手机号或验证码不能为空");
            }
            catch (Exception ex)
            {
                // Unlike most methods here, a failure is not rethrown: the exception message goes
                // back to the client as a DbOptError result.
                Log.Error(GetType(), ex.Message, ex);

                return Commons.ShowMessage(StatusEnum.DbOptError, ex.Message);
            }
        }
        #endregion

        #region 完善/修改会员基本资料 ImproveMainInfo
        /// <summary>
        /// 完善/修改会员基本资料
        /// </summary>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string ImproveMainInfo(string cookieKey, JObject jsonPara)
        {

            //微信号
            string openId = _memberInfo.OpenId;

            try
            {
                SearchCondition cons = new SearchCondition();
                cons.AddCondition("CompanyCode", _memberInfo.CompanyCode, OperateType.Equal);
                cons.AddCondition("OpenId", openId, OperateType.Equal);
                // The member is looked up by OpenId and company, lowest Id first. When none is
                // found nothing is written, yet the method still returns success.
                MemberInfo mem = DALFactory<NewMem.DAL.Member>.Instance.List(cons.ConditionStr).OrderBy(u => u.Id).FirstOrDefault();
                if (mem != null)
                {
                    // Gender defaults to 0 when absent; BirthDay is taken as text and stored
                    // without any format check.
                    int gender = jsonPara.GetValueExt<int>("Gender", 0);
                    string birthDay = jsonPara.GetValueExt("BirthDay");

                    var updateObj = new JObject
                                {
                                    { "Gender", gender},
                                    { "BirthDay", birthDay}
                                };
                    cons = new SearchCondition();
                    cons.AddCondition("Id", mem.Id.ToString(), OperateType.Equal);
                    // Only Gender and BirthDay are written, matched on the found row's Id.
                    DALFactory<NewMem.DAL.Member>.Instance.UpdateByCondition(updateObj.ToString(), cons.ConditionStr);


                    // The session object is given the same values and written back to Redis under
                    // cookieKey, so later reads of the session see the change.
                    _memberInfo.Gender = gender;
                    _memberInfo.BirthDay = birthDay;

                    RedisForH5User.SetH5UserFromRedis(cookieKey, _memberInfo);
                }

                return Commons.ShowMessage(StatusEnum.Success);
            }
            catch (Exception ex)
            {
                Log.Error(GetType(), "H5完善基本资料失败,errmsg=" + ex.Message);
                throw ex;
            }
        }
        #endregion


        /// <summary>
        /// 获取微信端JSAPI分享签名
        /// </summary>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string GetWechatSign(JObject jsonPara)
        {
            try
            {
                ResultMessage response = new ResultMessage();
                string sign_url = jsonPara.GetValueExt("Url");

                JObject jsondata = new JObject();
                //获取AppId,AppSecret
                JObject jsonSetting = DALFactory<PaySetting>.Instance.GetPaySetting(_memberInfo.CompanyCode);
                if (jsonSetting != null)
                {
                    string app_id = jsonSetting.GetValueExt("AppId");
                    string app_secret = jsonSetting.GetValueExt("AppSecret");

                    // Both values must be present; otherwise Data stays an empty object and the
                    // call still succeeds.
                    if (!string.IsNullOrEmpty(app_id) && !string.IsNullOrEmpty(app_secret))
                    {

                        jsondata = Commons.GetWechatSign(app_id, app_secret, sign_url);
                    }
                }
                response.Data = jsondata;
                return JsonConvert.SerializeObject(response);
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as MyException carrying only the message, with no log
                // entry here.
                throw new MyException(ex.Message);
            }
        }





        #region 我的会员权益 MyRightsBag
        /// <summary>
        /// 会员领取的礼包列表和权益
        /// </summary>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string MyRightsBag(JObject jsonPara)
        {

            ResultMessage resultMessage = new ResultMessage();
            JObject jsonObj = new JObject();
            JArray jsondata = new JArray();
            try
            {
                int pageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
                // The default page size here is 3, smaller than the 15 used by the other list
                // methods.
                int pageSize = jsonPara.GetValueExt<int>("PageSize", 3);
                PageInfo page = new PageInfo()
                {
                    PageIndex = pageIndex,
                    PageSize = pageSize
                };

                var openId = _memberInfo.OpenId;

                SearchCondition whereParam = new SearchCondition();
                whereParam.AddCondition("OpenId", openId, OperateType.Equal);
                whereParam.AddCondition("CompanyCode", _memberInfo.CompanyCode, OperateType.Equal);
                // The member is reloaded by OpenId and company; when none exists, an empty page is
                // returned as success.
                var member = DALFactory<NewMem.DAL.Member>.Instance.List(whereParam.ConditionStr).OrderBy(u => u.Id).FirstOrDefault();
                if (member == null)
                {
                    // SetProperty is chained on the parsed page object, so the empty Data array is
                    // attached in one expression.
                    resultMessage.Data = JObject.Parse(JsonConvert.SerializeObject(page)).SetProperty<JArray>("Data", jsondata);
                    return JsonConvert.SerializeObject(resultMessage);
                }


                whereParam = new SearchCondition();
                whereParam.AddCondition("MemberId", member.Id.ToString(), OperateType.Equal);
                // The member's bags are paged at the database; every bag on the page is then
                // expanded with its own rights and voucher queries.
                List<MemberUserRightsBagsInfo> lists = DALFactory<MemberUserRightsBags>.Instance.List(whereParam.ConditionStr, page);

                if (lists.Count > 0)
                {
                    foreach (MemberUserRightsBagsInfo mub in lists)
                    {
                        string sourceOrder = mub.SourceOrder ?? "";
                        // BagId values of 0 or below are not looked up. ReceiveService stores the
                        // service config Id negated, so those bags always take the placeholder
                        // path below.
                        MemberRightsBagInfo bag = mub.BagId > 0
                            ? DALFactory<MemberRightsBag>.Instance.FindByPrimaryKey(mub.BagId.ToString())
                            : null;
                        // The placeholder uses the stored bag name and empty rule lists. Its
                        // Services value is a one-element array, so the rights query below still
                        // runs for it.
                        if (bag == null)
                        {
                            //例如，把录入会员时用到的服务点，转为卡包来解释
                            bag =new MemberRightsBagInfo
                            {
                                Name =mub.BagName,
                                DiscountRules = "[]",
                                OtherServices = "[]",
                                Services = "[{}]",
                                Vouchers="[]"
                            };
                        }
                        // The bag template is serialized first, then the member-specific expiry,
                        // source order and bag uid are added on top of it.
                        var jbag = JObject.Parse(JsonConvert.SerializeObject(bag));
                        // A placeholder has Id 0, so its ExpireDate is shown as an empty string;
                        // real bags get the formatted expiry from the member's own bag row.
                        jbag.Add("ExpireDate", bag.Id == 0 ? "" : mub.ExpireDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        jbag.Add("SourceOrder", sourceOrder);
                        jbag.Add("BagUid", mub.BagUid);
                        JArray rs = new JArray();
                        // The rights query runs when either the services or the vouchers list is
                        // non-empty; for a placeholder the "[{}]" services value counts as one
                        // entry.
                        JArray servicesarray = JArray.Parse(bag.Services);
                        if (servicesarray.Count > 0 || JArray.Parse(bag.Vouchers).Count > 0)
                        {
                            whereParam = new SearchCondition();
                            whereParam.AddCondition("MemberId", member.Id.ToString(), OperateType.Equal);
                            whereParam.AddCondition("BagId", mub.BagId.ToString(), OperateType.Equal);
                            // The optional SourceOrder and BagUid filters narrow the rights to
                            // this one bag row, so two copies of the same bag held by one member
                            // list their rights apart.
                            if (!string.IsNullOrEmpty(sourceOrder))
                            {
                                whereParam.AddCondition("SourceOrder", sourceOrder, OperateType.Equal);
                            }
                            if (!string.IsNullOrEmpty(mub.BagUid))
                            {
                                whereParam.AddCondition("BagUid", mub.BagUid, OperateType.Equal);
                            }
                            List<MemberUserRightsInfo> MemberRightss = DALFactory<MemberUserRights>.Instance.List(whereParam.ConditionStr);
                            if (MemberRightss.Count > 0)
                            {
                                foreach (MemberUserRightsInfo service in MemberRightss)
                                {
                                    rs.Add(new JObject
                                    {
                                        {"ProId", service.ProId },
                                        { "ProName", service.ProName},
                                        { "TotalCount", service.TotalCount},
                                        { "RestCount", service.RestCount}
                                    });
                                }
                            }
                        }
                        // The template's Services are replaced by the member's actual rights, with
                        // total and remaining counts from MemberUserRights.
                        jbag.SetProperty("Services", rs);
                        jbag.SetProperty("DiscountRules", JArray.Parse(bag.DiscountRules));
                        jbag.SetProperty("OtherServices", JArray.Parse(bag.OtherServices));

                        //发优惠卡券循环权益
                        JArray rs2 = new JArray();
                        // The voucher list is parsed again from the template text; the same array
                        // decides whether the voucher grouping runs.
                        JArray Vouchersarray = JArray.Parse(bag.Vouchers);

                        if (Vouchersarray.Count > 0)
                        {
                            List<GroupInfo> sumlist = new List<GroupInfo>();
                            // Rows are grouped by VoucherId, and the group count is returned under
                            // the alias VouchersCount.
                            sumlist.Add(new GroupInfo { FiledName = "VoucherId", FileAliasName = "VouchersCount", GType = GroupType.Count });
                            // The grouping reuses whereParam from the rights query; a non-empty
                            // voucher list also met the earlier condition, so whereParam here
                            // holds this bag's member, bag, source and uid filters.
                            JArray Vouchers = DALFactory<MemberUserVouchers>.Instance.GroupAliasList("VoucherId,VoucherName", sumlist, whereParam.ConditionStr);
                            if (Vouchers.Count > 0)
                            {
                                foreach (JObject item in Vouchers)
                                {
                                    SearchCondition WhereVouchers = new SearchCondition();
                                    WhereVouchers.AddCondition("MemberId", member.Id.ToString(), OperateType.Equal);
                                    WhereVouchers.AddCondition("VoucherId", item.GetValueExt<string>("VoucherId"), OperateType.Equal);
                                    // The remaining count is the number of this member's vouchers
                                    // of that kind that are not Used, narrowed by the same source
                                    // order and bag uid.
                                    WhereVouchers.AddCondition("Status", ((int)VouchersEnum.Used).ToString(), OperateType.NotEqual);
                                    if (!string.IsNullOrEmpty(sourceOrder))
                                    {
                                        WhereVouchers.AddCondition("SourceOrder", sourceOrder, OperateType.Equal);
                                    }
                                    if (!string.IsNullOrEmpty(mub.BagUid))
                                    {
                                        WhereVouchers.AddCondition("BagUid", mub.BagUid, OperateType.Equal);
                                    }
                                    // For example, a group counting 3 vouchers of which 1 is Used
                                    // gives VouchersCount 3 and VouchersRestCount 2.
                                    int VouchersRestCount = DALFactory<MemberUserVouchers>.Instance.List(WhereVouchers.ConditionStr).Count;
                                    rs2.Add(new JObject
                                    {
                                        {"VoucherId",item.GetValueExt<int>("VoucherId") },
                                        { "VoucherName", item.GetValueExt<string>("VoucherName")},
                                        { "VouchersCount", item.GetValueExt<int>("VouchersCount")},
                                        { "VouchersRestCount", VouchersRestCount},
                                        { "ExpireDate", mub.ExpireDate}
                                    });
                                }
                            }
                        }
                        jbag.SetProperty("Vouchers", rs2);
                        jsondata.Add(jbag);
                    }
                }
                // The page object is serialized after the query ran, and the expanded bags become
                // its Data.
                JObject pageObj = JObject.Parse(JsonConvert.SerializeObject(page));
                pageObj.SetProperty<JArray>("Data", jsondata);
                resultMessage.Data = pageObj;
                return JsonConvert.SerializeObject(resultMessage);

            }
            catch (Exception ex)
            {
                Log.Error(GetType(), "查看我的会员特权接口出错，para=" + JsonConvert.SerializeObject(jsonPara), ex);
                throw ex;
            }
        }


        #endregion



        #region H5商城获取会员权益包列表接口 RightsBagList
        /// <summary>
        /// 获取会员权益包列表
        /// </summary>
        /// <returns></returns>
        public string RightsBagList(JObject jsonPara)
        {
            // The whole session member is logged at info level on each call.
            Log.Info(GetType(), "H5礼包列表接口 ，member=" + JsonConvert.SerializeObject(_memberInfo));
            ResultMessage resultMessage = new ResultMessage();
            JObject jsonObj = new JObject();
            JArray jsondata = new JArray();
            int pageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
            int pageSize = jsonPara.GetValueExt<int>("PageSize", 15);
            PageInfo page = new PageInfo()
            {
                PageIndex = pageIndex,
                PageSize = pageSize
            };
            try
            {
                SearchCondition whereParam = new SearchCondition();
              
                whereParam.AddCondition("CompanyCode", _memberInfo.CompanyCode, OperateType.Equal);
                // Only bags of the member's company marked visible are listed.
                whereParam.AddCondition("IsVisible", "1", OperateType.Equal);


                // Paging is applied by the database query through the page object.
                List<MemberRightsBagInfo> lists = DALFactory<MemberRightsBag>.Instance.List(whereParam.ConditionStr, page);

                if (lists.Count > 0)
                {
                    foreach (MemberRightsBagInfo mub in lists)
                    {
                        JObject jbag = JObject.Parse(JsonConvert.SerializeObject(mub));
                        // The JSON text columns are replaced with parsed arrays; malformed text in
                        // any of them raises an exception and the call ends in the error message
                        // below.
                        jbag.SetProperty("OtherServices", JArray.Parse(mub.OtherServices));
                        jbag.SetProperty("Services", JArray.Parse(mub.Services));
                        jbag.SetProperty("DiscountRules", JArray.Parse(mub.DiscountRules));
                        jbag.SetProperty("Vouchers", JArray.Parse(mub.Vouchers));
                        jsondata.Add(jbag);
                    }
                }
                jsonObj = JObject.Parse(JsonConvert.SerializeObject(page));
                jsonObj.SetProperty("Data", jsondata);
                resultMessage.Data = jsonObj;
                return JsonConvert.SerializeObject(resultMessage);
            }
            catch (Exception ex)
            {
                Log.Error(GetType(), "会员特权列表接口异常", ex);

                // Errors are logged and returned as a DbOptError message, not rethrown.
                return Commons.ShowMessage(StatusEnum.DbOptError);
            }


        }

        #endregion

        #region H5线上购买会员权益包接口 MemberRightsBagPay
        /// <summary>
        /// 线上购买权益卡包
        /// </summary>
        /// <param name="key"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string MemberRightsBagPay(string key, JObject jsonPara)
        {

            ResultMessage resultMessage = new ResultMessage();
            Log.Info(GetType(), "线上购买特权,para" + JsonConvert.SerializeObject(jsonPara));
            try
            {
                // A bag Id of 0 or below is not looked up and ends in the not-found reply.
                int bagId = jsonPara.GetValueExt<int>("BagId" );
                MemberRightsBagInfo bag = bagId > 0 ? DALFactory<MemberRightsBag>.Instance.FindByPrimaryKey(bagId.ToString()) : null;
                // A bag that belongs to another company gets the same not-found reply as a missing
                // one.
                if (bag == null || !_memberInfo.CompanyCode.Equals(bag.CompanyCode))
                {
                    return Commons.ShowMessage(StatusEnum.DataNotExists, "礼包不存在");
                }
                MemberInfo mem = null;
                int memId = _memberInfo.Id, proId = bag.ProId;
                string proName = bag.Name;
                decimal proPrice = bag.Price;
                bool canShare = false;
                // A session member with an Id buys directly; a session without a member is first
                // registered from RealName, Phone and VerifyCode in the else branch.
                if (memId > 0)
                {
                    mem = DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(memId.ToString());
                    if (mem == null)
                    {
                        return Commons.ShowMessage(StatusEnum.DbOptError, "会员不存在");
                    }
                    // A positive GzhBuyLimit caps purchases made through this source. For example,
                    // a limit of 2 with 2 earlier purchases is refused.
                    if (bag.GzhBuyLimit > 0)
                    {
                        SearchCondition c = new SearchCondition();
                        c.AddCondition("MemberId", memId.ToString(), OperateType.Equal);
                        c.AddCondition("BagId", bagId.ToString(), OperateType.Equal);
                        c.AddCondition("Source", ((int)MemberBagSource.ApplyWeChat).ToString(), OperateType.Equal);
                        int alreadyCount = DALFactory<MemberUserRightsBags>.Instance.Count(c.ConditionStr);
                        // The count includes every bag row of this member and bag with the
                        // ApplyWeChat source.
                        if (alreadyCount >= bag.GzhBuyLimit)
                        {
                            return Commons.ShowMessage(StatusEnum.DbOptError, string.Format("您的购买次数已达到上限值({0}次)",
                                bag.GzhBuyLimit));
                        }
                    }

                    // canShare is worked out only for members who already have orders; it becomes
                    // the MemberStatus of the order record below.
                    if (mem.TotalOrderCount > 0)
                    {
                        // 检查微信ID是否已关注
                        if (!string.IsNullOrEmpty(mem.corp_user_id))
                        {
                            canShare = true;
                        }
                        else if (!string.IsNullOrEmpty(mem.OpenId))
                        {
                            SearchCondition autoriseCond = new SearchCondition();
                            autoriseCond.AddCondition("CompanyCode", mem.CompanyCode, OperateType.Equal);
                            autoriseCond.AddCondition("Status", ((int)EnumAuthorizeStatus.Enable).ToString(),
                                OperateType.Equal);
                            // The company's newest enabled authorization record, highest Id first,
                            // supplies the app id used for the follower lookup.
                            string appId =
                                DALFactory<AuthorizeInfo>.Instance.List(autoriseCond.ConditionStr).OrderByDescending(u => u.Id)
                                    .FirstOrDefault()?.AppId;
                            if (!string.IsNullOrEmpty(appId))
                            {
                                autoriseCond = new SearchCondition();
                                autoriseCond.AddCondition("OpenId", mem.OpenId, OperateType.Equal);
                                autoriseCond.AddCondition("CompanyCode", mem.CompanyCode, OperateType.Equal);
                                autoriseCond.AddCondition("author_appid", appId, OperateType.Equal);
                                // The follower record for this OpenId under that app is checked,
                                // lowest Id first; no record yields null, which does not equal
                                // Enable, so canShare stays false.
                                int? isSubscribe =
                                    DALFactory<WxFans>.Instance.List(autoriseCond.ConditionStr).OrderBy(u => u.Id)
                                        .FirstOrDefault()?.subscribe;
                                if (isSubscribe == (int)EnumScribeStatus.Enable)
                                {
                                    canShare = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // These three values are read only on the registration path.
                    string realName = jsonPara.GetValueExt<string>("RealName");
                    string phone = jsonPara.GetValueExt<string>("Phone");
                    string verifyCode = jsonPara.GetValueExt<string>("VerifyCode");
                    string cacheCode = RedisForVerifyCode.GetVerifyCode(phone);
                    // The code must match the one SendVerifyCodeCore stored for this phone; a
                    // mismatch returns before any row is written.
                    if (!verifyCode.Equals(cacheCode))
                    {
                        return Commons.ShowMessage(StatusEnum.ParaError, "验证码错误");
                    }
                    // The code is removed before the member insert, so a failed insert still uses
                    // it up.
                    RedisForVerifyCode.RemoveVerifyCode(phone);
                    mem = new MemberInfo
                    {
                        Phone = phone,
                        OpenId = _memberInfo.OpenId,
                        NickName = _memberInfo.NickName,
                        AvatarUrl = _memberInfo.AvatarUrl,
                        RealName = realName,
                        CompanyCode = _memberInfo.CompanyCode,
                        Source = (int)MemberSourceEnum.AddFromWeb,
                        Status = (int)MemberStatusEnum.Enable,
                        Points = 0,
                        VipCardNum = phone
                    };
                    // The new member's card number is the phone and its points start at 0.
                    object newId = DALFactory<NewMem.DAL.Member>.Instance.InsertRetIdentity(mem);
                    mem.Id = Convert.ToInt32(newId);
                    // An Id below 1 is treated as a failed insert, and the purchase stops before
                    // any order is written.
                    if (mem.Id < 1)
                    {
                        return Commons.ShowMessage(StatusEnum.DbOptError, "操作失败，请稍候重试");
                    }
                    // The session is switched to the new member under key, so later calls run as
                    // that member.
                    RedisForH5User.SetH5UserFromRedis(key, mem);
                }

                // The order carries exactly one line: the bag's product at the bag price with
                // count 1.
                JArray details = new JArray
                {
                    new JObject
                    {
                        {"ProId",proId},
                        {"ProName",proName},
                        {"ProPrice",proPrice},
                        {"ProCount",1},
                        {"ProType",(int)EnumProType.MemberCardBag}
                    }
                };

                var orderCode = Commons.CreateOrderCode((int)EnumTicketType.MemberCardBag);

                // The order record is written as a finished order before payment is requested, and
                // MemberStatus records the canShare result as 1 or 0.
                MemberConsumeHistoryInfo consumeHistory = new MemberConsumeHistoryInfo
                {
                    CompanyCode = mem.CompanyCode,
                    DateAdded = DateTime.Now,
                    DepositMoney = 0,
                    Details = details.ToString(),
                    Source = (int)OrderSourceEnum.AddFromYoudian,
                    Status = (int)EnumOrderStatus.FinishOrder,
                    Discount = 0,
                    MemberId = mem.Id,
                    OrderCode = orderCode,
                    OrderDate = DateTime.Now,
                    OrderMoney = proPrice,
                    Phone = mem.Phone,
                    Points = 0,
                    Remark = "线上购买会员特权",
                    ShopId = 0,
                    ShopName = "",
                    UserIdAdded = 0,
                    UserNameAdded = "",
                    VipCardNum = mem.VipCardNum,
                    MemberStatus = canShare ? 1 : 0
                };
                // This insert is not undone when the payment request below fails.
                DALFactory<MemberConsumeHistory>.Instance.Insert(consumeHistory);

                // The amount is converted to cents and truncated. For example, 19.99 gives 1999,
                // and 0.015 gives 1.
                var total_fee = (int)(proPrice * 100);

                string message = "";
                // Payment uses the session OpenId even when a new member was just created; a
                // failure comes back through message rather than as an exception.
                JObject payJoo = SyncFrom.WechatPay(_memberInfo.OpenId, mem.CompanyCode, orderCode, total_fee,
                    Commons.GetIp, proName, ref message);
                // A non-empty message means the payment request failed, and it is passed to the
                // client as a DbOptError.
                if (!string.IsNullOrEmpty(message))
                {
                    return Commons.ShowMessage(StatusEnum.DbOptError, message);
                }

                resultMessage.Data = payJoo;
                return  JsonConvert.SerializeObject(resultMessage);
            }
            catch (Exception ex)
            {
                Log.Error(GetType(), "线上购买会员卡包失败", ex);
                // The exception is logged, then rethrown as MyException with only its message.
                throw new MyException(ex.Message);
            }
        }
        #endregion

        #region H5权益卡包二维码 RightsBagQRCode
        /// <summary>
        /// 权益卡包二维码
        /// </summary>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string RightsBagQRCode(JObject jsonPara)
        {
            ResultMessage resultMessage = new ResultMessage();
            string url = jsonPara.GetValueExt<string>("Url", "");
            // An empty Url is refused before the try block, so no QR image is made.
            if (string.IsNullOrEmpty(url))
            {
                return Commons.ShowMessage(StatusEnum.DbOptError, "链接地址不能为空");
            }
            JObject jsondata = new JObject();
            try
            {
                // The QR image is made at size 400 in the card path, and Data is the returned
                // picture name as a plain string.
                string pictureName = Commons.CreateQRCode1(url, 400, (int)PathTypeEnum.WXCardPath);
                resultMessage.Data = pictureName;
                return JsonConvert.SerializeObject(resultMessage);
            }
            catch (Exception ex)
            {
                Log.Error(GetType(), "获取权益二维码接口出错，para=" + JsonConvert.SerializeObject(jsonPara), ex);
                throw ex;
            }

        }
        #endregion

        #region 我的代金券 MyVouchers


        /// <summary>
        /// 我的代金券
        /// </summary>
        /// <returns></returns>
        public string MyVouchers(JObject jsonPara)
        {
            ResultMessage resultMessage = new ResultMessage();
            JArray jsondata = new JArray();
            try
            {
                var company_code = _memberInfo.CompanyCode;
                string openId = _memberInfo.OpenId;
                // The coupons come from the same WXCards lookup that MemberMainInfo counts.
                JArray result = DALFactory<WXCards>.Instance.GetCouponByOpenId(company_code, openId);
                foreach (JObject item in result)
                {
                    // Each coupon is renamed for the client: Title becomes VoucherName and
                    // ReduceCost becomes FaceValue.
                    jsondata.Add(new JObject
                    {
                        {"VoucherName",item.GetValueExt<string>("Title")},
                        {"ExpireDate",item.GetValueExt<DateTime>("ExpireDate") },
                        {"FaceValue",item.GetValueExt<string>("ReduceCost")}
                    });
                }
                resultMessage.Data = jsondata;
                return JsonConvert.SerializeObject(resultMessage);

            }
            catch (Exception ex)
            {
                Log.Error(GetType(), "我的代金券接口出错，para=" + JsonConvert.SerializeObject(jsonPara), ex);
                throw ex;
            }
        }
        #endregion

        #region 获取公众号APPID  GetAppId
        /// <summary>
        /// 获取公众号APPID
        /// </summary>
        /// <returns></returns>

        public string GetAppId(JObject jsonPara)
        {
            ResultMessage resultMessage = new ResultMessage();
            // Without a try block, any failure of this lookup reaches the caller without a log
            // entry here.
            string data = SyncFrom.GetAppId(_memberInfo.CompanyCode);
            resultMessage.Data = data;
            return JsonConvert.SerializeObject(resultMessage);


        }
        #endregion

        #region H5领取服务
        /// <summary>
        /// H5领取服务
        /// </summary>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string ReceiveService(JObject jsonPara)
        {
            // Unlike the other methods, every value used here, including the company code, comes
            // from the request, and _memberInfo is not read.
            string phone = jsonPara.GetValueExt("Phone");
            string verifyCode = jsonPara.GetValueExt("VerifyCode");
            // A badly formatted phone and a missing code share the single error message at the
            // end.
            if (Validator.IsPhone(phone) && !string.IsNullOrEmpty(verifyCode))
            {
                string realName = jsonPara.GetValueExt("RealName");
                // Name, shop, staff member, service and company are then checked in that order,
                // and the first failure returns its own ParaError message.
                if (string.IsNullOrEmpty(realName))
                {
                    return Commons.ShowMessage(StatusEnum.ParaError, "姓名不能为空");
                }

                int branchId = jsonPara.GetValueExt<int>("BranchId");
                string branchName = jsonPara.GetValueExt("BranchName");
                // Both a positive branch Id and a non-empty branch name are required.
                if (branchId <= 0 || string.IsNullOrEmpty(branchName))
                {
                    return Commons.ShowMessage(StatusEnum.ParaError, "门店信息不正确");
                }
                int kfId = jsonPara.GetValueExt<int>("KFId");
                string kfName = jsonPara.GetValueExt("KFName");
                if (kfId <= 0 || string.IsNullOrEmpty(kfName))
                {
                    return Commons.ShowMessage(StatusEnum.ParaError, "店员信息不正确");
                }

                // The service config Id must be positive; it becomes the negated BagId further
                // down.
                int serviceId = jsonPara.GetValueExt<int>("ServiceId");
                if (serviceId <= 0)
                {
                    return Commons.ShowMessage(StatusEnum.ParaError, "服务编号不正确");
                }

                // The company code comes from the request; the service config must belong to it,
                // and every member lookup and write below uses it.
                string companyCode2 = jsonPara.GetValueExt("CompanyCode");
                if (string.IsNullOrEmpty(companyCode2))
                {
                    return Commons.ShowMessage(StatusEnum.ParaError, "公司编码不能为空");
                }

                bool isOk = false;
                int servicepoints = 0;
                try
                {

                    // The comparison is ordinal, so the code must match the stored one character
                    // for character.
                    var verifyCode1 = RedisForVerifyCode.GetVerifyCode(phone);
                    if (verifyCode.Equals(verifyCode1, StringComparison.Ordinal))
                    {
                        // The code is removed before the service lookup, so a request for an
                        // unknown service still uses it up.
                        RedisForVerifyCode.RemoveVerifyCode(phone);

                        MemberServicePointsConfigInfo info = DALFactory<MemberServicePointsConfig>.Instance.FindByPrimaryKey(serviceId.ToString());
                        // The service must exist and belong to the requested company; otherwise
                        // the method returns before any member is created.
                        if (info == null || !companyCode2.Equals(info.CompanyCode, StringComparison.Ordinal))
                        {
                            return Commons.ShowMessage(StatusEnum.DbOptError, "未找到对应的服务项目");
                        }

                        //新建会员，或更新会员信息
                        //添加权益领取信息
                        servicepoints = info.ServicePoints;


                        SearchCondition cons = new SearchCondition();
                        cons.AddCondition("CompanyCode", companyCode2, OperateType.Equal);
                        // A missing extended config row leaves extConfig null, which the checks
                        // below treat as both ChangeKFWithOrder and AccessControl being off.
                        CompanyExtendedConfigInfo extConfig = DALFactory<CompanyExtendedConfig>.Instance.FindByCondition(cons.ConditionStr);

                        //获取会员信息，不存在则添加会员
                        cons = new SearchCondition();
                        cons.AddCondition("Phone", phone, OperateType.Equal);
                        cons.AddCondition("CompanyCode", companyCode2, OperateType.Equal);
                        // The member is found by phone within the company, lowest Id first.
                        var mem2 = DALFactory<NewMem.DAL.Member>.Instance.List(cons.ConditionStr).OrderBy(u => u.Id).FirstOrDefault();
                        // When none exists, a member is created with the requested shop and staff
                        // member as both current and adding user.
                        if (mem2 == null)
                        {
                            mem2 = new MemberInfo()
                            {
                                Phone = phone,
                                CompanyCode = companyCode2,
                                RealName = realName,
                                ShopId = branchId,
                                ShopName = branchName,
                                KFId = kfId,
                                KFName = kfName,
                                UserIdAdded = kfId,
                                UserNameAdded = kfName,
                                Source = (int)MemberSourceEnum.ApplyService,
                                Status = (int)MemberStatusEnum.Enable,
                                VipCardNum = phone
                            };
                            // The returned identity becomes the Id used for the shop record, bag
                            // and right below.
                            mem2.Id = Convert.ToInt32(DALFactory<NewMem.DAL.Member>.Instance.InsertRetIdentity(mem2));
                        }
                        else
                        {
                            // With ChangeKFWithOrder on, an existing member's name, shop and staff
                            // member are replaced by the requested ones; otherwise only RealName
                            // changes.
                            if (extConfig != null && extConfig.ChangeKFWithOrder == (int)NormalStatusEnum.Enable) //改变店员
                            {
                                var updateObj = new JObject
                                {
                                    {"RealName",realName },
                                    {"ShopId",branchId },
                                    {"ShopName",branchName },
                                    {"KFId",kfId },
                                    {"KFName",kfName }
                                };

                                cons = new SearchCondition();
                                cons.AddCondition("Id", mem2.Id.ToString(), OperateType.Equal);
                                DALFactory<NewMem.DAL.Member>.Instance.UpdateByCondition(updateObj.ToString(), cons.ConditionStr);
                            }
                            else //不改变店员
                            {
                                var updateObj = new JObject
                                {
                                    {"RealName",realName}
                                };
                                cons = new SearchCondition();
                                cons.AddCondition("Id", mem2.Id.ToString(), OperateType.Equal);
                                DALFactory<NewMem.DAL.Member>.Instance.UpdateByCondition(updateObj.ToString(), cons.ConditionStr);
                            }
                        }

                        // With AccessControl on, the per-shop record for this company, member and
                        // shop is inserted when missing.
                        if (extConfig != null && extConfig.AccessControl == (int)NormalStatusEnum.Enable) //会员归属门店统计启用
                        {
                            cons = new SearchCondition();
                            cons.AddCondition("CompanyCode", companyCode2, OperateType.Equal);
                            cons.AddCondition("MemberId", mem2.Id.ToString(), OperateType.Equal);
                            cons.AddCondition("ShopId", branchId.ToString(), OperateType.Equal);
                            MemberInShopDetail localShop = DALFactory<MemberInShopDetail>.Instance;
                            MemberInShopDetailInfo localShopInfo = localShop.FindByCondition(cons.ConditionStr);
                            if (localShopInfo == null)
                            {
                                localShopInfo = new MemberInShopDetailInfo
                                {
                                    CompanyCode = companyCode2,
                                    MemberId = mem2.Id,
                                    ShopId = branchId,
                                    ShopName = branchName,
                                    KFId = kfId,
                                    KFName = kfName,
                                    UserIdAdded = kfId,
                                    UserNameAdded = kfName,
                                };
                                localShop.Insert(localShopInfo);
                            }
                            else
                            {
                                // An existing shop record gets the new staff member only when
                                // ChangeKFWithOrder is also on and the staff member differs.
                                if (extConfig.ChangeKFWithOrder ==
                                    (int)NormalStatusEnum.Enable &&
                                    kfId != localShopInfo.KFId)
                                {
                                    JObject updateObj = new JObject
                                    {
                                        { "KFId", kfId},
                                        { "KFName", kfName}
                                    };
                                    // This update targets the record by its own Id, unlike
                                    // BindPhone's update, which reuses the lookup condition.
                                    cons = new SearchCondition();
                                    cons.AddCondition("Id", localShopInfo.Id.ToString(), OperateType.Equal);
                                    localShop.UpdateByCondition(updateObj.ToString(), cons.ConditionStr);
                                }
                            }
                        }

                        //添加会员特权包和特权
                        MemberUserRightsBagsInfo bag = new MemberUserRightsBagsInfo
                        {
                            MemberId = mem2.Id,
                            BagId = -info.Id,
                            BagName = info.ServiceType,
                            ExpireDate = DateTime.Now.AddYears(3),
                            CompanyCode = companyCode2,
                            BagUid = Guid.NewGuid().ToString("N"),
                            ShopId = (extConfig != null && extConfig.AccessControl == (int)NormalStatusEnum.Enable) ? branchId : 0,
                            ShopName = (extConfig != null && extConfig.AccessControl == (int)NormalStatusEnum.Enable) ? branchName : string.Empty
                        };
                        // The right shares the bag's negated BagId, BagUid and expiry three years
                        // ahead, which is how MyRightsBag finds it under the placeholder bag. Its
                        // SourceOrder holds the service points as text, while the bag row has
                        // none, so the uid alone narrows the match. One use is granted: TotalCount
                        // and RestCount are both 1.
                        MemberUserRightsInfo right = new MemberUserRightsInfo
                        {
                            MemberId = mem2.Id,
                            BagId = -info.Id,
                            BagUid = bag.BagUid,
                            CompanyCode = companyCode2,
                            ExpireDate = bag.ExpireDate,
                            ProId = 0,
                            ProName = info.ServiceType,
                            RestCount = 1,
                            TotalCount = 1,
                            SourceOrder = info.ServicePoints.ToString()
                        };
                        // The bag and the right are inserted in one transaction, so both are kept
                        // or neither is; the member and shop record writes above are outside it
                        // and stay either way.
                        var tran = DALFactory<MemberUserRightsBags>.Instance.CreateTransaction();
                        try
                        {
                            DALFactory<MemberUserRightsBags>.Instance.Insert(bag, tran);
                            DALFactory<MemberUserRights>.Instance.Insert(right, tran);
                            tran.Commit();
                            isOk = true;
                        }
                        catch (Exception ex1)
                        {
                            // On failure the transaction is rolled back and logged, and isOk stays
                            // false, so the client gets the failure message.
                            tran.Rollback();
                            Log.Error(GetType(), string.Format("领取服务失败1，参数={0}， 异常信息={1}", jsonPara, ex1));
                        }
                        finally
                        {
                            tran.Dispose();
                        }
                    }
                    else
                    {
                        return Commons.ShowMessage(StatusEnum.ParaError, "验证码错误或已失效");
                    }

                }
                catch (Exception ex)
                {
                    // Any other exception in this block is logged and swallowed; isOk stays false
                    // and the generic failure message is returned.
                    Log.Error(GetType(), string.Format("领取服务失败2，参数={0}， 异常信息={1}", jsonPara, ex));
                }

                // isOk is true only after the commit succeeded.
                if (isOk)
                {
                    // On success the client receives the service's point value as consumePoints.
                    var obj = new { consumePoints = servicepoints };
                    return Commons.ShowMessageData(StatusEnum.Success, obj, "领取成功");
                }
                // Reached after any failure in the block above, whether it came from the
                // transaction or elsewhere.
                return Commons.ShowMessage(StatusEnum.DbOptError, "领取失败请稍后重试");
            }
            else
            {
                return Commons.ShowMessage(StatusEnum.ParaError, "手机号或验证码不能为空");
            }
        }
        #endregion
    }
}
