/*
 * Handles the membership side of a store system: member levels, points rules, tags, member
 * records, imports and exports, customer-service assignment, points exchange and member detail
 * views. Each public method reads a JObject request, checks it against per-company rows through
 * SearchCondition and the DAL factories, writes or reads those rows, and returns a JSON string
 * built either by Commons.ShowMessage or by serializing a ResultMessage. Data about categories,
 * branches, login users and products comes from SyncFrom, and a points exchange is also pushed out
 * through SyncTo. When AccessControl returns 1 for a company, per-branch rules apply: non-branch
 * staff are refused several writes, and branch staff are limited to their own branch's data. Only
 * three methods wrap their multi-table writes in a transaction; the rest issue separate DAL calls
 * one after another.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NewMem.DAL;
using NewMem.Model;
using NewMem.Sync;
using NewMem.utility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace NewMem.BLL
{
    /// <summary>
    /// 会员
    /// </summary>
    public class Member
    {
        #region App端

        /// <summary>
        /// 会员中心设置
        /// </summary>
        /// <param name="comCode"></param>
        /// <param name="jsonPara"></param>
        public string MemberCenterSet(string comCode, JObject jsonPara)
        {
            // Processes the "Levels" array first and then the "PointRules" array, validating and
            // inserting one item at a time. No transaction spans the loops, so when an item is
            // rejected the method returns its error message while every earlier item in the same
            // request stays stored. Unexpected exceptions are logged with the full exception text
            // and then rethrown to the caller.
            try
            {
                #region 入库

                // A missing "Levels" key falls back to an empty array, so the whole level section
                // is skipped and only point rules are handled.
                JArray levels = jsonPara.GetValueExt<JArray>("Levels", new JArray());
                if (levels.Count > 0)
                {
                    foreach (JObject itm in levels)
                    {
                        MemberLevelInfo levelInfo = new MemberLevelInfo();
                        levelInfo.CompanyCode = comCode;
                        levelInfo.DateAdded = System.DateTime.Now;
                        // Name and Level fall back to an empty string and 0 when absent, and the
                        // two checks below turn those defaults into error messages.
                        levelInfo.Name = itm.GetValueExt<string>("Name", "");
                        levelInfo.Level = itm.GetValueExt<int>("Level", 0);
                        levelInfo.ReachMoney = itm.GetValueExt<decimal>("ReachMoney", 0.00M);
                        levelInfo.Remark = itm.GetValueExt<string>("Remark", "");
                        //校验
                        if (string.IsNullOrEmpty(levelInfo.Name))
                        {
                            return Commons.ShowMessage(StatusEnum.查询条件错误, "等级名称不能为空");
                        }
                        // Level 0 is exactly what an absent "Level" key yields, so this check
                        // rejects a level that has no number.
                        if (levelInfo.Level == 0)
                        {
                            return Commons.ShowMessage(StatusEnum.查询条件错误, "会员等级不能为0");
                        }
                        // Level names must be unique per company among stored rows. Each item is
                        // inserted before the next one is checked, so two items in one request
                        // that share a name also clash, and the second one is rejected.
                        SearchCondition s1 = new SearchCondition();
                        s1.AddCondition("Name", levelInfo.Name, OperateType.等于);
                        s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                        if (DALFactory<NewMem.DAL.MemberLevel>.Instance.Exist(s1.ConditionStr))
                        {
                            return Commons.ShowMessage(StatusEnum.查询条件错误, "等级名称[" + levelInfo.Name + "]已存在.");
                        }
                        // Level numbers are unique per company by the same rule. Because earlier
                        // items are already inserted, a repeated Level inside one request also
                        // fails on its second occurrence.
                        s1 = new SearchCondition();
                        s1.AddCondition("Level", levelInfo.Level.ToString(), OperateType.等于);
                        s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                        if (DALFactory<NewMem.DAL.MemberLevel>.Instance.Exist(s1.ConditionStr))
                        {
                            return Commons.ShowMessage(StatusEnum.查询条件错误, "等级[LV" + levelInfo.Level.ToString() + "]已存在.");
                        }
                        // This finds the largest ReachMoney among this company's levels whose
                        // number is lower than the new one. IsNull turns stored nulls into 0
                        // before MAX is applied.
                        s1 = new SearchCondition();
                        s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                        s1.AddCondition("Level",levelInfo.Level.ToString(), OperateType.小于);
                        object maxMoney;
                        decimal maxM = 0;
                        maxMoney = DALFactory<NewMem.DAL.MemberLevel>.Instance.Scalar(s1.ConditionStr, "MAX(IsNull(ReachMoney,0))");
                        // When no lower level exists, MAX yields a database null whose ToString is
                        // empty, so maxM stays 0 and no parse is attempted.
                        if (!string.IsNullOrEmpty(maxMoney.ToString()))
                        {
                            maxM = decimal.Parse(maxMoney.ToString());
                        }
                        // Level 1 is exempt from the check, so it may have any ReachMoney.
                        // Example: stored levels 1 and 2 with 100 and 500; adding level 3 with 500
                        // fails, while 501 passes. Only lower levels are compared here, so a
                        // higher level that is already stored does not limit the new value.
                        if (levelInfo.Level > 1)
                        {
                            if (maxM>=levelInfo.ReachMoney)
                            {
                                return Commons.ShowMessage(StatusEnum.查询条件错误, "消费金额必须大于上一等级");
                            }
                        }
                        DALFactory<NewMem.DAL.MemberLevel>.Instance.Insert(levelInfo);
                    }
                }

                // Point rules follow the same per-item validate-then-insert pattern. They run only
                // when every level item above has passed.
                JArray pointRules = jsonPara.GetValueExt<JArray>("PointRules", new JArray());
                if (pointRules.Count > 0)
                {
                    foreach (JObject itm in pointRules)
                    {
                        MemberPointRuleInfo pointR = new MemberPointRuleInfo();
                        pointR.CompanyCode = comCode;
                        pointR.CateId = itm.GetValueExt<int>("CateId", 0);
                        pointR.CateName = itm.GetValueExt<string>("CateName", "");
                        pointR.DateAdded = System.DateTime.Now;
                        pointR.ReachMoney = itm.GetValueExt<decimal>("ReachMoney", 0.00M);
                        pointR.PointsGive = itm.GetValueExt<int>("PointsGive", 0);
                        pointR.Remark = itm.GetValueExt<string>("Remark", "");
                        //校验
                        if (pointR.ReachMoney == 0.00M)
                        {
                            return Commons.ShowMessage(StatusEnum.查询条件错误, "消费金额不能为0");
                        }
                        if (pointR.PointsGive == 0)
                        {
                            return Commons.ShowMessage(StatusEnum.查询条件错误, "赠送积分不能为0");
                        }
                        // A rule counts as a duplicate only when category, amount and points all
                        // match. This lets one category hold several rules with different
                        // thresholds, whereas MemberPointRuleInsert allows one rule per CateId.
                        SearchCondition s1 = new SearchCondition();
                        s1.AddCondition("CateId", pointR.CateId.ToString(), OperateType.等于);
                        s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                        s1.AddCondition("ReachMoney", pointR.ReachMoney.ToString(), OperateType.等于);
                        s1.AddCondition("PointsGive", pointR.PointsGive.ToString(), OperateType.等于);
                        if (DALFactory<NewMem.DAL.MemberPointRule>.Instance.Exist(s1.ConditionStr))
                        {
                            // An empty CateName is shown as 全品类 in the message, which matches how
                            // CateId 0 rules are named elsewhere in this class.
                            return Commons.ShowMessage(StatusEnum.查询条件错误, "[" + (pointR.CateName == "" ? "全品类" : pointR.CateName) + "]分类 积分规则不能重复.");
                        }
                        // CateId 0 stores an empty Cates string. Any other category stores the
                        // comma-separated child ids that GetChildCategory reads from the synced
                        // category list.
                        string searchCateIds = "";
                        if (pointR.CateId != 0)
                        {
                            searchCateIds = GetChildCategory(comCode, pointR.CateId);
                        }
                        pointR.Cates = searchCateIds;
                        DALFactory<NewMem.DAL.MemberPointRule>.Instance.Insert(pointR);
                    }
                }

                #endregion
                return Commons.ShowMessage(StatusEnum.成功);

            }
            catch (Exception ex)
            {
                // The full exception text is logged and the exception is thrown on, so the caller
                // decides what the client sees.
                Log.Error(this.GetType(), "会员中心设置接口异常,msg=" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 会员中心查看
        /// </summary>
        /// <param name="comCode"></param>
        /// <param name="jsonPara"></param>
        public string MemberCenterView(string comCode, JObject jsonPara)
        {
            // Builds a read-only snapshot of the company's member-center settings. IsAuth is 1
            // when an authorizer row exists for the company, and the snapshot also holds all
            // member levels, all point rules and a constant H5Url.
            ResultMessage resultMsg = new ResultMessage();
            JObject resultObj = new JObject();
            try
            {
                SearchCondition s = new SearchCondition();
                s.AddCondition("CompanyCode", comCode, OperateType.等于);
                // The same CompanyCode-only condition string is reused for all three queries,
                // which works because each table is filtered by company alone.
                WxResponseAuthorizerInfo info = DALFactory<NewMem.DAL.WxResponseAuthorizerInfoDAL>.Instance.FindByCondition(s.ConditionStr);
                if (info != null)
                {
                    resultObj.SetProperty("IsAuth", 1);
                }
                else
                {
                    resultObj.SetProperty("IsAuth", 0);
                }
                //会员等级
                List<MemberLevelInfo> levels = DALFactory<NewMem.DAL.MemberLevel>.Instance.List(s.ConditionStr);
                // An empty list becomes a new JArray. Otherwise the entities are serialized and
                // parsed back, so property names and value formats follow the JSON serializer's
                // defaults.
                resultObj.SetProperty("MemberLevel", levels.Count == 0 ? new JArray() : JArray.Parse(JsonConvert.SerializeObject(levels)));
                //积分
                List<MemberPointRuleInfo> points = DALFactory<NewMem.DAL.MemberPointRule>.Instance.List(s.ConditionStr);
                resultObj.SetProperty("MemberPointRule", points.Count == 0 ? new JArray() : JArray.Parse(JsonConvert.SerializeObject(points)));
                // H5Url is a constant literal and is not read from any stored setting.
                resultObj.SetProperty("H5Url", "www.baidu.com");
                resultMsg.Data = resultObj;
                return JsonConvert.SerializeObject(resultMsg);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "H5订单凭据接口异常,msg=" + ex.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// 会员中心修改
        /// </summary>
        /// <param name="comCode"></param>
        /// <param name="jsonPara"></param>
        public string MemberCenterUpdate(string comCode, JObject jsonPara)
        {
            // Treats each submitted array as the complete set for the company. Every item must
            // carry an Id and is updated in place, and after the loop any stored row whose Id is
            // not in the submitted list is deleted. A missing or empty array leaves that table
            // untouched, because the delete step only runs inside the Count > 0 branch.
            try
            {
                #region 更新

                JArray levels = jsonPara.GetValueExt<JArray>("Levels", new JArray());
                if (levels.Count > 0)
                {
                    string ids = "";
                    foreach (JObject itm in levels)
                    {
                        // Each Id is appended with a trailing comma, for example "3,5," after two
                        // items. The trailing comma is removed before the delete condition is
                        // built.
                        ids += itm.GetValueExt("Id", "",throwEx:true) + ",";
                        MemberLevelInfo levelInfo = new MemberLevelInfo();
                        levelInfo.Id = itm.GetValueExt<int>("Id", 0);
                        levelInfo.CompanyCode = comCode;
                        levelInfo.DateAdded = System.DateTime.Now;
                        levelInfo.Name = itm.GetValueExt<string>("Name", "");
                        levelInfo.Level = itm.GetValueExt<int>("Level", 0);
                        levelInfo.ReachMoney = itm.GetValueExt<decimal>("ReachMoney", 0.00M);
                        levelInfo.Remark = itm.GetValueExt<string>("Remark", "");
                        //校验
                        if (levelInfo.Id == 0)
                        {
                            return Commons.ShowMessage(StatusEnum.缺少参数, "");
                        }
                        if (string.IsNullOrEmpty(levelInfo.Name))
                        {
                            return Commons.ShowMessage(StatusEnum.查询条件错误, "等级名称不能为空");
                        }
                        if (levelInfo.Level == 0)
                        {
                            return Commons.ShowMessage(StatusEnum.查询条件错误, "会员等级不能为0");
                        }
                        // Both uniqueness checks exclude the row being updated through Id 不等于, so
                        // saving a level with its own name and number passes.
                        SearchCondition s1 = new SearchCondition();
                        s1.AddCondition("Name", levelInfo.Name, OperateType.等于);
                        s1.AddCondition("Id", levelInfo.Id.ToString(), OperateType.不等于);
                        s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                        if (DALFactory<NewMem.DAL.MemberLevel>.Instance.Exist(s1.ConditionStr))
                        {
                            return Commons.ShowMessage(StatusEnum.查询条件错误, "等级名称[" + levelInfo.Name + "]已存在.");
                        }
                        s1 = new SearchCondition();
                        s1.AddCondition("Level", levelInfo.Level.ToString(), OperateType.等于);
                        s1.AddCondition("Id", levelInfo.Id.ToString(), OperateType.不等于);
                        s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                        if (DALFactory<NewMem.DAL.MemberLevel>.Instance.Exist(s1.ConditionStr))
                        {
                            return Commons.ShowMessage(StatusEnum.查询条件错误, "等级[LV" + levelInfo.Level.ToString() + "]已存在.");
                        }
                        // This is the same lower-bound rule as on insert: the new ReachMoney must
                        // be greater than the largest amount among lower levels unless Level is 1.
                        s1 = new SearchCondition();
                        s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                        s1.AddCondition("Level", levelInfo.Level.ToString(), OperateType.小于);
                        object maxMoney;
                        decimal maxM = 0;
                        maxMoney = DALFactory<NewMem.DAL.MemberLevel>.Instance.Scalar(s1.ConditionStr, "MAX(IsNull(ReachMoney,0))");
                        if (!string.IsNullOrEmpty(maxMoney.ToString()))
                        {
                            maxM = decimal.Parse(maxMoney.ToString());
                        }
                        if (levelInfo.Level > 1)
                        {
                            if (maxM >= levelInfo.ReachMoney)
                            {
                                return Commons.ShowMessage(StatusEnum.查询条件错误, "消费金额必须大于上一等级");
                            }
                        }
                        // This is the upper bound: the row numbered exactly Level+1 must have a
                        // larger ReachMoney. Example: levels 1:100, 2:500, 3:900; updating level 2
                        // to 900 fails and 899 passes. With a gap such as 2 followed by 4, no
                        // upper row is found and no upper check is made. Comparisons use stored
                        // values, not other items in the same request.
                        s1 = new SearchCondition();
                        s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                        s1.AddCondition("Level", (levelInfo.Level + 1).ToString(), OperateType.等于);
                        MemberLevelInfo info2 = DALFactory<NewMem.DAL.MemberLevel>.Instance.FindByCondition(s1.ConditionStr);
                        if (info2 != null)
                        {
                            if (levelInfo.ReachMoney >= info2.ReachMoney)
                            {
                                return Commons.ShowMessage(StatusEnum.查询条件错误, "消费金额必须小于下一等级");
                            }
                        }

                        // Update writes the whole entity, so DateAdded is reset to the current
                        // time on every save.
                        DALFactory<NewMem.DAL.MemberLevel>.Instance.Update(levelInfo);
                    }
                    if (!string.IsNullOrEmpty(ids))
                    {
                        // This drops the final comma, so "3,5," becomes "3,5" for the 不包含
                        // condition.
                        ids = ids.Remove(ids.Length - 1, 1);
                        SearchCondition s = new SearchCondition();
                        s.AddCondition("Id", ids, OperateType.不包含);
                        s.AddCondition("CompanyCode", comCode, OperateType.等于);
                        // Example: stored Ids 3, 5 and 8 with submitted Ids 3 and 5 deletes row 8.
                        // The condition is scoped by CompanyCode, so other companies' rows are
                        // never matched.
                        DALFactory<NewMem.DAL.MemberLevel>.Instance.DeleteByCondition(s.ConditionStr);
                    }
                }

                JArray pointRules = jsonPara.GetValueExt<JArray>("PointRules", new JArray());
                if (pointRules.Count > 0)
                {
                    // Point rules are synchronised the same way: items are updated by Id and
                    // unlisted rows are deleted afterwards.
                    string ids = "";
                    foreach (JObject itm in pointRules)
                    {
                        ids += itm.GetValueExt("Id", "", throwEx: true) + ",";
                        MemberPointRuleInfo pointR = new MemberPointRuleInfo();
                        pointR.Id = itm.GetValueExt<int>("Id", 0);
                        pointR.CompanyCode = comCode;
                        pointR.CateId = itm.GetValueExt<int>("CateId", 0);
                        pointR.CateName = itm.GetValueExt<string>("CateName", "");
                        pointR.DateAdded = System.DateTime.Now;
                        pointR.ReachMoney = itm.GetValueExt<decimal>("ReachMoney", 0.00M);
                        pointR.PointsGive = itm.GetValueExt<int>("PointsGive", 0);
                        pointR.Remark = itm.GetValueExt<string>("Remark", "");
                        //校验
                        if (pointR.Id == 0)
                        {
                            return Commons.ShowMessage(StatusEnum.缺少参数, "");
                        }
                        if (pointR.ReachMoney == 0.00M)
                        {
                            return Commons.ShowMessage(StatusEnum.查询条件错误, "消费金额不能为0");
                        }
                        if (pointR.PointsGive == 0)
                        {
                            return Commons.ShowMessage(StatusEnum.查询条件错误, "赠送积分不能为0");
                        }
                        // The duplicate check matches all four rule fields and excludes the rule
                        // itself, so an unchanged rule can be saved again.
                        SearchCondition s1 = new SearchCondition();
                        s1.AddCondition("CateId", pointR.CateId.ToString(), OperateType.等于);
                        s1.AddCondition("Id", pointR.Id.ToString(), OperateType.不等于);
                        s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                        s1.AddCondition("ReachMoney", pointR.ReachMoney.ToString(), OperateType.等于);
                        s1.AddCondition("PointsGive", pointR.PointsGive.ToString(), OperateType.等于);
                        if (DALFactory<NewMem.DAL.MemberPointRule>.Instance.Exist(s1.ConditionStr))
                        {
                            return Commons.ShowMessage(StatusEnum.查询条件错误, "[" + (pointR.CateName == "" ? "全品类" : pointR.CateName) + "]分类 积分规则不能重复.");
                        }
                        string searchCateIds = "";
                        if (pointR.CateId != 0)
                        {
                            searchCateIds = GetChildCategory(comCode, pointR.CateId);
                        }
                        pointR.Cates = searchCateIds;
                        DALFactory<NewMem.DAL.MemberPointRule>.Instance.Update(pointR);
                    }
                    if (!string.IsNullOrEmpty(ids))
                    {
                        // The trailing comma is trimmed before the 不包含 delete, which removes every
                        // stored rule of this company that was not submitted.
                        ids = ids.Remove(ids.Length - 1, 1);
                        SearchCondition s = new SearchCondition();
                        s.AddCondition("Id", ids, OperateType.不包含);
                        s.AddCondition("CompanyCode", comCode, OperateType.等于);
                        DALFactory<NewMem.DAL.MemberPointRule>.Instance.DeleteByCondition(s.ConditionStr);
                    }
                }

                #endregion
                return Commons.ShowMessage(StatusEnum.成功);

            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "会员中心设置修改接口异常,msg=" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 会员中心查询一级父品类
        /// </summary>
        /// <param name="comCode"></param>
        public string AllRootCates(string comCode)
        {
            // Returns only the top-level categories, as Id/Name pairs, from the company's synced
            // category list.
            JArray root = new JArray();
            ResultMessage resultMsg = new ResultMessage();
            JArray cates = SyncFrom.GetCategorys(comCode);
            if (cates.Count > 0)
            {
                foreach (JObject item in cates)
                {
                    // Only entries with Level 1 are kept. An entry without Level defaults to 0 and
                    // is left out.
                    if (item.GetValueExt<int>("Level", 0) == 1)
                    {
                        root.Add(new JObject { { "Id" ,item.GetValueExt<int>("Id",0)},
                        {"Name",item.GetValueExt<string>("Name")} });
                    }
                }
            }
            resultMsg.Data = root;
            return JsonConvert.SerializeObject(resultMsg);
        }

        

        /// <summary>
        /// 会员中心等级添加
        /// </summary>
        /// <param name="comCode"></param>
        /// <param name="jsonPara"></param>
        public string MemberLevelAdd(string comCode, JObject jsonPara)
        {
            // Adds a single level using the same checks, in the same order, as the Levels loop in
            // MemberCenterSet: non-empty name, non-zero Level, unique name, unique number, and a
            // ReachMoney above every lower level.
            ResultMessage resultMsg = new ResultMessage();
            try
            {
                #region 入库
                MemberLevelInfo levelInfo = new MemberLevelInfo();
                levelInfo.CompanyCode = comCode;
                levelInfo.DateAdded = System.DateTime.Now;
                levelInfo.Name = jsonPara.GetValueExt<string>("Name", "");
                levelInfo.Level = jsonPara.GetValueExt<int>("Level", 0);
                levelInfo.ReachMoney = jsonPara.GetValueExt<decimal>("ReachMoney", 0.00M);
                levelInfo.Remark = jsonPara.GetValueExt<string>("Remark", "");

                //校验
                if (string.IsNullOrEmpty(levelInfo.Name))
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "等级名称不能为空");
                }
                if (levelInfo.Level == 0)
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "会员等级不能为0");
                }
                SearchCondition s1 = new SearchCondition();
                s1.AddCondition("Name", levelInfo.Name, OperateType.等于);
                s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                if (DALFactory<NewMem.DAL.MemberLevel>.Instance.Exist(s1.ConditionStr))
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "等级名称[" + levelInfo.Name + "]已存在.");
                }
                s1 = new SearchCondition();
                s1.AddCondition("Level", levelInfo.Level.ToString(), OperateType.等于);
                s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                if (DALFactory<NewMem.DAL.MemberLevel>.Instance.Exist(s1.ConditionStr))
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "等级[LV" + levelInfo.Level.ToString() + "]已存在.");
                }
                // The lower-bound rule is repeated here: the highest ReachMoney among
                // lower-numbered levels must be less than the new value, except for Level 1.
                s1 = new SearchCondition();
                s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                s1.AddCondition("Level", levelInfo.Level.ToString(), OperateType.小于);
                object maxMoney;
                decimal maxM = 0;
                maxMoney = DALFactory<NewMem.DAL.MemberLevel>.Instance.Scalar(s1.ConditionStr, "MAX(IsNull(ReachMoney,0))");
                if (!string.IsNullOrEmpty(maxMoney.ToString()))
                {
                    maxM = decimal.Parse(maxMoney.ToString());
                }
                if (levelInfo.Level > 1)
                {
                    if (maxM >= levelInfo.ReachMoney)
                    {
                        return Commons.ShowMessage(StatusEnum.查询条件错误, "消费金额必须大于上一等级");
                    }
                }
                // The insert runs only after every check has passed, so a rejected request writes
                // nothing.
                DALFactory<NewMem.DAL.MemberLevel>.Instance.Insert(levelInfo);


                #endregion
                return Commons.ShowMessage(StatusEnum.成功);

            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "会员等级添加接口异常,msg=" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 会员中心等级修改
        /// </summary>
        /// <param name="comCode"></param>
        /// <param name="jsonPara"></param>
        public string MemberLevelUpdate(string comCode, JObject jsonPara)
        {
            try
            {
                #region 更新
                // Updates one level by Id with the checks from MemberCenterUpdate: uniqueness that
                // ignores the row itself, then a lower bound from the levels below and an upper
                // bound from Level+1.
                MemberLevelInfo levelInfo = new MemberLevelInfo();
                levelInfo.Id = jsonPara.GetValueExt<int>("Id", 0);
                levelInfo.CompanyCode = comCode;
                levelInfo.DateAdded = System.DateTime.Now;
                levelInfo.Name = jsonPara.GetValueExt<string>("Name", "");
                levelInfo.Level = jsonPara.GetValueExt<int>("Level", 0);
                levelInfo.ReachMoney = jsonPara.GetValueExt<decimal>("ReachMoney", 0.00M);
                levelInfo.Remark = jsonPara.GetValueExt<string>("Remark", "");
                //校验
                if (levelInfo.Id == 0)
                {
                    return Commons.ShowMessage(StatusEnum.缺少参数, "");
                }
                if (string.IsNullOrEmpty(levelInfo.Name))
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "等级名称不能为空");
                }
                if (levelInfo.Level == 0)
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "会员等级不能为0");
                }
                SearchCondition s1 = new SearchCondition();
                s1.AddCondition("Name", levelInfo.Name, OperateType.等于);
                s1.AddCondition("Id", levelInfo.Id.ToString(), OperateType.不等于);
                s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                if (DALFactory<NewMem.DAL.MemberLevel>.Instance.Exist(s1.ConditionStr))
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "等级名称[" + levelInfo.Name + "]已存在.");
                }
                s1 = new SearchCondition();
                s1.AddCondition("Level", levelInfo.Level.ToString(), OperateType.等于);
                s1.AddCondition("Id", levelInfo.Id.ToString(), OperateType.不等于);
                s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                if (DALFactory<NewMem.DAL.MemberLevel>.Instance.Exist(s1.ConditionStr))
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "等级[LV" + levelInfo.Level.ToString() + "]已存在.");
                }
                s1 = new SearchCondition();
                s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                s1.AddCondition("Level", levelInfo.Level.ToString(), OperateType.小于);
                object maxMoney;
                decimal maxM = 0;
                maxMoney = DALFactory<NewMem.DAL.MemberLevel>.Instance.Scalar(s1.ConditionStr, "MAX(IsNull(ReachMoney,0))");
                if (!string.IsNullOrEmpty(maxMoney.ToString()))
                {
                    maxM = decimal.Parse(maxMoney.ToString());
                }
                if (levelInfo.Level > 1)
                {
                    if (maxM >= levelInfo.ReachMoney)
                    {
                        return Commons.ShowMessage(StatusEnum.查询条件错误, "消费金额必须大于上一等级");
                    }
                }
                // The next level is looked up by its exact number. If it exists, the new
                // ReachMoney must be strictly below that level's amount.
                s1 = new SearchCondition();
                s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                s1.AddCondition("Level", (levelInfo.Level + 1).ToString(), OperateType.等于);
                MemberLevelInfo info2 = DALFactory<NewMem.DAL.MemberLevel>.Instance.FindByCondition(s1.ConditionStr);
                if (info2 != null)
                {
                    if (levelInfo.ReachMoney >= info2.ReachMoney)
                    {
                        return Commons.ShowMessage(StatusEnum.查询条件错误, "消费金额必须小于下一等级");
                    }
                }

                // Only the stored row is changed. Members already assigned to this level are not
                // touched here.
                DALFactory<NewMem.DAL.MemberLevel>.Instance.Update(levelInfo);

                #endregion
                return Commons.ShowMessage(StatusEnum.成功);

            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "会员等级修改接口异常,msg=" + ex.ToString());
                throw ex;
            }
        }

       /// <summary>
       /// 会员等级删除
       /// </summary>
       /// <param name="comCode"></param>
       /// <param name="jsonPara"></param>
       /// <returns></returns>
        public string MemberLevelDelete(string comCode, JObject jsonPara)
        {
            // Checks run in a fixed order: the Id is present, no member uses the level, the level
            // belongs to this company, and no higher level exists. Refusals after the first are
            // raised as MyException, which the catch below logs and rethrows, so the caller
            // receives an exception rather than a status message.
            ResultMessage resultMsg = new ResultMessage();
            JObject resultObj = new JObject();
            try
            {

                #region 删除

                //获取请求来的参数
                string id = jsonPara.GetValueExt<string>("Id", "");
                if (string.IsNullOrEmpty(id))
                {
                    return Commons.ShowMessage(StatusEnum.缺少参数);
                }
                SearchCondition s = new SearchCondition();
                //查询会员等级下是否有会员
                s.AddCondition("LevelId", id, OperateType.等于);
                bool isExist = DALFactory<NewMem.DAL.Member>.Instance.Exist(s.ConditionStr);
                if (isExist)
                {
                    throw new MyException("会员等级正在使用中，无法删除");
                }
                //查询会员等级信息
                MemberLevelInfo levelInfo = DALFactory<NewMem.DAL.MemberLevel>.Instance.FindByPrimaryKey(id);//根据Id查询会员等级详细实体
                // The level must exist and belong to the caller's company. The comparison is
                // case-sensitive here, unlike the member checks further down.
                if (levelInfo==null || levelInfo.CompanyCode != comCode)
                {
                    throw new MyException("会员等级不存在或已删除");
                }
                //查询是否有较高等级的会员等级
                s=new SearchCondition();
                s.AddCondition("CompanyCode",comCode,OperateType.等于);
                s.AddCondition("Level", levelInfo.Level.ToString(), OperateType.大于);
                 isExist = DALFactory<NewMem.DAL.MemberLevel>.Instance.Exist(s.ConditionStr);
                if (isExist)
                {
                    throw new MyException("请先删除高等级的会员等级");
                }
                // The delete goes through BLLFactory, whereas the lookups above use DALFactory.
                BLLFactory<NewMem.DAL.MemberLevel>.Instance.Delete(id);

                #endregion
                return Commons.ShowMessage(StatusEnum.成功);

            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "会员等级删除接口异常,msg=" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 会员中心积分规则添加
        /// </summary>
        /// <param name="comCode"></param>
        /// <param name="jsonPara"></param>
        public string MemberPointRuleInsert(string comCode, JObject jsonPara)
        {
            // Creates one points rule with stricter checks than the batch path: ReachMoney and
            // PointsGive must both be positive, PointsGiveUpperLimit must not be negative, and
            // each CateId may have only one rule per company.
            MemberPointRuleInfo pointR = new MemberPointRuleInfo();
            pointR.CompanyCode = comCode;
            pointR.CateId = jsonPara.GetValueExt<int>("CateId", 0);
            pointR.CateName = jsonPara.GetValueExt<string>("CateName", "");
            pointR.DateAdded = System.DateTime.Now;
            pointR.ReachMoney = jsonPara.GetValueExt<decimal>("ReachMoney", 0.00M);
            pointR.PointsGive = jsonPara.GetValueExt<int>("PointsGive", 0);
            pointR.Remark = jsonPara.GetValueExt<string>("Remark", "");
            // An absent upper limit becomes 0, which passes the non-negative check below.
            pointR.PointsGiveUpperLimit = jsonPara.GetValueExt<int>("PointsGiveUpperLimit", 0);
            //校验
            if (pointR.ReachMoney <= 0.00M)
            {
                return Commons.ShowMessage(StatusEnum.查询条件错误, "消费金额必须大于0");
            }
            if (pointR.PointsGive <= 0)
            {
                return Commons.ShowMessage(StatusEnum.查询条件错误, "赠送积分必须大于0");
            }
            if (pointR.PointsGiveUpperLimit < 0) {
                return Commons.ShowMessage(StatusEnum.查询条件错误, "赠送积分上限不能为负数");
            }
            // Uniqueness is on CateId alone. Example: an existing rule for CateId 12 blocks any
            // new rule for category 12, whatever amounts it has.
            SearchCondition s1 = new SearchCondition();
            s1.AddCondition("CateId", pointR.CateId.ToString(), OperateType.等于);
            s1.AddCondition("CompanyCode", comCode, OperateType.等于);
            // Validation happens before the try block, so only failures from the database or the
            // category sync are logged here.
            try
            {
                if (DALFactory<NewMem.DAL.MemberPointRule>.Instance.Exist(s1.ConditionStr))
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "[" + (pointR.CateName == "" ? "全品类" : pointR.CateName) + "]分类 积分规则不能重复.");
                }
                string searchCateIds = "";
                if (pointR.CateId != 0)
                {
                    searchCateIds = GetChildCategory(comCode, pointR.CateId);
                }
                pointR.Cates = searchCateIds;
                DALFactory<NewMem.DAL.MemberPointRule>.Instance.Insert(pointR);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(),$"积分规则添加失败,para={jsonPara.ToString()}msg={ex.Message}");
                throw ex;
            }
            return Commons.ShowMessage(StatusEnum.成功);

        }

        /// <summary>
        /// 会员中心积分规则修改
        /// </summary>
        /// <param name="comCode"></param>
        /// <param name="jsonPara"></param>
        public string MemberPointRuleUpdate(string comCode, JObject jsonPara)
        {
            // Updates one points rule under the same positive-value checks as insert. The
            // duplicate check and the write share one transaction.
            MemberPointRuleInfo pointR = new MemberPointRuleInfo();
            pointR.Id = jsonPara.GetValueExt<int>("Id", 0);
            pointR.CompanyCode = comCode;
            pointR.CateId = jsonPara.GetValueExt<int>("CateId", 0);
            pointR.CateName = jsonPara.GetValueExt<string>("CateName", "");
            pointR.DateAdded = System.DateTime.Now;
            pointR.ReachMoney = jsonPara.GetValueExt<decimal>("ReachMoney", 0.00M);
            pointR.PointsGive = jsonPara.GetValueExt<int>("PointsGive", 0);
            pointR.Remark = jsonPara.GetValueExt<string>("Remark", "");
            pointR.PointsGiveUpperLimit = jsonPara.GetValueExt<int>("PointsGiveUpperLimit", 0);
            //校验
            if (pointR.Id == 0)
            {
                return Commons.ShowMessage(StatusEnum.缺少参数, "");
            }
            if (pointR.ReachMoney <= 0.00M)
            {
                return Commons.ShowMessage(StatusEnum.查询条件错误, "消费金额必须大于0");
            }
            if (pointR.PointsGive <= 0)
            {
                return Commons.ShowMessage(StatusEnum.查询条件错误, "赠送积分必须大于0");
            }
            if (pointR.PointsGiveUpperLimit < 0)
            {
                return Commons.ShowMessage(StatusEnum.查询条件错误, "赠送积分上限不能为负数");
            }
            SearchCondition s1 = new SearchCondition();
            s1.AddCondition("CateId", pointR.CateId.ToString(), OperateType.等于);
            s1.AddCondition("Id", pointR.Id.ToString(), OperateType.不等于);
            s1.AddCondition("CompanyCode", comCode, OperateType.等于);
            // The transaction covers the Exist check and the Update. GetChildCategory reads
            // through SyncFrom and is not part of it.
            var trans = DALFactory<NewMem.DAL.MemberPointRule>.Instance.CreateTransaction();
            try
            {
                if (DALFactory<NewMem.DAL.MemberPointRule>.Instance.Exist(s1.ConditionStr,trans))
                {
                    // Returning here skips Commit. The finally block still disposes the
                    // transaction, and no row has been written at this point.
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "[" + (pointR.CateName == "" ? "全品类" : pointR.CateName) + "]分类 积分规则不能重复.");
                }
                string searchCateIds = "";
                if (pointR.CateId != 0)
                {
                    searchCateIds = GetChildCategory(comCode, pointR.CateId);
                }
                pointR.Cates = searchCateIds;
                DALFactory<NewMem.DAL.MemberPointRule>.Instance.Update(pointR,trans);
                trans.Commit();
                return Commons.ShowMessage(StatusEnum.成功);

            }
            catch (Exception ex)
            {
                // The transaction is rolled back before logging. The bare throw keeps the original
                // stack trace.
                trans.Rollback();
                Log.Error(this.GetType(), $"积分规则修改失败,para={jsonPara.ToString()}msg={ex.Message}");
                throw;
            }
            finally
            {
                trans.Dispose();
            }
        }

        /// <summary>
        /// 会员中心积分规则删除
        /// </summary>
        /// <param name="comCode"></param>
        /// <param name="jsonPara"></param>
        public string MemberPointRuleDelete(string companyCode, JObject jsonPara)
        {
            // Deletes a points rule after confirming that it exists and belongs to the company.
            // Ids below 1 are rejected, and a rule that is missing or owned by another company
            // gets the 缺少参数 status with a message.
            var id = jsonPara.GetValueExt<int>("Id");
            try
            {
                if (id < 1)
                {
                    return Commons.ShowMessage(StatusEnum.缺少参数);
                }
                var dal = DALFactory<NewMem.DAL.MemberPointRule>.Instance;
               var data= dal.FindByPrimaryKey(id.ToString());
                if (data==null||data.CompanyCode!=companyCode)
                {
                    return Commons.ShowMessage(StatusEnum.缺少参数,"积分规则不存在");
                }
                dal.Delete(id.ToString());
                return Commons.ShowMessage(StatusEnum.成功);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), $"积分规则删除失败,para={jsonPara.ToString()}msg={ex.Message}");
                throw ex;
            }
        }
        /// <summary>
        /// 拿到ERP中该分类下子分类的Ids
        /// </summary>
        /// <param name="comCode"></param>
        /// <param name="cateId"></param>
        /// <returns></returns>
        public string GetChildCategory(string comCode,int cateId) {

            // Finds the category whose Id equals cateId in the synced list and joins its "Ids"
            // array into a comma-separated string. It returns an empty string when the list is
            // empty, the category is missing, or it has no ids.
            string result = string.Empty;
            JArray allCategory = SyncFrom.GetCategorys(comCode);
            if (allCategory.Count > 0) {
                // FirstOrDefault returns the first match only, so a duplicated Id in the synced
                // list would use its first entry.
                JObject childCategory = allCategory.FirstOrDefault(ti => ti.Value<int>("Id") == cateId) as JObject;
                if (childCategory != null) {
                    // Example: an "Ids" array of ["12","13"] builds "12,13," in the loop, and the
                    // trim below turns it into "12,13".
                    JArray idList = childCategory.GetValueExt<JArray>("Ids",null);
                    if (idList != null && idList.Count>0)
                    {
                        foreach (var item in idList)
                        {
                            string cid = (string)item;
                            result += cid+",";
                        }
                    }
                }
                
            }
            // The trailing comma is removed only when something was appended, so an empty result
            // stays empty.
            if (!string.IsNullOrEmpty(result) && result.IndexOf(',')>-1)
            {
                result = result.Remove(result.Length - 1, 1);
            }
            return result;
        }

        #endregion

        #region WEB端

        #region 会员标签

        /// <summary>
        /// 会员标签列表
        /// </summary>
        /// <param name="jsonPara"></param>
        public string MemberTagList(UserInfo userInfo, JObject jsonPara)
        {
            // Lists the company's tags with a member count per tag, one page at a time. The full
            // filtered list is sorted and numbered first; paging is applied next, and counts are
            // computed only for the tags on the returned page.
            ResultMessage resultMsg = new ResultMessage();
            try
            {

                #region 查询会员标签

             
                
                // branchId is non-zero only for branch staff when AccessControl returns 1. It then
                // narrows both the system-tag statistics and the custom-tag counts to that branch.
                int branchId = userInfo.IsBranch == 1 && AccessControl(userInfo.CompanyCode) == 1 ? userInfo.BranchId : 0;            

                // System tags are created for the company before anything is counted or listed, so
                // they appear in the list even on a first visit.
                DALFactory<NewMem.DAL.MemberTag>.Instance.SystemTagInsert(userInfo.CompanyCode);//创建系统标签
                // One call returns all system-tag statistics as a JObject. The SystemType branches
                // below pick individual counts out of it by key.
                var statices= DALFactory<NewMem.DAL.MemberTag>.Instance.GetSysTagUserCount(userInfo.CompanyCode, branchId);
                int pageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
                int pageSize = jsonPara.GetValueExt<int>("PageSize", 15);
                PageInfo pageInfo = new PageInfo() { PageIndex = pageIndex, PageSize = pageSize };
                SearchCondition s = new SearchCondition();
                s.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
                // The "Tags" value filters tag names with a fuzzy match. With an empty value, the
                // condition is passed to SearchCondition as an empty 模糊匹配 term.
                s.AddCondition("Name", jsonPara.GetValueExt("Tags", "", throwEx: true), OperateType.模糊匹配);
                // Order: SystemType ascending, then Weight descending, then Id ascending. A tag's
                // position, and so its RowId, depends on all three.
                var tagList =DALFactory<NewMem.DAL.MemberTag>.Instance.List(s.ConditionStr).OrderBy(ti=>ti.SystemType).ThenByDescending(u=>u.Weight).ThenBy(u=>u.Id).ToList();
                var dataList = JArray.FromObject(tagList);
                // RowId is assigned over the whole sorted list before paging, so it gives a tag's
                // position in the full list rather than on the page.
                int dataIndex = 0;
                foreach (JObject item in dataList)
                {
                    dataIndex++;
                    item.SetProperty("RowId", dataIndex);
                }
                var list= Commons.GetPagingInfo(dataList,pageInfo);
                if (list.Count>0)
                {
                    foreach (JObject item in list)
                    {
                        int memberCount = 0;
                        var systemType = item.GetValueExt<int>("SystemType");
                        var id = item.GetValueExt<int>("Id");
                        // SystemType 1, 2, 6, 7 and 8 take their counts from the statistics keys
                        // MemberCount, FansCount, ThisMonthBirthCount, NoConsumeCount and
                        // ThisMonthCount.
                        if (systemType==1)
                        {
                            memberCount = statices.GetValueExt<int>("MemberCount");
                        }
                        else if (systemType==2)
                        {
                            memberCount = statices.GetValueExt<int>("FansCount");
                        }
                        else if (systemType==6)
                        {
                            memberCount = statices.GetValueExt<int>("ThisMonthBirthCount");
                        }
                        else if (systemType==7)
                        {
                            memberCount = statices.GetValueExt<int>("NoConsumeCount");
                        }
                        else if (systemType == 8)
                        {
                            memberCount = statices.GetValueExt<int>("ThisMonthCount");
                        }
                        else if (systemType==100)
                        {
                            if (branchId>0)
                            {
                                memberCount = DALFactory<NewMem.DAL.MemberUserTags>.Instance.GetTagUserCount_InShop(userInfo.CompanyCode, branchId, id);
                            }
                            else
                            {
                                SearchCondition s2 = new SearchCondition();
                                s2.AddCondition("TagId", id.ToString(), OperateType.等于);
                                s2.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
                                memberCount = DALFactory<NewMem.DAL.MemberUserTags>.Instance.Count(s2.ConditionStr);
                            }
                        }
                        // Any SystemType not handled above keeps a count of 0.
                        item.SetProperty("MemberCount", memberCount);
                    }
                }
                // The page object is serialized and then receives the page's tag array under
                // "Data".
                JObject pageJobject = JObject.Parse(JsonConvert.SerializeObject(pageInfo));
                pageJobject.SetProperty("Data", list);
                resultMsg.Data = pageJobject;
                
                #endregion
                
                return JsonConvert.SerializeObject(resultMsg);

            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), $"会员标签列表接口失败，errmsg={ex.Message}");
                throw ex;
            }

        }

        public int GetMemberCount(MemberTagsInfo tagInfo)
        {
            // Counts members for a system tag: type 1 counts every member of the tag's company,
            // and type 2 counts those whose OpenId is not empty. Custom tags and any other type
            // return 0.
            int memberCount = 0;
            if (tagInfo.IsSystem == 1)
            {
                if (tagInfo.SystemType == 1)
                {
                    SearchCondition s2 = new SearchCondition();
                    s2.AddCondition("CompanyCode", tagInfo.CompanyCode, OperateType.等于);
         
                    // The Scalar result is concatenated with an empty string so that a null or
                    // DBNull becomes text before DataConvert.ToInt32 reads it.
                    memberCount = DataConvert.ToInt32(DALFactory<NewMem.DAL.Member>.Instance.Scalar(s2.ConditionStr, "Count(1)")+""); ;

                }
                if (tagInfo.SystemType == 2)
                {
                    SearchCondition s1 = new SearchCondition();
                    s1.AddCondition("CompanyCode", tagInfo.CompanyCode, OperateType.等于);
                    s1.AddCondition("OpenId", "", OperateType.不等于);
                    memberCount = DataConvert.ToInt32(DALFactory<NewMem.DAL.Member>.Instance.Scalar(s1.ConditionStr, "Count(1)")+"");
                }


            }
            return memberCount;
        }

        /// <summary>
        /// 会员标签添加
        /// </summary>
        /// <param name="comCode"></param>
        public string MemberTagAdd(string comCode, JObject jsonPara)
        {
            // Adds a custom tag when no tag with the same name exists in the company. The stored
            // tag always gets IsSystem 0 and SystemType 100, which is how MemberTagList recognises
            // custom tags.
            try
            {
                #region 添加会员标签
                
                SearchCondition s1 = new SearchCondition();
                s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                s1.AddCondition("Name", jsonPara.GetValueExt("Name", "", throwEx: true), OperateType.等于);
                if (!DALFactory<NewMem.DAL.MemberTag>.Instance.Exist(s1.ConditionStr))
                {
                    // IsAuto is derived from AutoCondition: 0 gives IsAuto 0, and any other value,
                    // such as 3, gives IsAuto 1. The raw AutoCondition and AutoValue are stored as
                    // well.
                    MemberTagsInfo tagInfo = new MemberTagsInfo()
                    {
                        CompanyCode = comCode,
                        DateAdded = DateTime.Now,
                        IsShowApp = jsonPara.GetValueExt<int>("IsShowApp", 0),
                        Name = jsonPara.GetValueExt("Name", "", throwEx: true),
                        Color = jsonPara.GetValueExt("Color", "", throwEx: true),
                        IsAuto = jsonPara.GetValueExt<int>("AutoCondition", 0) == 0 ? 0 : 1,
                        AutoCondition = jsonPara.GetValueExt("AutoCondition", 0),
                        AutoValue = jsonPara.GetValueExt("AutoValue", 0),
                        IsSystem =0,
                        SystemType=100,
                        Weight=jsonPara.GetValueExt<int>("Weight",0)

                    };
                    
                    DALFactory<NewMem.DAL.MemberTag>.Instance.Insert(tagInfo);
                }
                else
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "名称已经存在");
                }
                #endregion
                return Commons.ShowMessage(StatusEnum.成功);

            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), $"会员标签添加接口失败，errmsg={ex.Message}");
                throw ex;
            }

        }

        /// <summary>
        /// 会员标签编辑
        /// </summary>
        /// <param name="comCode"></param>
        public string MemberTagUpdate(string comCode, JObject jsonPara)
        {
            // Edits a tag that belongs to the caller's company and keeps its denormalised copies
            // in step. The same name may not be used by another tag of the company.
            string tagId = jsonPara.GetValueExt<string>("Id");
            try
            {
                #region 修改会员标签
                // A tag that is missing or owned by another company returns 不存在 before any write.
                MemberTagsInfo oldTag = DALFactory<NewMem.DAL.MemberTag>.Instance.FindByPrimaryKey(tagId);
                if (oldTag == null || oldTag.CompanyCode != comCode)
                {
                    return Commons.ShowMessage(StatusEnum.不存在);
                }
                // Name uniqueness excludes the tag itself, so saving under the current name
                // passes.
                SearchCondition s2 = new SearchCondition();
                s2.AddCondition("Id", tagId, OperateType.不等于);
                s2.AddCondition("CompanyCode", comCode, OperateType.等于);
                s2.AddCondition("Name", jsonPara.GetValueExt("Name", "", throwEx: true), OperateType.等于);
                if (!DALFactory<NewMem.DAL.MemberTag>.Instance.Exist(s2.ConditionStr))
                {
                    // Every field is rewritten, including IsSystem 0, SystemType 100 and DateAdded
                    // set to now, so a tag saved through this path is stored as a custom tag.
                    MemberTagsInfo tagInfo = new MemberTagsInfo()
                    {
                        Id = jsonPara.GetValueExt<int>("Id"),
                        IsShowApp= jsonPara.GetValueExt<int>("IsShowApp", 0),
                        CompanyCode = comCode,
                        DateAdded = DateTime.Now,
                        Name = jsonPara.GetValueExt("Name", "", throwEx: true),
                        Color = jsonPara.GetValueExt("Color", "", throwEx: true),
                        IsAuto = jsonPara.GetValueExt<int>("AutoCondition", 0) == 0 ? 0 : 1,
                        AutoCondition = jsonPara.GetValueExt("AutoCondition", 0),
                        AutoValue = jsonPara.GetValueExt("AutoValue", 0),
                        IsSystem = 0,
                        SystemType = 100,
                        Weight = jsonPara.GetValueExt<int>("Weight", 0)
                    };
                    DALFactory<NewMem.DAL.MemberTag>.Instance.Update(tagInfo);
                    //更新该会员标签下的会员
                    SearchCondition s3 = new SearchCondition();
                    s3.AddCondition("TagId", tagId, OperateType.等于);
                    DALFactory<NewMem.DAL.MemberUserTags>.Instance.UpdateByCondition(new JObject {
                        {"TagName",jsonPara.GetValueExt("Name","",throwEx: true) },
                        {"TagColor",jsonPara.GetValueExt("Color","",throwEx: true) },
                }.ToString(), s3.ConditionStr);
                }
                else
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "名称已经存在");
                }
                #endregion
                return Commons.ShowMessage(StatusEnum.成功);

            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), $"会员标签编辑接口失败，errmsg={ex.Message}");
                throw ex;
            }

        }

        /// <summary>
        /// 会员标签删除
        /// </summary>
        /// <param name="comCode"></param>
        /// <param name="jsonPara"></param>
        public string MemberTagDelete(string comCode, JObject jsonPara)
        {
            // Deletes every tag in the comma-separated "Ids" string together with its member
            // assignments. Ids that are not found or belong to another company are skipped without
            // error, so the call reports 成功 even when nothing was removed.
            string tagIds = jsonPara.GetValueExt("Ids", "", throwEx: true);
            try
            {
                #region 删除会员标签
                foreach (var tagId in tagIds.Split(','))
                {
                    MemberTagsInfo tagInfo = DALFactory<NewMem.DAL.MemberTag>.Instance.FindByPrimaryKey(tagId);
                    if (tagInfo == null || tagInfo.CompanyCode != comCode)
                    {
                        continue;
                    }
                    // The tag row is removed first and its assignment rows second, as separate
                    // calls with no transaction between them.
                    DALFactory<NewMem.DAL.MemberTag>.Instance.Delete(tagId);
                    SearchCondition s = new SearchCondition();
                    s.AddCondition("TagId", tagId, OperateType.等于);
                    DALFactory<NewMem.DAL.MemberUserTags>.Instance.DeleteByCondition(s.ConditionStr);
                }
                #endregion
                return Commons.ShowMessage(StatusEnum.成功);

            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), $"会员标签批量删除接口失败，errmsg={ex.Message}");
                throw ex;
            }

        }

        /// <summary>
        /// 会员标签查看会员
        /// </summary>
        /// <param name="jsonPara"></param>
        public string MemberTagUsers(UserInfo userInfo, JObject jsonPara)
        {         
            // Lists members for one tag, page by page, picking the DAL query from SystemType: 100
            // reads the custom tag's members, 2 reads followers, and every other value reads
            // members that match that system condition.
            JArray dataArray = new JArray();
            ResultMessage resultMsg = new ResultMessage();
            try
            {

                #region 查询会员

                int pageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
                int pageSize = jsonPara.GetValueExt<int>("PageSize", 15);
                int tagId = jsonPara.GetValueExt<int>("Id", 0);              
                  PageInfo pageInfo= new PageInfo() { PageIndex = pageIndex, PageSize = pageSize };
                int systemType= jsonPara.GetValueExt<int>("SystemType", 0);
                // shopId limits the custom and system queries to the caller's branch only when the
                // user is branch staff and AccessControl returns 1.
                int shopId = userInfo.IsBranch == 1 && AccessControl(userInfo.CompanyCode) == 1 ? userInfo.BranchId : 0;
                if (systemType==100)//自定义标签
                {
                    var dataList=DALFactory<NewMem.DAL.MemberTag>.Instance.MemberListByTagId(tagId.ToString(), userInfo.CompanyCode, pageInfo, shopId);
                    if (dataList.Count>0)
                    {
                        foreach (var item in dataList)
                        {
                            dataArray.Add(JObject.Parse(JsonConvert.SerializeObject(item)));
                        }
                    }
                }
                else if (systemType == 2)//微信粉丝
                {
                    // The follower query takes no shopId, so branch staff see company-wide
                    // follower results for SystemType 2.
                    var dataList = DALFactory<NewMem.DAL.MemberTag>.Instance.FansListByCondition(userInfo.CompanyCode, systemType, pageInfo);
                    if (dataList.Count > 0)
                    {
                        foreach (var item in dataList)
                        {
                            dataArray.Add(JObject.Parse(JsonConvert.SerializeObject(item)));
                        }
                    }
                }
                else
                {
                    var dataList = DALFactory<NewMem.DAL.MemberTag>.Instance.MemberListByCondition(userInfo.CompanyCode, systemType, pageInfo, shopId);
                    if (dataList.Count > 0)
                    {
                        foreach (var item in dataList)
                        {
                            dataArray.Add(JObject.Parse(JsonConvert.SerializeObject(item)));
                        }
                    }
                }
                // pageInfo is serialized after the DAL call and then receives the member array
                // under "Data".
                JObject pageJobject = JObject.Parse(JsonConvert.SerializeObject(pageInfo));
                pageJobject.SetProperty("Data", dataArray);
                resultMsg.Data = pageJobject;

                #endregion

                return JsonConvert.SerializeObject(resultMsg);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), $"会员标签列表接口失败，errmsg={ex.Message}");
                throw ex;
            }

        }

        #endregion

        #region 会员管理

        /// <summary>
        /// 会员列表
        /// </summary>
        /// <param name="comCode"></param>
        /// <param name="jsonPara"></param>
        public string MemberList(string comCode, JObject jsonPara)
        {
            // Builds one page of members from a DataSet whose first table holds member rows and
            // whose second holds tag rows keyed by MemberId. Tags are joined to members in memory,
            // and total pages and rows come back from the DAL through ref parameters.
            try
            {

                #region 查询会员
                JArray dataArray = new JArray();
                ResultMessage resultMsg = new ResultMessage();
                var pageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
                var pageSize = jsonPara.GetValueExt<int>("PageSize", 15);
                PageInfo pageInfo = new PageInfo() { PageIndex = pageIndex, PageSize = pageSize };
                int totalPages = 0;
                int totalRows = 0;
                DataSet ds = DALFactory<NewMem.DAL.Member>.Instance.MemberList(jsonPara, comCode, ref totalPages, ref totalRows);
                DataTable dt = ds.Tables[0];
                DataTable dt1 = ds.Tables[1];
                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        JArray tags = new JArray();
                        // Every tag row is compared with every member row, so the work grows with
                        // members on the page times tag rows returned.
                        if (dt1.Rows.Count>0)
                        {
                            foreach (DataRow drr in dt1.Rows)
                            {
                                if (DataConvert.ToInt32(dr["Id"],0)== DataConvert.ToInt32(drr["MemberId"], 0))
                                {
                                    tags.Add(new JObject {
                                        {"Id",DataConvert.ToInt32(drr["TagId"],0) },
                                        {"Name",DataConvert.ToString(drr["TagName"],"") },
                                        {"Color",DataConvert.ToString(drr["TagColor"],"") }
                                    });
                                }
                            }
                        }

                        // Despite its name, JoinMonths holds whole days since DateAdded. Example:
                        // added 10 days and 5 hours ago gives 10; added 3 hours ago gives 0, which
                        // is raised to 1.
                        TimeSpan days = System.DateTime.Now - System.DateTime.Parse(dr["DateAdded"].ToString());
                        int joinMonths = days.Days;
                        if (joinMonths == 0)
                        {
                            joinMonths = 1; 
                        }                      
                          // The birthday is converted and passed to
                          // ChineseDate.GetChineseDateTime, whose result is returned as
                          // ChineseBirth.
                          var  _BirthDay = DataConvert.ToDateTime(dr["BirthDay"]);
                        string _ChineseBirth = ChineseDate.GetChineseDateTime(_BirthDay);
                        // BagName drops its last character when it is not empty, for example
                        // "A,B," becomes "A,B".
                        string BagName= dr["BagName"].ToString();
                        JObject obj = new JObject
                            {
                                { "Id" , dr["Id"].ToString() },
                                { "NickName" , dr["NickName"].ToString() },
                                { "Phone" , dr["Phone"].ToString() },
                                { "RealName" , dr["RealName"].ToString() },
                                { "OpenId" , dr["OpenId"].ToString() },
                                { "Gender" , dr["Gender"].ToString() },
                                { "Status" , dr["Status"].ToString() },
                                { "Points" , dr["Points"].ToString() },
                                { "Balance" , dr["Balance"].ToString() },
                                { "TotalOrderMoney" , dr["TotalOrderMoney"].ToString() },
                                { "JoinMonths" , joinMonths },
                                { "DateAdded" , System.DateTime.Parse(dr["DateAdded"].ToString()).ToString("yyyy-MM-dd") },
                                { "BirthDay" , dr["BirthDay"].ToString() },
                                { "ShopName" , dr["ShopName"].ToString() },
                                { "Remark" , dr["Remark"].ToString() },
                                { "LevelName" , dr["LevelName"].ToString() },
                                { "Tags" , tags },
                                { "UserIdAdded" , dr["UserIdAdded"].ToString() },
                                { "UserNameAdded" , dr["UserNameAdded"].ToString() },
                                { "Source" , dr["Source"].ToString() },
                                { "VipCardNum" , dr["VipCardNum"].ToString() },
                                { "KFId" , dr["KFId"].ToString() },
                                { "KFName" , dr["KFName"].ToString() },
                            { "ChineseBirth" , _ChineseBirth },
                            { "BagName" , BagName==""?"":BagName.Remove(BagName.Length-1,1)}
                            };
                        dataArray.Add(obj);
                    }
                }
                pageInfo.TotalPages = totalPages;
                pageInfo.TotalRows = totalRows;
                JObject objNew = JObject.Parse(JsonConvert.SerializeObject(pageInfo));
                objNew.Add("Data", dataArray);
                resultMsg.Data = objNew;

                #endregion

                return JsonConvert.SerializeObject(resultMsg);

            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), $"会员列表接口失败，errmsg={ex.Message}");
                throw ex;
            }

        }

        /// <summary>
        /// 会员新增
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        public string MemberAdd(UserInfo userInfo, JObject jsonPara)
        {
            // Creates a member by hand. It refuses non-branch staff when AccessControl is 1,
            // validates the phone and requires it to be unique in the company, requires a
            // non-blank card number to be unique too, then inserts the member, an optional
            // branch-detail row and a history row.
            try
            {
                #region 添加会员

                int comExt = AccessControl(userInfo.CompanyCode);
                if (comExt == 1 && userInfo.IsBranch == 0)
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "抱歉您是平台人员，没有操作权限");
                }
                string phone = jsonPara.GetValueExt("Phone", "", throwEx: true);
                SearchCondition s = new SearchCondition();
                // The phone format is checked before the uniqueness query, so a malformed number
                // never reaches the database.
                if (!Validator.IsPhone(phone))
                {
                    return Commons.ShowMessage(StatusEnum.缺少参数, "手机号格式不正确");
                }
                s.AddCondition("Phone", phone, OperateType.等于);
                s.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
                bool isExist2 = DALFactory<NewMem.DAL.Member>.Instance.Exist(s.ConditionStr);
                if (isExist2)
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "手机号已存在");
                }
                string vipCardNum = jsonPara.GetValueExt("VipCardNum", "", throwEx: true);
                // A blank or whitespace-only card number skips the uniqueness check and is stored
                // as given.
                if (!string.IsNullOrWhiteSpace(vipCardNum))
                {
                    s = new SearchCondition();
                    s.AddCondition("VipCardNum", vipCardNum, OperateType.等于);
                    s.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
                    isExist2 = DALFactory<NewMem.DAL.Member>.Instance.Exist(s.ConditionStr);
                    if (isExist2)
                    {
                        return Commons.ShowMessage(StatusEnum.查询条件错误, "会员卡号已存在");
                    }
                }
                // Source 3 marks members added through this method; MemberImport uses 4 and
                // MemberAddServicePoint writes 7 on consumption records.
                MemberInfo member = new MemberInfo
                {
                    RealName = jsonPara.GetValueExt("RealName", "", throwEx: true),
                    Phone = phone,
                    BirthDay = jsonPara.GetValueExt("BirthDay", "", throwEx: true),
                    Gender = jsonPara.GetValueExt<int>("Gender", 0),
                    Status = (int)MemberStatusEnum.Enable,
                    CompanyCode = userInfo.CompanyCode,
                    UserIdAdded = userInfo.Id,
                    UserNameAdded = userInfo.Real,
                    Remark = jsonPara.GetValueExt("Remark", "", throwEx: true),
                    VipCardNum = vipCardNum,
                    Source = 3,

                };
                // Members added by branch staff belong to that branch, and the staff member
                // becomes their KF.
                if (userInfo.IsBranch == 1 && userInfo.BranchId > 0)
                {
                    member.ShopId = userInfo.BranchId;
                    member.ShopName = userInfo.BranchName;
                    member.KFId = userInfo.Id;
                    member.KFName = userInfo.Real;
                }
                s = new SearchCondition();
                s.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
                CompanyExtendedConfigInfo com = DALFactory<NewMem.DAL.CompanyExtendedConfig>.Instance.FindByCondition(s.ConditionStr);
                // Level fields are taken from the request only when the company's FixedLevel is 1;
                // otherwise the new member is stored without them.
                if (com != null && com.FixedLevel == 1)
                {
                    member.LevelId = jsonPara.GetValueExt<int>("LevelId", 0);
                    member.LevelName = jsonPara.GetValueExt("LevelName", "", throwEx: true);
                }
               // The insert returns the new identity, which is needed for the branch-detail and
               // history rows below.
               var no= DALFactory<NewMem.DAL.Member>.Instance.InsertRetIdentity(member);
                member.Id =Convert.ToInt32(no);
                // Under AccessControl 1, any existing detail row for this member and shop is
                // deleted before one is inserted, so at most one such row exists per pair.
                if (comExt == 1 && member.Id > 0 && member.ShopId > 0)
                {
                    s = new SearchCondition();
                    s.AddCondition("CompanyCode", member.CompanyCode, OperateType.等于);
                    s.AddCondition("MemberId", member.Id.ToString(), OperateType.等于);
                    s.AddCondition("ShopId", member.ShopId.ToString(), OperateType.等于);
                    DALFactory<NewMem.DAL.MemberInShopDetail>.Instance.DeleteByCondition(s.ConditionStr);

                    MemberInShopDetailInfo detailInfo = new MemberInShopDetailInfo
                    {
                        CompanyCode = member.CompanyCode,
                        MemberId = member.Id,
                        ShopId = member.ShopId,
                        ShopName = member.ShopName,
                        KFId = userInfo.Id,
                        KFName = userInfo.Real,
                        UserIdAdded = userInfo.Id,
                        UserNameAdded = userInfo.Real,
                    };
                    DALFactory<NewMem.DAL.MemberInShopDetail>.Instance.Insert(detailInfo);
                }
                // The history text records the level name, or 无 when none was set.
                string levelName = string.IsNullOrEmpty(member.LevelName) ? "无" : member.LevelName;
                MemberUpdateHistoryInfo history = new MemberUpdateHistoryInfo {
                    MemberId=member.Id,
                    CompanyCode= member.CompanyCode,
                    UpdateContent=$"手动添加成功，会员等级[{levelName}]",
                    UserIdAdded= userInfo.Id,
                    UserNameAdded=userInfo.Real,
                };
                DALFactory<NewMem.DAL.MemberUpdateHistory>.Instance.Insert(history);
                #endregion
                return Commons.ShowMessage(StatusEnum.成功);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), $"新增会员接口异常,msg={ex.Message}");
                throw ex;
            }
        }

        /// <summary>
        /// Returns the company's access-control setting from the CompanyExtendedConfig business
        /// object. The value 1 switches on the per-branch rules used throughout this class.
        /// </summary>
        private int AccessControl(string companyCode)
        {
            return BLLFactory<CompanyExtendedConfig>.Instance.AccessControl(companyCode);
        }

        /// <summary>
        /// 会员编辑
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        public string MemberUpdate(UserInfo userInfo, JObject jsonPara)
        {

            // Edits a member of the caller's company. It checks the phone format, ownership, and
            // phone and card uniqueness excluding the member itself, then writes a history entry
            // for phone, card or level changes before updating the row.
            try
            {

                #region 修改会员
                //校验
                var phone = jsonPara.GetValueExt("Phone", "", throwEx: true);
                if (!Validator.IsPhone(phone))
                {
                    return Commons.ShowMessage(StatusEnum.缺少参数, "手机号码格式不正确");
                }

                // A missing or zero Id skips the lookup. The company comparison ignores case.
                int memberId = jsonPara.GetValueExt("Id", 0);
                var memberInfo = memberId > 0 ? DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(memberId.ToString()) : null;
                if (memberInfo == null || !string.Equals(memberInfo.CompanyCode,userInfo.CompanyCode,StringComparison.OrdinalIgnoreCase))
                {
                    return Commons.ShowMessage(StatusEnum.缺少参数, "会员不存在");
                }
                // Phone uniqueness excludes the member's own row, so keeping the current phone
                // passes.
                SearchCondition s = new SearchCondition();
                s.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
                s.AddCondition("Phone", phone, OperateType.等于);
                s.AddCondition("Id", jsonPara.GetValueExt("Id", "", throwEx: true), OperateType.不等于);
                bool isExist = DALFactory<NewMem.DAL.Member>.Instance.Exist(s.ConditionStr);
                if (isExist)
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "要修改的手机号已经存在");
                }
                string vipCardNum = jsonPara.GetValueExt("VipCardNum", "", throwEx: true);
                // An empty card number skips its uniqueness check, and the empty value is still
                // written by the update below.
                if (!string.IsNullOrEmpty(vipCardNum))
                {
                    s = new SearchCondition();
                    s.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
                    s.AddCondition("VipCardNum", vipCardNum, OperateType.等于);
                    s.AddCondition("Id", jsonPara.GetValueExt("Id", "", throwEx: true), OperateType.不等于);
                    isExist = DALFactory<NewMem.DAL.Member>.Instance.Exist(s.ConditionStr);
                    if (isExist)
                    {
                        return Commons.ShowMessage(StatusEnum.查询条件错误, "会员卡号已经存在");
                    }
                }
                // The update always rewrites these six fields. Gender is written as the string
                // read from the request.
                JObject up = new JObject {
                        { "Phone",phone},
                        { "RealName",jsonPara.GetValueExt("RealName","",throwEx: true) },
                        { "VipCardNum",jsonPara.GetValueExt("VipCardNum","",throwEx: true) },
                        { "BirthDay",jsonPara.GetValueExt("BirthDay","",throwEx: true) },
                        {"Gender",jsonPara.GetValueExt("Gender","",throwEx: true) },
                        { "Remark",jsonPara.GetValueExt("Remark","",throwEx: true) }
                        };
                // History text is collected only for phone, card number and, under FixedLevel,
                // level changes. Edits to name, birthday, gender or remark leave no history entry.
                StringBuilder sb = new StringBuilder();
                if (!string.Equals(phone,memberInfo.Phone,StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append($"手机号码由[{memberInfo.Phone}]修改为[{phone}]；");
                }
                if (!string.Equals(vipCardNum, memberInfo.VipCardNum, StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append($"会员卡号由[{memberInfo.VipCardNum}]修改为[{vipCardNum}]；");
                }
                s = new SearchCondition();
                s.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
                CompanyExtendedConfigInfo com = DALFactory<NewMem.DAL.CompanyExtendedConfig>.Instance.FindByCondition(s.ConditionStr);
                if (com != null && com.FixedLevel == 1)
                {
                    int levelId= jsonPara.GetValueExt<int>("LevelId", 0);
                    // Level fields are added to the update only when the submitted LevelId differs
                    // from the stored one, and only when the company's FixedLevel is 1.
                    if (memberInfo.LevelId!= levelId)
                    {
                        string newLevelName = jsonPara.GetValueExt("LevelName", "", throwEx: true);
                        string oldLevelName = string.IsNullOrEmpty(memberInfo.LevelName) ? "无" : memberInfo.LevelName;
                        string newLevelNameDesc = string.IsNullOrEmpty(newLevelName) ? "无" : newLevelName;
                        sb.Append($"会员等级由[{oldLevelName}]手动调整为[{newLevelNameDesc}]；");
                        up.Add("LevelId", levelId);
                        up.Add("LevelName", newLevelName);
                    }
                }
                string contenStr = sb.ToString();
                // The history row is inserted before the member row is updated, with no
                // transaction between the two writes.
                if (!string.IsNullOrEmpty(contenStr))
                {
                    MemberUpdateHistoryInfo history = new MemberUpdateHistoryInfo
                    {
                        MemberId = memberInfo.Id,
                        CompanyCode = memberInfo.CompanyCode,
                        UpdateContent = contenStr,
                        UserIdAdded = userInfo.Id,
                        UserNameAdded = userInfo.Real,
                    };
                    DALFactory<NewMem.DAL.MemberUpdateHistory>.Instance.Insert(history);
                }
                // The update is keyed by Id alone; ownership was confirmed by the lookup near the
                // top.
                s = new SearchCondition();
                s.AddCondition("Id", jsonPara.GetValueExt("Id", "", throwEx: true), OperateType.等于);
                DALFactory<NewMem.DAL.Member>.Instance.UpdateByCondition(up.ToString(), s.ConditionStr);



                #endregion
                return Commons.ShowMessage(StatusEnum.成功);

            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "编辑会员接口异常,msg=" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 会员等级
        /// </summary>
        /// <param name="comCode"></param>
        /// <param name="jsonPara"></param>
        public string MemberLevelList(string comCode, JObject jsonPara)
        {
            // Returns every member level of the company as a JSON array, which is empty when none
            // exist. Errors here go to WxLog rather than Log.
            ResultMessage resultMsg = new ResultMessage();
            JArray dataArray = new JArray();
            try
            {
                #region 查询会员等级

                SearchCondition s = new SearchCondition();
                s.AddCondition("CompanyCode", comCode, OperateType.等于);
                List<MemberLevelInfo> levelInfo= DALFactory<NewMem.DAL.MemberLevel>.Instance.List(s.ConditionStr);
                if (levelInfo.Count>0)
                {
                    dataArray= JArray.Parse(JsonConvert.SerializeObject(levelInfo));
                }
                resultMsg.Data = dataArray;

                #endregion
                return JsonConvert.SerializeObject(resultMsg);

            }
            catch (Exception ex)
            {
                WxLog.Error(this.GetType(), "H5订单凭据接口异常,msg=" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 批量标签查询添加
        /// </summary>
        /// <param name="comCode"></param>
        /// <param name="jsonPara"></param>
        public string MemberAllTags(string comCode, JObject jsonPara)
        {
            // Returns the company's manual custom tags as Id/Name/Color, ordered by Weight
            // descending and then Id. System tags and auto tags are excluded.
            ResultMessage resultMsg = new ResultMessage();
            JArray dataArray = new JArray();
            try
            {
                #region 查询会员标签

                // Any non-empty Type also limits the result to tags with IsShowApp 1.
                var type = jsonPara.GetValueExt<string>("Type");//全国 或者 app端方式使用
                SearchCondition s1 = new SearchCondition();
                s1.AddCondition("CompanyCode", comCode, OperateType.等于);
                //类型1系统自带  2自定义
                s1.AddCondition("IsSystem", "0", OperateType.等于);
                s1.AddCondition("IsAuto", "0", OperateType.等于);
                if (!string.IsNullOrEmpty(type))
                {
                    s1.AddCondition("IsShowApp", "1", OperateType.等于);
                }
                var tagList = DALFactory<NewMem.DAL.MemberTag>.Instance.List(s1.ConditionStr).OrderByDescending(u => u.Weight).ThenBy(u => u.Id).ToList();
                if (tagList.Count>0)
                {
                    foreach (var item in tagList)
                    {
                        dataArray.Add(new JObject {
                            { "Id",item.Id},
                            {"Name",item.Name },
                            {"Color",item.Color },
                        });
                    }
                }
                resultMsg.Data = dataArray;
                #endregion
                return JsonConvert.SerializeObject(resultMsg);

            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "批量设置标签接口异常,msg=" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 批量设置标签
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        public string MemberSetTags(UserInfo userInfo, JObject jsonPara)
        {
            // Adds tags to many members without removing existing ones. For each member id in
            // "Ids" and each tag in "Tags", a pair that is not yet present is inserted, so 3
            // members and 2 tags lead to at most 6 inserts.
            try
            {
                #region 设置标签
                string ids = jsonPara.GetValueExt("Ids", "", throwEx: true);//会员ID字符串
                JArray tagsArray= jsonPara.GetValueExt<JArray>("Tags", new JArray());//标签Id字符串
                var userTag = DALFactory<NewMem.DAL.MemberUserTags>.Instance;
                // Member ids come straight from the comma-split string; their membership in the
                // caller's company is not checked here.
                foreach (var memberId in ids.Split(','))
                {
                    foreach (JObject tagInfo in tagsArray)
                    {
                        SearchCondition s = new SearchCondition();
                        s.AddCondition("MemberId", memberId, OperateType.等于);
                        s.AddCondition("TagId", tagInfo.GetValueExt<string>("Id"), OperateType.等于);
                        // The existence check keeps each member/tag pair unique, so repeating the
                        // call inserts nothing new.
                        if (!userTag.Exist(s.ConditionStr))
                        {
                            //创建标签
                            MemberUserTagsInfo info = new MemberUserTagsInfo
                            {
                                DateAdded = DateTime.Now,
                                CompanyCode = userInfo.CompanyCode,
                                TagId = tagInfo.GetValueExt<int>("Id"),
                                TagName = tagInfo.GetValueExt<string>("Name"),
                                TagColor = tagInfo.GetValueExt<string>("Color"),
                                MemberId= DataConvert.ToInt32(memberId,0),
                            };
                            userTag.Insert(info);
                        }
                    }
                }

                #endregion
                return Commons.ShowMessage(StatusEnum.成功);

            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "批量设置标签接口异常,msg=" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 设置会员标签
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        public string MemberSetTagsById(UserInfo userInfo, JObject jsonPara)
        {
            // Replaces one member's tags: after confirming that the member belongs to the company,
            // every existing assignment is deleted and the submitted tags are inserted.
            try
            {
                #region 设置标签
                string memberId = jsonPara.GetValueExt("Id", "", throwEx: true);
                JArray tagsArray = jsonPara.GetValueExt<JArray>("Tags", new JArray());//标签Id字符串
                MemberInfo memberInfo = DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(memberId);
                if (memberInfo == null || memberInfo.CompanyCode != userInfo.CompanyCode)
                {
                    return Commons.ShowMessage(StatusEnum.不存在);
                }
                var userTag = DALFactory<NewMem.DAL.MemberUserTags>.Instance;
                SearchCondition s1 = new SearchCondition();
                s1.AddCondition("MemberId", memberId, OperateType.等于);
                // The delete comes before the inserts and no transaction joins them, so a failure
                // partway leaves the member with only the tags inserted so far.
                userTag.DeleteByCondition(s1.ConditionStr);
                foreach (JObject tagInfo in tagsArray)
                {
                    SearchCondition s = new SearchCondition();
                    s.AddCondition("MemberId", memberId, OperateType.等于);
                    s.AddCondition("TagId", tagInfo.GetValueExt<string>("Id"), OperateType.等于);
                    // Since all old rows are gone, this check only stops a tag id that appears
                    // twice in the submitted array from being inserted twice.
                    if (!userTag.Exist(s.ConditionStr))
                    {
                        //创建标签
                        MemberUserTagsInfo info = new MemberUserTagsInfo
                        {
                            DateAdded = DateTime.Now,
                            CompanyCode = userInfo.CompanyCode,
                            TagId = tagInfo.GetValueExt<int>("Id"),
                            TagName = tagInfo.GetValueExt<string>("Name"),
                            TagColor = tagInfo.GetValueExt<string>("Color"),
                            MemberId = DataConvert.ToInt32(memberId, 0),
                        };
                        userTag.Insert(info);
                    }
                }

                #endregion
                return Commons.ShowMessage(StatusEnum.成功);

            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "设置标签接口异常,msg=" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 会员导入
        /// </summary>
        /// <param name="jsonPara"></param>
        public string MemberImport(UserInfo userInfo, JObject jsonPara)
        {
            // Imports members from an xlsx file at the "Files" location. Every row is validated
            // first, and any failure returns at once, so nothing is written unless the whole sheet
            // passes. The collected members are then bulk-copied in one call.
            ResultMessage resultMsg = new ResultMessage();
            string url = jsonPara.GetValueExt("Files", "", throwEx: true);
            if (url == "")
            {
                return Commons.ShowMessage(StatusEnum.缺少参数);
            }
            DataTable dt = ExcelHelper.ReadXlsxToDataTable(url);
            if (dt.Rows.Count == 0)
            {
                return Commons.ShowMessage(StatusEnum.查询条件错误, "导入文档未读取到数据");
            }
            List<string> phoneNos = new List<string>();
            List<MemberInfo> memberList = new List<MemberInfo>();
            // Checks against the database see only previously stored members, so a card number
            // repeated within the file is not detected here.
            foreach (DataRow dr in dt.Rows)
            {
                MemberInfo user = new MemberInfo();
                if (dt.Columns.Contains("会员卡号"))
                {
                    if (dr["会员卡号"].ToString() != "")
                    {
                        SearchCondition s1 = new SearchCondition();
                        s1.AddCondition("VIPCardNum", dr["会员卡号"].ToString(), OperateType.等于);
                        s1.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
                        MemberInfo card = BLLFactory<NewMem.DAL.Member>.Instance.FindByCondition(s1.ConditionStr);
                        if (card != null)
                        {
                            return Commons.ShowMessage(StatusEnum.查询条件错误, "会员卡号[" + dr["会员卡号"].ToString() + "]已存在，请核对修改后重新上传");
                        }
                        user.VipCardNum = dr["会员卡号"].ToString();
                    }
                }
                // A missing 手机号码 column and an empty cell give the same error.
                if (!dt.Columns.Contains("手机号码") || dr["手机号码"].ToString() == "")
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "手机号码不能为空");
                }
                string phone = dr["手机号码"].ToString();
                // Only the length is checked: any 11-character value passes, unlike MemberAdd,
                // which uses Validator.IsPhone.
                if (phone.Length != 11)
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "[" + phone + "]手机号码不是标准手机号");
                }
                SearchCondition s = new SearchCondition();
                s.AddCondition("Phone", phone, OperateType.等于);
                s.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
                // A phone already stored for this company stops the whole import and names the
                // number in the message.
                if (BLLFactory<NewMem.DAL.Member>.Instance.Exist(s.ConditionStr))
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, phone + "已存在");
                }

                if (phoneNos.IndexOf(phone) == -1)
                {
                    phoneNos.Add(phone);
                }
                user.Phone = phone;

                if (dt.Columns.Contains("姓名"))
                {
                    if (dr["姓名"].ToString() != "")
                    {
                        user.RealName = dr["姓名"].ToString();
                    }
                }
                // 男 maps to 1 and 女 maps to 2; any other text, including empty, maps to 0.
                if (dt.Columns.Contains("性别"))
                {
                    if (dr["性别"].ToString() == "男")
                    {
                        user.Gender = 1;
                    }
                    else if (dr["性别"].ToString() == "女")
                    {
                        user.Gender = 2;
                    }
                    else { user.Gender = 0; }
                }
                // An empty or unparsable amount becomes 0.00 rather than failing the import. 积分
                // below follows the same rule.
                if (dt.Columns.Contains("消费总额"))
                {
                    try
                    {
                        if (dr["消费总额"].ToString() != "")
                        {
                            user.TotalOrderMoney = decimal.Parse(dr["消费总额"].ToString());
                        }
                        else
                        {
                            user.TotalOrderMoney = 0.00M;
                        }
                    }
                    catch (Exception)
                    {
                        user.TotalOrderMoney = 0.00M;
                    }
                }
                if (dt.Columns.Contains("积分"))
                {
                    try
                    {
                        if (dr["积分"].ToString() != "")
                        {
                            user.Points = decimal.Parse(dr["积分"].ToString());
                        }
                        else
                        {
                            user.Points = 0.00M;
                        }
                    }
                    catch (Exception)
                    {
                        user.Points = 0.00M;
                    }
                }

                // Age stays 0 when the birthday column exists but the cell is empty. When the
                // column is absent, Age is not assigned at all.
                int _Age = 0;
                if (dt.Columns.Contains("生日"))
                {
                    if (dr["生日"].ToString() != "")
                    {
                        // The cell is read as an OLE Automation date number. A non-numeric value
                        // makes Double.Parse throw, and that exception is not caught inside this
                        // method.
                        user.BirthDay = DateTime.FromOADate(Double.Parse(dr["生日"].ToString())).ToString("yyyy-MM-dd");
                        var brith = DateTime.FromOADate(Double.Parse(dr["生日"].ToString()));
                        // Age is the current year minus the birth year, without checking whether
                        // the birthday has passed this year.
                        _Age = DateTime.Now.Year - brith.Year;//虚岁
                    }
                    user.Age = _Age;
                }
                if (dt.Columns.Contains("会员备注"))
                {
                    // Remarks longer than 200 characters reject the whole import.
                    if (dr["会员备注"].ToString().Length > 200)
                    {
                        return Commons.ShowMessage(StatusEnum.查询条件错误, "备注字数不能超过200个");
                    }
                    user.Remark = dr["会员备注"].ToString();
                }
                // Imported members are enabled, marked with Source 4, given LevelId 0 and tied to
                // the caller's company.
                user.Status = (int)MemberStatusEnum.Enable;
                user.Source = 4;
                user.LevelId = 0;
                user.CompanyCode = userInfo.CompanyCode;
                // When a phone repeats within the file, the first row wins and later rows with
                // that phone are dropped.
                var entity = memberList.FirstOrDefault(ti => ti.Phone == user.Phone);
                if (entity == null)
                {
                    memberList.Add(user);
                }

            }
            try
            {
                // The member list is converted to a DataTable for one bulk copy. The list itself
                // is returned to the caller afterwards.
                DataTable dta = Commons.ConvertToDataTable(memberList);
                DALFactory<NewMem.DAL.Member>.Instance.SqlBulkCopyByDatatable(dta);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "会员导入失败，errmsg=" + ex.Message);
                throw ex;
            }
            resultMsg.Data = JArray.Parse(JsonConvert.SerializeObject(memberList));
            return JsonConvert.SerializeObject(resultMsg);
        }

        /// <summary>
        /// 会员导出
        /// </summary>
        /// <param name="comCode"></param>
        /// <param name="jsonPara"></param>
        public string MemberExport(string comCode, JObject jsonPara)
        {
            // Produces an Excel file of members from MemberListExport and returns its file name.
            // Each row is shaped like MemberList's output but with Tags as plain text and Source
            // as a label.
            ResultMessage resultMsg = new ResultMessage();
            JArray dataArray = new JArray();
            try
            {

                #region 导出会员

                var pageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
                // A page size of 100000 lets one export cover up to that many rows on the
                // requested page.
                var pageSize = 100000;
                PageInfo pageInfo = new PageInfo() { PageIndex = pageIndex, PageSize = pageSize };
                var totalPages = 0;
                var totalRows = 0;
                DataSet ds = DALFactory<NewMem.DAL.Member>.Instance.MemberListExport(jsonPara, comCode, ref totalPages, ref totalRows);
                DataTable dt = ds.Tables[0];
                foreach (DataRow dr in dt.Rows)
                {

                    // JoinMonths is computed the same way as in MemberList: whole days since
                    // DateAdded, with a minimum of 1.
                    TimeSpan days = System.DateTime.Now - System.DateTime.Parse(dr["DateAdded"].ToString());
                    int joinMonths = days.Days;
                    if (joinMonths == 0)
                    {
                        joinMonths = 1;
                    }
                    string comeFrom = string.Empty;
                    // Source 1, 2 and 3 map to 零售开单, 微信粉丝 and 手工导入. Any other value, including 4
                    // from MemberImport, exports as an empty string.
                    if (dr["Source"].ToString() == "1")
                    {
                        comeFrom = "零售开单";
                    }
                    if (dr["Source"].ToString() == "2")
                    {
                        comeFrom = "微信粉丝";
                    }
                    if (dr["Source"].ToString() == "3")
                    {
                        comeFrom = "手工导入";
                    }
                    JObject obj = new JObject
                            {
                                { "Id" , dr["Id"].ToString() },
                                { "NickName" , dr["NickName"].ToString() },
                                { "Phone" , dr["Phone"].ToString() },
                                { "RealName" , dr["RealName"].ToString() },
                                { "Gender" , dr["Gender"].ToString() },
                                { "Status" , dr["Status"].ToString() },
                                { "Points" , dr["Points"].ToString() },
                                { "TotalOrderMoney" , dr["TotalOrderMoney"].ToString() },
                                { "JoinMonths" , joinMonths },
                                { "DateAdded" , System.DateTime.Parse(dr["DateAdded"].ToString()).ToString("yyyy-MM-dd") },
                                { "BirthDay" , dr["BirthDay"].ToString() },
                                { "ShopName" , dr["ShopName"].ToString() },
                                { "Remark" , dr["Remark"].ToString() },
                                { "LevelName" , dr["LevelName"].ToString() },
                                { "UserNameAdded" , dr["UserNameAdded"].ToString() },
                                { "Source" , comeFrom },
                                { "VipCardNum" , dr["VipCardNum"].ToString() },
                                { "KFName" , dr["KFName"].ToString() },
                                { "Tags" , dr["Tags"].ToString() },

                            };
                    dataArray.Add(obj);
                }
                // Each pair gives an Excel header and the JSON field that fills it, and the column
                // order follows the pair order. Fields such as Id and Gender are built into each
                // row but not exported.
                string[,] exportData = { { "会员卡号", "VipCardNum" }, { "手机号", "Phone" }, { "会员等级", "LevelName" },
                    {"姓名","RealName" },{"昵称","NickName" },{"生日","BirthDay" },{"来源","Source" },  { "在网时间", "JoinMonths" },
                     {"积分","Points" },{"消费金额","TotalOrderMoney" },
                    {"分店","ShopName" },{"备注","Remark" },{"标签","Tags" }};
                var fileName = ExcelHelper.Export1(dataArray, exportData, "会员");
                resultMsg.Data = fileName;

                #endregion
                
                return JsonConvert.SerializeObject(resultMsg);

            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "会员导出列表接口异常,msg=" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取分店及店员
        /// </summary>
        /// <param name="userInfo"></param>
        public string GetSalerList(UserInfo userInfo)
        {
            // Returns the company's branches and login users from SyncFrom. Branch staff under
            // AccessControl 1 see only their own branch and its users.
            ResultMessage resultMsg = new ResultMessage();
            var data = new JObject();
            var shop = SyncFrom.GetBranchs(userInfo.CompanyCode);
            var user = SyncFrom.GetLoginUsers(userInfo.CompanyCode);
            if (userInfo.IsBranch == 1 && AccessControl(userInfo.CompanyCode) == 1)
            {
                shop = JArray.FromObject(shop.Where(a => a.Value<int>("Id") == userInfo.BranchId));
                user = JArray.FromObject(user.Where(a => a.Value<int>("BranchId") == userInfo.BranchId));
            }
            data.SetProperty("Branchs", shop);
            data.SetProperty("Users", user);
            resultMsg.Data = data;
            return JsonConvert.SerializeObject(resultMsg);
        }

        /// <summary>
        /// 设置KF
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        public string MemberSetKF(UserInfo userInfo, JObject jsonPara)
        {
            // Assigns one customer-service user as KF to many members, and moves them to that
            // user's branch, in a single transaction. The KF must be a branch login user, and
            // under AccessControl 1 branch staff may only pick someone from their own branch.
            try
            {
                int comExt = AccessControl(userInfo.CompanyCode);
                if (comExt == 1 && userInfo.IsBranch == 0)
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "抱歉您是平台人员，没有操作权限");
                }

                var memberIds = jsonPara.GetValueExt("Ids", "", throwEx: true);
                var kfId = jsonPara.GetValueExt<int>("KFId", 0);
                if (string.IsNullOrWhiteSpace(memberIds) || kfId <= 0)
                {
                    return Commons.ShowMessage(StatusEnum.缺少参数);
                }

                var kfs = SyncFrom.GetLoginUsers(userInfo.CompanyCode);
                // The KF is looked up in the synced login users and must have IsBranch 1, so
                // non-branch users cannot be chosen.
                var kfInfo = kfs.FirstOrDefault(ti => ti.Value<int>("Id") == kfId && ti.Value<int>("IsBranch") == 1) as JObject;
                if (kfInfo == null)
                {
                    return Commons.ShowMessage(StatusEnum.缺少参数, "您选择的客服人员不存在");
                }
                var kfBranchId = kfInfo.GetValueExt<int>("BranchId");
                if (comExt == 1 && userInfo.IsBranch == 1 && userInfo.BranchId != kfBranchId)
                {
                    return Commons.ShowMessage(StatusEnum.缺少参数, "门店人员只能设置本门店人员为客服");
                }
                var kfName = kfInfo.GetValueExt<string>("Real");
                var memberSuccessIds = new List<int>();
                var historyList = new List<MemberUpdateHistoryInfo>();
                // Example: "5,,7,5,0" becomes [5, 7], since empty entries, non-positive ids and
                // duplicates are dropped. A non-numeric entry makes Convert.ToInt32 throw.
                var memberIdList = memberIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(u => Convert.ToInt32(u)).Where(u => u > 0).Distinct().ToList();
                foreach (var memberId in memberIdList)
                {
                    var memberInfo = DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(memberId.ToString());
                    // Members that are missing or belong to another company are skipped silently
                    // and get neither an update nor a history row.
                    if (memberInfo == null || !userInfo.CompanyCode.Equals(memberInfo.CompanyCode, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var history = new MemberUpdateHistoryInfo
                    {
                        CompanyCode = userInfo.CompanyCode,
                        MemberId = memberId,
                        UserIdAdded = userInfo.Id,
                        UserNameAdded = userInfo.Real,
                        UpdateContent = $"客服由{memberInfo.KFName}({memberInfo.KFId})变更为{kfName}({kfId})"
                    };

                    historyList.Add(history);
                    memberSuccessIds.Add(memberId);
                }
                // When no member qualifies, nothing is written and the call still reports 成功.
                if (memberSuccessIds.Count > 0)
                {
                    var updateInfo = new JObject
                    {
                        { "KFId", kfId},
                        { "KFName",kfName },
                        {"ShopId",kfBranchId },
                        {"ShopName",kfInfo.GetValueExt<string>("BranchName") }
                    };
                    var s = new SearchCondition { };
                    s.AddCondition("CompanyCode", userInfo.CompanyCode);
                    // One update covers all qualifying members through a 包含 list, setting KF and
                    // shop fields together.
                    s.AddCondition("Id", string.Join(",", memberSuccessIds), OperateType.包含);
                    var trans = DALFactory<NewMem.DAL.Member>.Instance.CreateTransaction();
                    try
                    {
                        DALFactory<NewMem.DAL.Member>.Instance.UpdateByCondition(updateInfo.ToString(), s.ConditionStr, trans);
                        foreach (var history in historyList)
                        {
                            DALFactory<NewMem.DAL.MemberUpdateHistory>.Instance.Insert(history, trans);
                        }
                        // Under AccessControl 1 with branch staff, the per-shop detail rows for
                        // the KF's branch are updated inside the same transaction.
                        if (comExt == 1 && userInfo.IsBranch == 1)
                        {
                            var updateInfo2 = new JObject
                            {
                                { "KFId", kfId},
                                { "KFName",kfName },
                            };
                            var s2 = new SearchCondition { };
                            s2.AddCondition("CompanyCode", userInfo.CompanyCode);
                            s2.AddCondition("MemberId", string.Join(",", memberSuccessIds), OperateType.包含);
                            s2.AddCondition("ShopId", kfBranchId.ToString());
                            DALFactory<NewMem.DAL.MemberInShopDetail>.Instance.UpdateByCondition(updateInfo2.ToString(), s2.ConditionStr, trans);
                        }
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        // The inner catch rolls back and rethrows. The outer catch then logs the
                        // failure a second time before rethrowing again.
                        trans.Rollback();
                        Log.Error(this.GetType(), $"设置客服接口异常，参数={jsonPara}， 异常信息={ex}");
                        throw;
                    }
                    finally
                    {
                        trans.Dispose();
                    }
                }
                return Commons.ShowMessage(StatusEnum.成功);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "设置客服接口异常,msg=" + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// 赠送礼品查询
        /// </summary>
        /// <param name="jsonPara"></param>
        public string PresentList(string comCode, JObject jsonPara)
        {

            // Searches the synced products for the "Keys" text as a literal, case-sensitive
            // substring of ProName or SNCode. Matches are numbered from 1 and returned one page at
            // a time.
            ResultMessage resultMsg = new ResultMessage();
            string key = jsonPara.GetValueExt("Keys", "", throwEx: true);
            JArray dataArray = new JArray();
            var products= SyncFrom.GetProduct(comCode);            
            JArray dataReuslts = new JArray();
            foreach (JObject item in products)
            {
                // Regex.Escape makes characters such as "." or "(" match literally. An empty key
                // matches every product.
                Regex reg = new Regex(Regex.Escape(key));
                Match match1 = reg.Match(item.GetValueExt("ProName", "", throwEx: true));
                Match match2 = reg.Match(item.GetValueExt("SNCode", "", throwEx: true));
                if (match1.Success || match2.Success)
                {
                    dataReuslts.Add(item);
                }
            }
            if (dataReuslts.Count()>0)
            {
                // RowId numbers all matches before paging, so it shows a product's place among all
                // results.
                int dataIndex = 1;
                foreach (JObject item in dataReuslts)
                {
                    item.SetProperty("RowId", dataIndex);
                    dataArray.Add(item);
                    dataIndex++;
                }
            }
            int pageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
            int pageSize = jsonPara.GetValueExt<int>("PageSize", 15);
            PageInfo pageInfo = new PageInfo() { PageIndex = pageIndex, PageSize = pageSize };
            var list = Commons.GetPagingInfo(dataArray, pageInfo);
            JObject pageJobject = JObject.Parse(JsonConvert.SerializeObject(pageInfo));
            pageJobject.SetProperty("Data", list);
            resultMsg.Data = pageJobject;
            return JsonConvert.SerializeObject(resultMsg);
        }

        /// <summary>
        /// 积分兑换保存
        /// </summary>
        /// <param name="jsonPara"></param>

        public string MemberPointExchange(UserInfo userInfo, JObject jsonPara)
        {
            // Records a points exchange for one member and then mirrors it as a completed order
            // pushed through SyncTo. Platform staff are refused under AccessControl 1, the member
            // id must be positive, the points value must not be negative, and at least one product
            // is required.
            try
            {
                #region 积分兑换提交


                //校验门店
                if (userInfo.IsBranch == 0 && AccessControl(userInfo.CompanyCode) == 1)
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, "抱歉您是平台人员，没有操作权限");
                }
                var memberId = jsonPara.GetValueExt<int>("MemberId", 0);
                if (memberId <= 0)
                {
                    return Commons.ShowMessage(StatusEnum.缺少参数, "请选择正确的会员");
                }
                // Zero points is accepted; only negative values are rejected.
                int point = jsonPara.GetValueExt<int>("Point", 0);
                if (point < 0)
                {
                    return Commons.ShowMessage(StatusEnum.缺少参数, "积分不能为负值");
                }
                JArray proArray = jsonPara.GetValueExt<JArray>("Pros", new JArray());
                if (proArray.Count==0)
                {
                    return Commons.ShowMessage(StatusEnum.缺少参数, "请选择兑换的礼品");
                }
                JArray pros = new JArray();
                List<string> goodsNameList = new List<string>();
                // pros keeps ProId, ProName and ProCount with ProPrice1 0 for the pushed order,
                // while the DAL receives the raw proArray text.
                foreach (JObject item in proArray)
                {
                    goodsNameList.Add(item.GetValueExt<string>("ProName"));
                    pros.Add(new JObject { {"ProId",item.GetValueExt<int>("ProId", 0) },
                    { "ProName",item.GetValueExt<string>("ProName")},
                    { "ProCount",item.GetValueExt<int>("ProCount", 0)},
                    { "ProPrice1",0}});
                }
                string remark = jsonPara.GetValueExt<string>("Remark", "");//备注
                // The same constant 610 is passed to CreateOrderCode and written as PartnerId
                // below.
                string orderCode = Commons.CreateOrderCode(610);                
                string message = string.Empty;
                // The DAL reports a business failure through the ref message. Any non-empty text
                // means the exchange was refused, and it is returned before anything is pushed.
                DALFactory<NewMem.DAL.MemberExchangeOrder>.Instance.MemberPointExchange(orderCode, 0.00M, point, proArray.ToString(), remark, memberId, userInfo.BranchId, userInfo.BranchName, userInfo.Id, userInfo.Real, userInfo.CompanyCode, ref message);
                if (!string.IsNullOrEmpty(message))
                {
                    return Commons.ShowMessage(StatusEnum.查询条件错误, message);
                }

                #region 将积分兑换订单推送中管家
                // FinalPrice carries the points spent, while TotalPrice and TransFee are 0.
                JObject orderInfo = new JObject
                {
                    { "OrderCode" , orderCode },
                    { "CompanyCode" , userInfo.CompanyCode },
                    { "CustomerName" , "积分兑换客户" },
                    { "CustomerId" , 0 },
                    { "Receipt" , ""},
                    { "Contact" , "" },
                    { "Phone" , "" },
                    { "Address" , "" },
                    { "TotalPrice" , 0 },
                    { "FinalPrice" , point },
                    { "UserIdAdded" , userInfo.Id },
                    { "UserNameAdded" , userInfo.Real },
                    { "DateAdded" , DateTime.Now },
                    { "TransFee" , 0 },
                    { "Description" , remark },
                    { "Status" , 2 },//已完成
                    { "IsBranchOrder" , 0 },
                    { "OrderType" , 1 },//零售
                    { "PartnerId" , 610 },
                };
                orderInfo.Add("Details", pros);
                JArray payInfos = new JArray();
                // Payment is a single line of PayType 66 whose Amount is the points spent.
                payInfos.Add(new JObject { { "PayType", 66 }, { "PayTypeDesc", "线下积分兑换" }, { "Amount", point } });
                orderInfo.Add("PayDetails", payInfos);
                // The push runs synchronously. If it throws, the exchange is already stored but
                // the method logs and rethrows.
                SyncTo.PushOrderToZGJ(orderInfo);
                // The points-change notice runs on a background task with a negative amount. The
                // method does not wait for it, so its failures do not reach this method's catch.
                Task.Run(() =>
                {
                    SyncFrom.SendTmpMsg4IntegralChange(userInfo.CompanyCode, memberId, string.Join("、", goodsNameList), DateTime.Now, -point);
                });
                #endregion

                #endregion
                return Commons.ShowMessage(StatusEnum.成功);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(),"积分兑换失败，msg="+ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// 会员详情-顶部会员信息
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        public string MemberInfo(UserInfo userInfo, JObject jsonPara)
        {
            // Returns the header data for one member after confirming that the member exists and
            // belongs to the caller's company. Under AccessControl 1 the data is scoped to a shop:
            // branch staff get their own branch, and others must pass a positive ShopId or are
            // refused.
            ResultMessage resultMsg = new ResultMessage();
            int id = jsonPara.GetValueExt<int>("Id", 0);
            try
            {
                var memberInfo = id > 0 ? DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(id.ToString()) : null;
                if (memberInfo == null)
                {
                    throw new MyException("未找到此会员");
                }
                if (!string.Equals(userInfo.CompanyCode,memberInfo.CompanyCode,StringComparison.OrdinalIgnoreCase))
                {
                    throw new MyException("无权查看此会员");
                }
                var shopId = 0;
                if(AccessControl(userInfo.CompanyCode) == 1)
                {
                    if (userInfo.IsBranch == 1)
                    {
                        shopId = userInfo.BranchId;
                    }
                    else
                    {
                        shopId = jsonPara.GetValueExt<int>("ShopId", 0);
                        if (shopId <= 0)
                        {
                            throw new MyException("您没有操作权限");
                        }
                    }
                }               
                // shopId stays 0 when AccessControl is not 1, leaving the DAL query unscoped by
                // shop.
                var data = DALFactory<NewMem.DAL.Member>.Instance.MemberInfo(id, shopId);
                resultMsg.Data = data;                
                return JsonConvert.SerializeObject(resultMsg);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "会员详情接口异常,msg=" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// 会员详情-消费记录（返回全部）
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string MemberInfo_ConsumeHistory(UserInfo userInfo, JObject jsonPara)
        {
            // Returns a page of finished consumption records for a member. The shop rule matches
            // MemberInfo, but here a refusal is thrown before any try block and is not logged by
            // this method.
            var shopId = 0;
            if (AccessControl(userInfo.CompanyCode) == 1)
            {
                if (userInfo.IsBranch == 1)
                {
                    shopId = userInfo.BranchId;
                }
                else
                {
                    shopId = jsonPara.GetValueExt<int>("ShopId", 0);
                    if (shopId <= 0)
                    {
                        throw new MyException("您没有操作权限");
                    }
                }
            }
            ResultMessage resultMsg = new ResultMessage();
            JArray dataArray = new JArray();
            int id = jsonPara.GetValueExt<int>("Id", 0);
            int pageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
            int pageSize = jsonPara.GetValueExt<int>("PageSize", 10);
            PageInfo pageInfo = new PageInfo() { PageIndex = pageIndex, PageSize = pageSize };
            SearchCondition s = new SearchCondition();
            // Records are filtered by the caller's company, so an Id from another company yields
            // an empty page rather than an error.
            s.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
            s.AddCondition("MemberId", id.ToString(), OperateType.等于);
            s.AddCondition("Status", ((int)EnumOrderStatus.FinishOrder).ToString(), OperateType.等于);
            // Source 3 records are left out of consumption history. MemberInfo_PointsDetail
            // includes them.
            s.AddCondition("Source", "3", OperateType.不等于);
            if (shopId > 0)
            {
                s.AddCondition("ShopId", shopId.ToString(), OperateType.等于);
            }
            List<MemberConsumeHistoryInfo> memberConsumeList = DALFactory<NewMem.DAL.MemberConsumeHistory>.Instance.List(s.ConditionStr, pageInfo);
            if (memberConsumeList.Count > 0)
            {
                foreach (MemberConsumeHistoryInfo item in memberConsumeList)
                {
                    JObject dataObject = JObject.Parse(JsonConvert.SerializeObject(item));
                    // Details is stored as JSON text and parsed into an array, with empty text
                    // giving an empty array.
                    dataObject.SetProperty("Details", string.IsNullOrEmpty(item.Details) ? new JArray() : JArray.Parse(item.Details));
                    dataArray.Add(dataObject);
                }
            }
            JObject pageJobject = JObject.Parse(JsonConvert.SerializeObject(pageInfo));
            pageJobject.SetProperty("Data", dataArray);
            resultMsg.Data = pageJobject;
            return JsonConvert.SerializeObject(resultMsg);
        }

        /// <summary>
        /// 会员详情-积分明细（返回消费大于0的，没有小数，正负数）
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string MemberInfo_PointsDetail(UserInfo userInfo, JObject jsonPara)
        {
            // Returns a page of finished records whose Points plus ServicePoints is not zero, with
            // the same shop rule as the consumption history.
            var shopId = 0;
            if (AccessControl(userInfo.CompanyCode) == 1)
            {
                if (userInfo.IsBranch == 1)
                {
                    shopId = userInfo.BranchId;
                }
                else
                {
                    shopId = jsonPara.GetValueExt<int>("ShopId", 0);
                    if (shopId <= 0)
                    {
                        throw new MyException("您没有操作权限");
                    }
                }
            }
            ResultMessage resultMsg = new ResultMessage();
            JArray dataArray = new JArray();
            int id = jsonPara.GetValueExt<int>("Id", 0);
            int pageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
            int pageSize = jsonPara.GetValueExt<int>("PageSize", 10);
            PageInfo pageInfo = new PageInfo() { PageIndex = pageIndex, PageSize = pageSize };
            SearchCondition s = new SearchCondition();
            s.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
            s.AddCondition("MemberId", id.ToString(), OperateType.等于);
            s.AddCondition("Status", ((int)EnumOrderStatus.FinishOrder).ToString(), OperateType.等于);
            // The condition uses a column expression, so records that only change service points,
            // such as those written by MemberAddServicePoint, are included.
            s.AddCondition("(Points+ServicePoints)", "0", OperateType.不等于);
            if (shopId > 0)
            {
                s.AddCondition("ShopId", shopId.ToString(), OperateType.等于);
            }
            List<MemberConsumeHistoryInfo> memberConsumeList = DALFactory<NewMem.DAL.MemberConsumeHistory>.Instance.List(s.ConditionStr, pageInfo);
            if (memberConsumeList.Count > 0)
            {
                foreach (MemberConsumeHistoryInfo item in memberConsumeList)
                {
                    JObject dataObject = JObject.Parse(JsonConvert.SerializeObject(item));
                    // Source 3 records keep Details as plain text. All other records must hold
                    // JSON array text or be empty, or JArray.Parse throws.
                    if (item.Source != 3)
                    {
                        dataObject.SetProperty("Details", string.IsNullOrEmpty(item.Details) ? new JArray() : JArray.Parse(item.Details));
                    }
                    else
                    {
                        dataObject.SetProperty("Details", item.Details);
                    }
                    dataArray.Add(dataObject);
                }
            }
            JObject pageJobject = JObject.Parse(JsonConvert.SerializeObject(pageInfo));
            pageJobject.SetProperty("Data", dataArray);
            resultMsg.Data = pageJobject;
            return JsonConvert.SerializeObject(resultMsg);
        }

        /// <summary>
        /// 会员详情-变更记录（返回全部）
        /// </summary>
        /// <param name="comCode"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string MemberInfo_UpdateHistory(string comCode, JObject jsonPara)
        {
            // Returns a page of a member's change-history rows within the given company, in the
            // order the DAL returns them.
            ResultMessage resultMsg = new ResultMessage();
            JArray dataArray = new JArray();
            string id = jsonPara.GetValueExt("Id", "", throwEx: true);
            int pageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
            int pageSize = jsonPara.GetValueExt<int>("PageSize", 10);
            PageInfo pageInfo = new PageInfo() { PageIndex = pageIndex, PageSize = pageSize };
            SearchCondition s = new SearchCondition();
            s.AddCondition("MemberId", id.ToString(), OperateType.等于);
            s.AddCondition("CompanyCode", comCode, OperateType.等于);
            List<MemberUpdateHistoryInfo> historyList = DALFactory<NewMem.DAL.MemberUpdateHistory>.Instance.List(s.ConditionStr, pageInfo);
            if (historyList.Count > 0)
            {
                dataArray = JArray.Parse(JsonConvert.SerializeObject(historyList));
            }
            JObject pageJobject = JObject.Parse(JsonConvert.SerializeObject(pageInfo));
            pageJobject.SetProperty("Data", dataArray);
            resultMsg.Data = pageJobject;
            return JsonConvert.SerializeObject(resultMsg);
        }

        /// <summary>
        /// 会员详情-沟通记录（返回全部）
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string MemberInfo_ChatHistory(UserInfo userInfo, JObject jsonPara)
        {
            // Fetches chat messages between a member and that member's KF. An empty object is
            // returned when the member is missing, belongs to another company or has KFId 0.
            JObject dataObject = new JObject();
            ResultMessage resultMsg = new ResultMessage();
            int id = jsonPara.GetValueExt<int>("Id", 0);
            int pageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
            int pageSize = jsonPara.GetValueExt<int>("PageSize", 10);
            MemberInfo memberInfo = id > 0 ? DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(id.ToString()) : null;
            if (memberInfo != null && userInfo.CompanyCode.Equals(memberInfo.CompanyCode, StringComparison.OrdinalIgnoreCase)
                && memberInfo.KFId != 0)
            {
                // Example: company "C1", member 42 and KFId 7 give "wx_C1_42" and "kf_C1_7". Empty
                // start and end dates are passed to the DAL unchanged.
                string memUser = "wx_" + memberInfo.CompanyCode + "_" + id.ToString();
                string kfUser = "kf_" + memberInfo.CompanyCode + "_" + memberInfo.KFId.ToString();
                var data = new JObject {
                    {  "memUser" , memUser },
                    {  "kfUser" , kfUser },
                    {  "startDate" , "" },
                    {  "endDate" , "" },
                    {  "pageIndex" , pageIndex },
                    {  "pageSize" , pageSize },
                };
                dataObject = DALFactory<NewMem.DAL.ImMsgRecord>.Instance.GetIMMsgRecord(memberInfo.CompanyCode, data);
            }
            resultMsg.Data = dataObject;
            return JsonConvert.SerializeObject(resultMsg);
        }

        /// <summary>
        /// 会员首页数据
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        public string MemberIndexData(UserInfo userInfo, JObject jsonPara)
        {
            // Returns dashboard figures from the DAL for the company, scoped to the caller's
            // branch.
            ResultMessage resultMsg = new ResultMessage();
            try
            {
                // Unlike the tag and member-detail methods, this scope depends only on IsBranch
                // and does not consult AccessControl.
                int branchId = userInfo.IsBranch == 0 ? 0 : userInfo.BranchId;
                JObject resObj = DALFactory<NewMem.DAL.Member>.Instance.MemberIndexDataV2(userInfo.CompanyCode, branchId);
                resultMsg.Data = resObj;
                return JsonConvert.SerializeObject(resultMsg);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "会员首页数据接口异常,msg=" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// 会员首页图表数据
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        public string MemberIndexChartData(UserInfo userInfo, JObject jsonPara)
        {
            // Returns chart data for a Type and date range, using the same branch scoping as
            // MemberIndexData.
            ResultMessage resultMsg = new ResultMessage();
            int type = jsonPara.GetValueExt<int>("Type", 0);
            // Missing dates become DateTime.MinValue, and the DAL receives them as they are.
            DateTime BeginDate = jsonPara.GetValueExt<DateTime>("BeginDate", default(DateTime));
            DateTime EndDate = jsonPara.GetValueExt<DateTime>("EndDate", default(DateTime));
            try
            {
                int branchId = userInfo.IsBranch == 0 ? 0 : userInfo.BranchId;
                JObject resObj = DALFactory<NewMem.DAL.Member>.Instance.MemberIndexChartData(userInfo.CompanyCode, branchId, type, BeginDate, EndDate);
                resultMsg.Data = resObj;
                return JsonConvert.SerializeObject(resultMsg);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "会员首页图标接口异常,msg=" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// 会员增减服务积分
        /// </summary>
        public void MemberAddServicePoint(int memberId, int servicePoint, UserInfo userInfo, int accessControl, string orderCode, string detail,string remark)
        {
            // Records a service-points change for a member: a consumption record with Source 7 and
            // Points 0, plus the ServicePoints delta applied to the member row and, under
            // accessControl 1, to the member's detail row for the caller's branch, all in one
            // transaction. A missing member returns silently.
            var member = DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(memberId.ToString());
            if (member == null)
            {
                return;
            }
            // ShopId and ShopName come from the acting user, and Details is stored as given.
            // MemberInfo_PointsDetail later parses it as JSON.
            var detailInfo = new MemberConsumeHistoryInfo
            {
                MemberId = memberId,
                CompanyCode = member.CompanyCode,
                Details = detail,
                Points=0,
                ServicePoints = servicePoint,
                OrderCode = orderCode,
                OrderDate = DateTime.Now,
                OrderMoney = 0,
                Phone = member.Phone,
                VipCardNum = member.VipCardNum,
                Remark = remark,
                ShopId = userInfo.BranchId,
                ShopName = userInfo.BranchName,
                UserIdAdded = userInfo.Id,
                UserNameAdded = userInfo.Real,
                Source=7,
                Status = (int)EnumOrderStatus.FinishOrder
            };
            var s = new SearchCondition();
            s.AddCondition("Id", memberId.ToString(), OperateType.等于);            
            // The same one-field JObject carries the signed servicePoint value to
            // UpdateFieldAddValue for both tables.
            var upInfo = new JObject { { "ServicePoints", servicePoint } }.ToString();
            var trans = DALFactory<NewMem.DAL.Member>.Instance.CreateTransaction();
            try
            {
                // The shop detail row is matched by member, company and the acting user's
                // BranchId. When no such row exists, no detail row is changed.
                if (accessControl == 1)
                {
                    var s2 = new SearchCondition { };
                    s2.AddCondition("MemberId", memberId.ToString());
                    s2.AddCondition("CompanyCode", member.CompanyCode);
                    s2.AddCondition("ShopId", userInfo.BranchId.ToString());
                    DALFactory<NewMem.DAL.MemberInShopDetail>.Instance.UpdateFieldAddValue(upInfo, s2.ConditionStr, trans);
                }
                DALFactory<NewMem.DAL.MemberConsumeHistory>.Instance.Insert(detailInfo, trans);
                // The member row is updated last, after the history insert, and all three writes
                // commit together.
                DALFactory<NewMem.DAL.Member>.Instance.UpdateFieldAddValue(upInfo, s.ConditionStr, trans);
                trans.Commit();
            }
            catch (Exception ex)
            {
                // Failures are rolled back and logged but not rethrown, so the caller gets no sign
                // that the points were not applied.
                trans.Rollback();
                Log.Error(this.GetType(), $"会员添加服务积分失败，积分={JsonConvert.SerializeObject(detailInfo)}， 异常信息={ex.ToString()}");
            }
            finally
            {
                trans.Dispose();
            }
        }
        #endregion
        #endregion
    }
}
