/*
 * Manages member rights bags and what members do with them: creating, editing, deleting and
 * listing bags with their vouchers, showing what one member holds, redeeming a held right, and
 * listing, printing, exporting or re-sending redemptions. Each public method takes the caller's
 * UserInfo and a JObject of parameters, reads fields through GetValueExt, and builds
 * SearchCondition filters for DALFactory tables. It returns a JSON string from either a
 * ResultMessage or Commons.ShowMessage. Bag changes are mirrored to the external product list
 * through SyncFrom, and redemptions are pushed on through SyncTo and member messages on background
 * tasks. The class holds no fields, so calls share state only through the database, and
 * AccessControl's result decides whether branch and shop limits apply.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NewMem.Model;
using NewMem.DAL;
using NewMem.utility;
using System.Threading.Tasks;
using NewMem.Sync;
using NewMem.IM;

namespace NewMem.BLL
{
    /// <summary>
    /// Stateless, so any instance can serve any call; every method reads the company from
    /// UserInfo.CompanyCode, except GetRetailOrderDetail, RightExchangePushAgainErpOrder's lookup
    /// and RightsBagBuy, which never read it for their lookups.
    /// </summary>
    public class MemberRights
    {
        /// <summary>
        /// 新增会员特权
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string RightsBagAdd(UserInfo userInfo, JObject jsonPara)
        {
            // The steps run in order: reject a name already used in this company, then create the
            // product through SyncFrom.ProductInsert. Only when that returns a non-zero id does
            // the method insert the bag, insert its vouchers against the new bag id, and update
            // the bag with the id-bearing voucher list and ProId. A duplicate name or a zero
            // product id ends the call before any bag row is written.
            ResultMessage result = new ResultMessage();

            // The same Name value feeds the duplicate check, the product sync, the bag row and
            // every voucher name, so an empty or missing Name goes through all of them unchanged.
            string name = jsonPara.GetValueExt("Name", "");//会员权益包名称
            // Kept in its own variable because each element gets its database Id added in the loop
            // below; the bag row is first written with this array's text before any Id is added.
            JArray vouchers = jsonPara.GetValueExt<JArray>("Vouchers", new JArray());//会员代金券
            SearchCondition condition = new SearchCondition();
            condition.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
            condition.AddCondition("Name", name, OperateType.等于);

            // The condition matches rows of this company with exactly this Name, so names only
            // have to be unique within a company.
            if (DALFactory<MemberRightsBag>.Instance.Exist(condition.ConditionStr))
            {
                return Commons.ShowMessage(StatusEnum.错误, "会员特权已存在");
            }
            else
            {      
                // The product is created on the external side before any local row exists; a
                // return of 0 is read as the name already existing there, and nothing is written
                // locally.
                var proId = SyncFrom.ProductInsert(userInfo.CompanyCode, name);
                if (proId == 0)
                {
                    return Commons.ShowMessage(StatusEnum.错误, "该会员特权在ERP中存在，无法添加");
                }

                try
                {
                    // Services, DiscountRules and Vouchers are stored as JSON array text, with a
                    // missing array stored as "[]", and PointRules is set to an empty string.
                    // RightsBagList and RightsBagView parse these columns back with JArray.Parse,
                    // so they must stay valid array text.
                    MemberRightsBagInfo modelFind = new MemberRightsBagInfo()
                    {
                        CompanyCode = userInfo.CompanyCode,
                        DateAdded = DateTime.Now,
                        Name = jsonPara.GetValueExt("Name", ""),
                        Price = jsonPara.GetValueExt<decimal>("Price", 0),
                        Remark = jsonPara.GetValueExt("Remark", ""),
                        Services = jsonPara.GetValueExt<JArray>("Services", new JArray()).ToString(),
                        PointRules = "",
                        DiscountRules = jsonPara.GetValueExt<JArray>("DiscountRules", new JArray()).ToString(),
                        Vouchers = jsonPara.GetValueExt<JArray>("Vouchers", new JArray()).ToString(),
                        ValidDate = jsonPara.GetValueExt<int>("ValidDate", 0),
                        IsVisible = jsonPara.GetValueExt<int>("IsVisible", 1),
                    };
                    // InsertRetIdentity's result is turned into a string here and parsed back to
                    // int for each voucher's BagId and for the Id of the final update.
                    string bagId = DALFactory<MemberRightsBag>.Instance.InsertRetIdentity(modelFind).ToString();
                    JArray vouchersNew = new JArray();
                    if(vouchers.Count > 0)
                    {
                        // Each element is cast to JObject, so a non-object entry in Vouchers
                        // throws InvalidCastException and reaches the catch below after the bag
                        // row has already been inserted.
                        foreach (JObject item in vouchers)
                        {
                            // Voucher names join the bag name and the raw FaceValue text. For Name
                            // "Gold" and FaceValue 50 the voucher is named "Gold-50元代金券". CateName
                            // becomes "全品类" when the entry has none.
                            MemberVouchersInfo modelVoucherFind = new MemberVouchersInfo()
                            {
                                DateAdded = DateTime.Now,
                                BagId = int.Parse(bagId),
                                BagName = name,
                                FaceValue = item.GetValueExt<int>("FaceValue", 0),
                                CateId = item.GetValueExt<int>("CateId", 0),
                                CateName = item.GetValueExt<string>("CateName", "全品类"),
                                CompanyCode = userInfo.CompanyCode,
                                Remark = "",
                                Name = name + "-" + item.GetValueExt("FaceValue", "") + "元代金券",
                            };
                            int VoucherId = int.Parse(DALFactory<MemberVouchers>.Instance.InsertRetIdentity(modelVoucherFind).ToString());
                            // The new voucher id is written into the caller's object as an
                            // integer, so the JSON saved on the bag maps each entry to its
                            // MemberVouchers row. JObject.Add throws if the incoming entry already
                            // carries an Id property.
                            item.Add("Id", VoucherId);
                            vouchersNew.Add(item);
                        }
                    }
                    // This update is keyed by Id. It replaces Vouchers with the array that now
                    // carries voucher ids and records the ProId returned by the product sync. The
                    // update runs even when there are no vouchers, so ProId is always stored.
                    JObject json = new JObject {
                        { "Vouchers",vouchersNew.ToString() },
                        { "Id",bagId }, 
                        { "ProId",proId }
                    };
                    DALFactory<MemberRightsBag>.Instance.Update(json.ToString());
                    return Commons.ShowMessage(StatusEnum.成功);
                }
                catch (Exception ex)
                {
                    // The whole request is serialized into the log, so a failed creation can be
                    // traced back to its input before the exception is rethrown.
                    Log.Error(this.GetType(), "新增会员特权接口出错，para=" + JsonConvert.SerializeObject(jsonPara), ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 修改会员特权
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string RightsBagUpdate(UserInfo userInfo, JObject jsonPara)
        {
            // The edit runs in this order: reject a name used by another bag of the company,
            // confirm that the bag exists and belongs to the caller's company, and refuse if any
            // member has bought it. Only then are its vouchers deleted, the bag overwritten, the
            // new vouchers inserted, and the product renamed through SyncFrom.ProductUpdate.
            ResultMessage result = new ResultMessage();
            int bagId = jsonPara.GetValueExt<int>("Id", 0);
            var name = jsonPara.GetValueExt("Name", "");
            JArray vouchers = jsonPara.GetValueExt<JArray>("Vouchers", new JArray());//会员代金券
            SearchCondition condition = new SearchCondition();
            condition.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
            condition.AddCondition("Name", name, OperateType.等于);
            // Excluding the bag's own Id lets a bag keep its current name. For bag 7 named "Gold",
            // only another bag named "Gold" in the same company blocks the edit.
            condition.AddCondition("Id", bagId.ToString(), OperateType.不等于);

            if (DALFactory<MemberRightsBag>.Instance.Exist(condition.ConditionStr))
            {
                return Commons.ShowMessage(StatusEnum.错误, "会员特权已存在");
            }
            else
            {
                var oldRight = DALFactory<MemberRightsBag>.Instance.FindByPrimaryKey(bagId.ToString());
                // A bag that belongs to another company gets the same not-found answer as a
                // missing one.
                if (oldRight == null || oldRight.CompanyCode != userInfo.CompanyCode)
                {
                    return Commons.ShowMessage(StatusEnum.不存在);
                }
                try
                {
                    condition = new SearchCondition();
                    // This BagId-only condition is reused for the voucher delete just after,
                    // because MemberVouchers also ties its rows to a bag by BagId.
                    condition.AddCondition("BagId", bagId.ToString(), OperateType.等于);
                    // A single purchase record with this BagId is enough to block the edit, and
                    // the check runs before vouchers or the bag row are touched.
                    MemberUserRightsBagsInfo userRight = DALFactory<MemberUserRightsBags>.Instance.FindByCondition(condition.ConditionStr, null, false);
                    if (userRight != null)
                    {
                        return Commons.ShowMessage(StatusEnum.错误, "会员特权已正常出售，无法修改");
                    }

                    //删除原有的代金券
                    DALFactory<MemberVouchers>.Instance.DeleteByCondition(condition.ConditionStr);

                    // ProId is taken from the stored bag rather than the request, so the product
                    // link survives the edit; DateAdded is reset to the current time on every
                    // edit.
                    MemberRightsBagInfo model = new MemberRightsBagInfo()
                    {
                        Id = jsonPara.GetValueExt<int>("Id", 0),
                        CompanyCode = userInfo.CompanyCode,
                        DateAdded = DateTime.Now,
                        Name = jsonPara.GetValueExt("Name", ""),
                        Price = jsonPara.GetValueExt<decimal>("Price", 0),
                        Remark = jsonPara.GetValueExt("Remark", ""),
                        Services = jsonPara.GetValueExt<JArray>("Services", new JArray()).ToString(),
                        PointRules = "",
                        DiscountRules = jsonPara.GetValueExt<JArray>("DiscountRules", new JArray()).ToString(),
                        Vouchers = jsonPara.GetValueExt<JArray>("Vouchers", new JArray()).ToString(),
                        ValidDate = jsonPara.GetValueExt<int>("ValidDate", 0),
                        ProId = oldRight.ProId,
                        IsVisible = jsonPara.GetValueExt<int>("IsVisible", 1),
                    };
                    // This is a full-model update. Vouchers here is the incoming array text
                    // without ids; when the request carries vouchers, the update inside the loop
                    // block replaces it with the id-bearing version.
                    DALFactory<MemberRightsBag>.Instance.Update(model);
                    //更新代金券关系
                    JArray vouchersNew = new JArray();
                    // When the request has no vouchers, the old voucher rows stay deleted and the
                    // bag keeps the empty array text written by the model update.
                    if (vouchers.Count > 0)
                    {                    
                        foreach (JObject item in vouchers)
                        {
                            MemberVouchersInfo modelVoucherFind = new MemberVouchersInfo()
                            {
                                DateAdded = DateTime.Now,
                                BagId = bagId,
                                BagName = name,
                                FaceValue = item.GetValueExt<int>("FaceValue", 0),
                                CateId = item.GetValueExt<int>("CateId", 0),
                                CateName = item.GetValueExt<string>("CateName", "全品类"),
                                CompanyCode = userInfo.CompanyCode,
                                Remark = "",
                                Name = name + "-" + item.GetValueExt("FaceValue", "") + "元代金券",
                            };
                            string VoucherId = DALFactory<MemberVouchers>.Instance.InsertRetIdentity(modelVoucherFind).ToString();
                            // The id is stored here in its string form, while RightsBagAdd stores
                            // an integer, so readers of a bag's Vouchers JSON may see either type
                            // for Id.
                            item.SetProperty("Id", VoucherId);
                            vouchersNew.Add(item);
                        }
                        JObject json = new JObject {
                            { "Vouchers",vouchersNew.ToString() },
                            { "Id",bagId }
                        };
                        DALFactory<MemberRightsBag>.Instance.Update(json.ToString());
                    }
                    //修改畅捷通中的会员权益包信息
                    SyncFrom.ProductUpdate(userInfo.CompanyCode,oldRight.ProId ,name);

                    return Commons.ShowMessage(StatusEnum.成功);
                }
                catch (Exception ex)
                {
                    Log.Error(this.GetType(), "修改会员特权接口出错，para=" + JsonConvert.SerializeObject(jsonPara), ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 删除会员特权
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string RightsBagDelete(UserInfo userInfo, JObject jsonPara)
        {
            // Every check runs before any write. A purchase record blocks deletion, then the bag
            // must exist in the caller's company, then the external product delete must succeed.
            // Only after all three pass are the bag and its vouchers removed locally.
            ResultMessage result = new ResultMessage();
            int bagId = jsonPara.GetValueExt<int>("Id", 0);
            try
            {
                SearchCondition condition = new SearchCondition();
                // The BagId condition serves both the purchase check here and the voucher delete
                // at the end.
                condition.AddCondition("BagId", bagId.ToString(), OperateType.等于);
                MemberUserRightsBagsInfo model = DALFactory<MemberUserRightsBags>.Instance.FindByCondition(condition.ConditionStr, null, false);
                if (model != null)
                {
                    return Commons.ShowMessage(StatusEnum.错误, "会员特权已正常出售，无法删除");
                }

                var rigthBag = DALFactory<MemberRightsBag>.Instance.FindByPrimaryKey(bagId.ToString());
                if (rigthBag == null || rigthBag.CompanyCode != userInfo.CompanyCode)
                {
                    return Commons.ShowMessage(StatusEnum.不存在);
                }

                // A false result stops the call while the bag is still present locally, so a bag
                // is never removed locally while its external product remains.
                bool success = SyncFrom.ProductDelete(userInfo.CompanyCode, rigthBag.ProId, rigthBag.Name);
                if (!success)
                {
                    return Commons.ShowMessage(StatusEnum.错误, "该会员特权在ERP有业务运行，无法删除");
                }

                // The bag row is deleted first, then its vouchers. On success the method returns
                // the serialized default ResultMessage rather than a ShowMessage result.
                DALFactory<MemberRightsBag>.Instance.Delete(bagId.ToString());
                DALFactory<MemberVouchers>.Instance.DeleteByCondition(condition.ConditionStr);
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "删除会员特权接口异常,para=" + JsonConvert.SerializeObject(jsonPara), ex);
                throw ex;
            }
        }

        /// <summary>
        /// 会员特权列表
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string RightsBagList(UserInfo userInfo, JObject jsonPara)
        {
            // Pages through the company's bags. The PageInfo fields form the envelope, with a Data
            // array of bags whose JSON columns are expanded and whose sales are counted.
            ResultMessage result = new ResultMessage();
            JObject json = new JObject();
            JArray arr = new JArray();
            int pageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
            // When the request omits paging, the lookups use page 1 and 15 rows as fallbacks.
            int pageSize = jsonPara.GetValueExt<int>("PageSize", 15);
            PageInfo pageInfo = new PageInfo()
            {
                PageIndex = pageIndex,
                PageSize = pageSize,
            };
            try
            {
                SearchCondition condition = new SearchCondition();
                condition.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
                List<MemberRightsBagInfo> list = DALFactory<MemberRightsBag>.Instance.List(condition.ConditionStr, pageInfo);
                if (list.Count > 0)
                {
                    foreach(MemberRightsBagInfo item in list)
                    {
                        // The entity is serialized and its three text columns are replaced with
                        // parsed arrays, so Services, DiscountRules and Vouchers arrive as nested
                        // JSON. A column that isn't valid array text makes JArray.Parse throw, and
                        // the whole list fails.
                        JObject json1 = JObject.Parse(JsonConvert.SerializeObject(item));
                        json1.SetProperty("Services", JArray.Parse(item.Services));
                        json1.SetProperty("DiscountRules", JArray.Parse(item.DiscountRules));
                        json1.SetProperty("Vouchers", JArray.Parse(item.Vouchers));
                        //统计出售数量
                        condition = new SearchCondition();
                        // SaleCount comes from one unpaged query per bag that counts every
                        // purchase record with that BagId, so a page of 15 bags costs 15 extra
                        // queries.
                        condition.AddCondition("BagId", item.Id.ToString(), OperateType.等于);
                        List<MemberUserRightsBagsInfo> userBags = DALFactory<MemberUserRightsBags>.Instance.List(condition.ConditionStr);
                        json1.SetProperty("SaleCount", userBags.Count);
                        arr.Add(json1);
                    }
                }
                // PageInfo is serialized only after List has been given it, and its fields become
                // the top level of Data alongside the Data array.
                json = JObject.Parse(JsonConvert.SerializeObject(pageInfo));
                json.SetProperty("Data", arr);
                result.Data = json;
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "会员特权列表接口异常", ex);
                throw ex;
            }
        }

        /// <summary>
        /// 会员特权查看
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string RightsBagView(UserInfo userInfo, JObject jsonPara)
        {
            // Looks the bag up by Id and returns it with its JSON text columns parsed into arrays.
            // An unknown Id yields an empty object as Data rather than an error status.
            ResultMessage result = new ResultMessage();
            int Id = jsonPara.GetValueExt<int>("Id",0);
            JObject json = new JObject();
            try
            {
                MemberRightsBagInfo model = DALFactory<MemberRightsBag>.Instance.FindByPrimaryKey(Id.ToString());
                if (model != null)
                {
                    json = JObject.Parse(JsonConvert.SerializeObject(model));
                    json.SetProperty("Services", JArray.Parse(model.Services));
                    json.SetProperty("DiscountRules", JArray.Parse(model.DiscountRules));
                    json.SetProperty("Vouchers", JArray.Parse(model.Vouchers));
                }
                result.Data = json;
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "会员特权查看接口异常,para=" + JsonConvert.SerializeObject(jsonPara), ex);
                throw ex;
            }
        }

        /// <summary>
        /// 获取所有可添加的权益项
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string GetAllServices(UserInfo userInfo, JObject jsonPara)
        {
            ResultMessage result = new ResultMessage();
            JArray arr = new JArray();
            try
            {
                // Each product from SyncFrom.GetProduct is reduced to ProId and ProName, with 0
                // and null as the lookup fallbacks.
                var data = SyncFrom.GetProduct(userInfo.CompanyCode);
                if(data.Count() > 0)
                {
                    foreach(JObject item in data)
                    {
                        arr.Add(new JObject
                        {
                            { "ProId",item.GetValueExt<int>("ProId",0) },
                            { "ProName",item.GetValueExt<string>("ProName",null) }
                        });
                    }
                }



                result.Data = arr;
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "获取会员权益项接口出错，para=" + JsonConvert.SerializeObject(jsonPara), ex);
                throw ex;
            }
        }

        /// <summary>
        /// 我的会员权益包
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string MyRightsBag(UserInfo userInfo, JObject jsonPara)
        {
            // Builds a page of the bags that one member holds. Each bag carries a Rights array
            // that merges four kinds of entry: discount rules from the bag template, service
            // counts, voucher counts and other benefits. Every entry carries the purchase's
            // ExpireDate.
            ResultMessage result = new ResultMessage();
            JArray arr = new JArray();
            int shopId = 0;
            // When AccessControl returns 1, results are limited to one shop. A branch user gets
            // its own BranchId, while a head-office user must pass a positive ShopId or gets
            // MyException, which is thrown outside the try and so isn't logged here. For any other
            // AccessControl value, shopId stays 0 and no shop filter is added.
            if (AccessControl(userInfo.CompanyCode) == 1)
            {
                if (userInfo.IsBranch == 1)
                {
                    shopId = userInfo.BranchId;
                }
                else
                {
                    shopId = jsonPara.GetValueExt<int>("ShopId", 0);//门店Id
                    if (shopId <= 0)
                    {
                        throw new MyException("您没有操作权限");
                    }
                }
            }
       

            try
            {
                int memberId = jsonPara.GetValueExt<int>("Id", 0);
                int pageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
                int pageSize = jsonPara.GetValueExt<int>("PageSize", 10);
                PageInfo pageInfo = new PageInfo() { PageIndex = pageIndex, PageSize = pageSize };

                SearchCondition condition = new SearchCondition();
                condition.AddCondition("MemberId", memberId.ToString(), OperateType.等于);
                condition.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
                if (shopId > 0)
                {
                    // Both 0 and the shop id go in as one comma-joined value, such as "0,5" for
                    // shop 5, so rows tagged ShopId 0 are taken into the same filter as the shop's
                    // own.
                    condition.AddCondition("ShopId", string.Format("0,{0}", shopId), OperateType.例含);
                }

                List<MemberUserRightsBagsInfo> list = DALFactory<MemberUserRightsBags>.Instance.List(condition.ConditionStr, pageInfo);
                if (list.Count > 0)
                {
                    foreach (MemberUserRightsBagsInfo item in list)
                    {
                        // SourceOrder may be null. Normalizing it to "" lets the IsNullOrEmpty
                        // checks below skip that filter, and keeps the output field a string.
                        var sourceOrder = item.SourceOrder ?? "";
                        JObject json = new JObject();
                        json.Add("BagId", item.BagId);
                        // A BagId of 0 or less, or a template that no longer exists, gets a
                        // placeholder model built from the purchase record. It has the record's
                        // BagName, no discount rules and no other services, so the held entry
                        // still appears in the list.
                        MemberRightsBagInfo model = item.BagId > 0 ? DALFactory<MemberRightsBag>.Instance.FindByPrimaryKey(item.BagId.ToString()) : null;
                        if (model == null)
                        {
                            model = new MemberRightsBagInfo()
                            {
                                Name = item.BagName,
                                DiscountRules = "[]",
                                OtherServices = "[]"
                            };
                        }
                        json.Add("BagName", model.Name);
                        json.Add("SourceOrder", sourceOrder);
                        json.Add("BagUid", item.BagUid);
                        JArray rights = new JArray();
                        //折扣
                        JArray discounts = JArray.Parse(model.DiscountRules);
                        if ( discounts.Count > 0)
                        {
                            foreach (JObject obj in discounts)
                            {
                                rights.Add(new JObject {
                                    { "Type","折扣"},
                                    { "CateId",obj.GetValueExt<int>("CateId",0)},
                                    { "CateName",obj.GetValueExt<string>("CateName", null)},
                                    {"Discount",obj.GetValueExt<decimal>("Discount",0) },
                                    { "ExpireDate",item.ExpireDate}
                                });
                            }
                        }

                        //会员服务
                        condition = new SearchCondition();
                        // Services are matched by member and bag, and narrowed by SourceOrder and
                        // BagUid only when this purchase has them, so separate purchases of one
                        // bag that carry their own uid list their own services.
                        condition.AddCondition("MemberId", memberId.ToString(), OperateType.等于);
                        condition.AddCondition("BagId", item.BagId.ToString(), OperateType.等于);
                        if (!string.IsNullOrEmpty(sourceOrder))
                        {
                            condition.AddCondition("SourceOrder", sourceOrder, OperateType.等于);
                        }
                        if (!string.IsNullOrEmpty(item.BagUid))
                        {
                            condition.AddCondition("BagUid", item.BagUid, OperateType.等于);
                        }
                        List<MemberUserRightsInfo> rightss = DALFactory<MemberUserRights>.Instance.List(condition.ConditionStr);
                        if (rightss.Count > 0)
                        {
                            foreach (var rightItem in rightss)
                            {
                                rights.Add(new JObject {
                                    {"Type","会员服务" },
                                    {"ProId",rightItem.ProId },
                                    {"ProName",rightItem.ProName },
                                    {"TotalCount",rightItem.TotalCount },
                                    {"RestCount",rightItem.RestCount },
                                    { "ExpireDate",item.ExpireDate}
                                });
                            }
                        }
                    

                        //代金券
                        var groupFields = new List<GroupInfo>();
                        // Groups the member's vouchers by VoucherId and VoucherName and counts
                        // each group into VouchersCount. The query reuses the condition built for
                        // services, so the same member, bag, SourceOrder and BagUid filters apply.
                        groupFields.Add(new GroupInfo { FiledName = "VoucherId", FileAliasName = "VouchersCount", GType = GroupType.计算数量 });
                        JArray vouchers = DALFactory<MemberUserVouchers>.Instance.GroupAliasList("VoucherId,VoucherName", groupFields, condition.ConditionStr);
                        if (vouchers.Count > 0)
                        {
                            foreach (JObject vouch in vouchers)
                            {
                                // For each voucher group, a second query counts the member's
                                // copies whose Status is not Used, which gives VouchersRestCount.
                                // For 3 vouchers of which 1 is Used, the entry shows 3 and 2.
                                SearchCondition condition1 = new SearchCondition();
                                condition1.AddCondition("MemberId", memberId.ToString(), OperateType.等于);
                                condition1.AddCondition("VoucherId", vouch.GetValueExt<string>("VoucherId", null), OperateType.等于);
                                condition1.AddCondition("Status", ((int)VouchersEnum.Used).ToString(), OperateType.不等于);
                                if (!string.IsNullOrEmpty(sourceOrder))
                                {
                                    condition1.AddCondition("SourceOrder", sourceOrder, OperateType.等于);
                                }
                                if (!string.IsNullOrEmpty(item.BagUid))
                                {
                                    condition1.AddCondition("BagUid", item.BagUid, OperateType.等于);
                                }

                                int lestCount = DALFactory<MemberUserVouchers>.Instance.List(condition1.ConditionStr).Count;
                                rights.Add(new JObject {
                                    {"Type","代金券" },
                                    { "VoucherId",vouch.GetValueExt<int>("VoucherId",0)},
                                    { "VoucherName",vouch.GetValueExt<string>("VoucherName", null)},
                                    { "VouchersCount",vouch.GetValueExt<int>("VouchersCount",0)},
                                    { "VouchersRestCount",lestCount},
                                    { "ExpireDate",item.ExpireDate}
                                });
                            }
                        }

                        //其他权益
                        var otherServices = JsonConvert.DeserializeObject<List<string>>(model.OtherServices);
                        // OtherServices holds a JSON list of plain strings. Each string becomes a
                        // 其他福利 entry named by that string, and a null or empty list adds nothing.
                        if (otherServices != null && otherServices.Any())
                        {
                            foreach (var otherName in otherServices)
                            {
                                rights.Add(new JObject {
                                    {"Type","其他福利" },
                                    {"Name",otherName },
                                    { "ExpireDate",item.ExpireDate}
                                });
                            }
                        }
                        json.Add("Rights", rights);
                        arr.Add(json);
                    }
                }

                // The envelope has the same shape as in the other paged methods: PageInfo fields
                // at the top level, with the held bags under Data.
                JObject json1 = JObject.Parse(JsonConvert.SerializeObject(pageInfo));
                json1.SetProperty("Data", arr);
                result.Data = json1;
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "查看我的会员特权接口出错，para=" + JsonConvert.SerializeObject(jsonPara), ex);
                throw ex;
            }
        }

        /// <summary>
        /// 权益购买列表
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string UserRightsBagList(UserInfo userInfo, JObject jsonPara)
        {
            ResultMessage result = new ResultMessage();
            try
            {
                // A head-office user (IsBranch 0) queries with branch 0 and a branch user with its
                // own BranchId; filtering and paging by jsonPara happen inside
                // GetUserRightsBagsRecord.
                var branchId = userInfo.IsBranch == 0 ? 0 : userInfo.BranchId;
                var json = DALFactory<MemberUserRightsBags>.Instance.GetUserRightsBagsRecord(userInfo.CompanyCode, branchId, jsonPara);                        
                result.Data = json;
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "权益包购买列表接口出错，para=" + JsonConvert.SerializeObject(jsonPara), ex);
                throw ex;
            }
        }

        /// <summary>
        /// This is the single source of the company's access-control flag. MyRightsBag,
        /// RightExchange and both exchange lists treat a value of 1 as turning on branch or shop
        /// limits.
        /// </summary>
        private int AccessControl(string companyCode)
        {
            return BLLFactory<CompanyExtendedConfig>.Instance.AccessControl(companyCode);
        }

        /// <summary>
        /// 代金券使用记录
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string VoucherUseRecord(UserInfo userInfo, JObject jsonPara)
        {
            // Lists the used copies of one voucher held by one member, optionally limited to one
            // BagUid, paged with 3 rows as the fallback size. Each row gives when and on which
            // order the copy was used.
            ResultMessage result = new ResultMessage();
            JObject json = new JObject();
            JArray arr = new JArray();
            try
            {
                int id = jsonPara.GetValueExt<int>("Id", 0);
                int voucherId = jsonPara.GetValueExt<int>("VoucherId", 0);
                int pageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
                int pageSize = jsonPara.GetValueExt<int>("PageSize", 3);
                string bagUid = jsonPara.GetValueExt<string>("BagUid", "");

                PageInfo pageInfo = new PageInfo() { PageIndex = pageIndex, PageSize = pageSize };
                SearchCondition condition = new SearchCondition();
                condition.AddCondition("MemberId", id.ToString(), OperateType.等于);
                condition.AddCondition("VoucherId", voucherId.ToString(), OperateType.等于);
                // Only rows with Status Used count as use records; MyRightsBag counts rows with
                // any other status as remaining.
                condition.AddCondition("Status", ((int)VouchersEnum.Used).ToString(), OperateType.等于);
                if (!string.IsNullOrEmpty(bagUid))
                {
                    condition.AddCondition("BagUid", bagUid, OperateType.等于);
                }
                List<VMemberUserVouchersInfo> list = DALFactory<VMemberUserVouchers>.Instance.List(condition.ConditionStr,pageInfo);
                if (list.Count > 0)
                {
                    foreach (VMemberUserVouchersInfo item in list)
                    {
                        arr.Add(new JObject
                        {
                            { "UseDate", item.UseDate},
                            { "UseOrder", item.UseOrder},
                            { "VoucherNum",item.VoucherNum },
                            { "VoucherName",item.VoucherName },
                        });
                    }
                }

                json = JObject.Parse(JsonConvert.SerializeObject(pageInfo));
                json.SetProperty("Data", arr);
                result.Data = json;
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "代金券使用记录接口出错，para=" + JsonConvert.SerializeObject(jsonPara), ex);
                throw ex;
            }
        }

        /// <summary>
        /// 权益兑换/核销
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string RightExchange(UserInfo userInfo, JObject jsonPara)
        {
            // Redeems count units of one held right. Under access control it first checks the bag
            // purchase and its shop, then finds the member's right and records the redemption
            // through the DAL under a new order code. It returns success while a background task
            // pushes the order or adds service points, and messages the member.
            ResultMessage result = new ResultMessage();
            JObject json = new JObject();
            JArray arr = new JArray();
            try
            {
                int id = jsonPara.GetValueExt<int>("Id",0);
                int bagId = jsonPara.GetValueExt<int>("BagId", 0);
                int proId = jsonPara.GetValueExt<int>("ProId", 0);
                // Count falls back to 1. It is passed as given both to the DAL call and into the
                // order detail line.
                int count = jsonPara.GetValueExt<int>("Count", 1);
                string remark = jsonPara.GetValueExt<string>("Remark", "");
                string sourceOrder = jsonPara.GetValueExt<string>("SourceOrder", "");
                string bagUid = jsonPara.GetValueExt<string>("BagUid", "");
                int accessControl = this.AccessControl(userInfo.CompanyCode);
                // The purchase and shop checks run only when AccessControl returns 1; otherwise
                // the call goes straight to the right lookup.
                if (accessControl == 1)
                {
                    var condition = new SearchCondition();
                    condition.AddCondition("MemberId", id.ToString(), OperateType.等于);
                    condition.AddCondition("BagId", bagId.ToString(), OperateType.等于);
                    condition.AddCondition("BagUid", bagUid, OperateType.等于);
                    MemberUserRightsBagsInfo bagInfo = DALFactory<MemberUserRightsBags>.Instance.FindByCondition(condition.ConditionStr, null, false);
                    if (bagInfo == null)
                    {
                        return Commons.ShowMessage(StatusEnum.错误, "未找到相关的权益礼包");
                    }
                    // A purchase with ShopId 0 has no shop limit. Any other ShopId must equal the
                    // caller's BranchId, so a purchase tied to shop 5 can only be redeemed by
                    // branch 5.
                    if (bagInfo.ShopId > 0 && bagInfo.ShopId != userInfo.BranchId)
                    {
                        return Commons.ShowMessage(StatusEnum.错误, "您没有相关门店的操作权限");
                    }
                }
       
                SearchCondition condition1 = new SearchCondition();
                condition1.AddCondition("MemberId", id.ToString(), OperateType.等于);
                condition1.AddCondition("BagId", bagId.ToString(), OperateType.等于);
                condition1.AddCondition("ProId", proId.ToString(), OperateType.等于);
                // The right is identified by member, bag, product and BagUid together, so the same
                // product in two purchases of one bag resolves to the purchase named by BagUid.
                condition1.AddCondition("BagUid", bagUid, OperateType.等于);
                var rightInfo = DALFactory<MemberUserRights>.Instance.FindByCondition(condition1.ConditionStr, null, false);
                if (rightInfo == null)
                {
                    return Commons.ShowMessage(StatusEnum.错误, "未找到相关的权益");
                }

                // A single detail line with price 0 describes the redemption. Its JSON text goes
                // to the DAL call and is reused either in the pushed order or in the service-point
                // record.
                var details = new JArray();
                details.Add(new JObject
                {
                    { "ProId",proId},
                    { "ProName",rightInfo.ProName},
                    { "ProCount",count},
                    { "ProPrice",0},
                });
                var orderCode = Commons.CreateOrderCode(611);//核销演示订单
                var errMsg = string.Empty;
                // The DAL call reports failure through errMsg rather than by throwing. A non-empty
                // message is logged in full, but the caller only receives a generic failure.
                DALFactory<MemberUserRights>.Instance.RightExchange(id, bagId, proId, count, bagUid, orderCode, details.ToString(), remark, userInfo.Id, userInfo.Real
                    , userInfo.BranchId, userInfo.BranchName, userInfo.CompanyCode, out  errMsg);
                if (!string.IsNullOrEmpty(errMsg))
                {
                    Log.Error(this.GetType(), "权益兑换失败，errMsg=" + errMsg);
                    return Commons.ShowMessage(StatusEnum.错误, "权益兑换失败");
                }
                //异步推送订单到中台              
                var task = Task.Run(() =>
                {
                    // This block runs on a thread-pool task that is never awaited. The success
                    // response doesn't wait for it, and exceptions inside it are not caught by the
                    // surrounding catch.
                    string title;
                    // A negative BagId marks a standalone service rather than a bag, and its
                    // config id is the absolute value, so BagId -4 loads MemberServicePointsConfig
                    // row 4.
                    if (bagId < 0)
                    {
                        //服务核销            
                        title = "服务核销";
                        var service = DALFactory<MemberServicePointsConfig>.Instance.FindByPrimaryKey((bagId * -1).ToString());
                        if (service != null)
                        {
                            var _member = new Member();
                            int points;
                            // Points come from the right's SourceOrder when it parses to a
                            // positive number; otherwise the config's ServicePoints is used. "12"
                            // gives 12, while an empty or non-numeric SourceOrder parses to 0 and
                            // falls back.
                            int.TryParse(rightInfo.SourceOrder, out points);
                            if (!(points > 0))
                            {
                                points = service.ServicePoints;
                            }

                            // The captured accessControl value, orderCode and detail text are
                            // passed on, so the point record refers to the same redemption order.
                            _member.MemberAddServicePoint(id, points, userInfo, accessControl, orderCode, details.ToString(), "服务核销");
                        }
                    }
                    else
                    {
                        //服务包核销
                        title = "礼包商品核销";
                        // The pushed order has zero totals and one zero-amount payment line. It
                        // reuses the redemption's orderCode and the same detail array;
                        // RightExchangePushAgainErpOrder builds a similar order from a use
                        // record's ExchangeOrder.
                        JObject orderEntiry = new JObject
                            {
                                { "OrderCode", orderCode},
                                { "CompanyCode", userInfo.CompanyCode},
                                { "CustomerName", "权益核销客户"},
                                { "CustomerId", 0},
                                { "Receipt", ""},
                                { "Contact", ""},
                                { "Phone", ""},
                                { "Address", ""},
                                { "TotalPrice", 0},
                                { "FinalPrice", 0},
                                { "UserIdAdded", userInfo.Id},
                                { "UserNameAdded", userInfo.Real},
                                { "DateAdded", DateTime.Now},
                                { "TransFee", 0},
                                { "Description", remark},
                                { "Status",2},
                                { "IsBranchOrder",0},
                                { "BranchId",userInfo.BranchId},
                                { "OrderType",1},
                                { "PartnerId",611},
                                { "Details",details},
                                { "PayDetails",new JArray{
                                    new JObject
                                    {
                                        {"PayType",76 },
                                        {"PayTypeDesc","会员权益核销" },
                                        {"Amount",0 },
                                    }
                                } },
                            };
                        SyncTo.PushOrderToZGJ(orderEntiry);
                    }
            
                    // The message goes to the member's OpenId when one exists; the
                    // null-conditional lookup also skips it when the member row is missing.
                    // Without a branch name, the shop shown is 平台.
                    var openId = DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(rightInfo.MemberId.ToString())?.OpenId;
                    if (!string.IsNullOrEmpty(openId))
                    {
                        var shopName = string.IsNullOrEmpty(userInfo.BranchName) ? "平台" : userInfo.BranchName;
                        SyncFrom.SendTmpMsg4CheckCode(userInfo.CompanyCode, openId, shopName, rightInfo.ProName, title);
                    }
                });
                return Commons.ShowMessage(StatusEnum.成功);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "权益核销接口出错，para=" + JsonConvert.SerializeObject(jsonPara), ex);
                throw ex;
            }
        }

        /// <summary>
        /// 权益核销记录
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string RightExchangeRecord(UserInfo userInfo, JObject jsonPara)
        {
            // Pages through the use records of one right, matched by member, bag and product, and
            // by BagUid when one is given. Each row gives the redemption order, its time and who
            // made it; the page size falls back to 15.
            ResultMessage result = new ResultMessage();
            JObject json = new JObject();
            JArray arr = new JArray();
            try
            {
                int id = jsonPara.GetValueExt<int>("Id", 0);
                int bagId = jsonPara.GetValueExt<int>("BagId", 0);
                int proId = jsonPara.GetValueExt<int>("ProId", 0);
                string sourceOrder = jsonPara.GetValueExt<string>("SourceOrder", "");
                string bagUid = jsonPara.GetValueExt<string>("BagUid", "");
                int pageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
                int pageSize = jsonPara.GetValueExt<int>("PageSize", 15);
                PageInfo pageInfo = new PageInfo() { PageIndex = pageIndex, PageSize = pageSize };
                SearchCondition condition = new SearchCondition();
                condition.AddCondition("MemberId", id.ToString(), OperateType.等于);
                condition.AddCondition("BagId", bagId.ToString(), OperateType.等于);
                condition.AddCondition("ProId", proId.ToString(), OperateType.等于);
                if (!string.IsNullOrEmpty(bagUid))
                {
                    condition.AddCondition("BagUid", bagUid, OperateType.等于);
                }
                List<MemberRightsUseRecordInfo> list = DALFactory<MemberRightsUseRecord>.Instance.List(condition.ConditionStr, pageInfo);
                if (list.Count > 0)
                {
                    foreach (MemberRightsUseRecordInfo item in list)
                    {
                        arr.Add(new JObject
                        {
                            { "ExchangeOrder", item.ExchangeOrder},                           
                            { "DateAdded", item.DateAdded},
                            { "UserIdAdded", item.UserIdAdded},
                            { "UserNameAdded", item.UserNameAdded},
                            { "Remark",item.Remark },
                        });
                    }
                }

                json = JObject.Parse(JsonConvert.SerializeObject(pageInfo));
                json.SetProperty("Data", arr);
                result.Data = json;
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "权益核销记录接口出错，para=" + JsonConvert.SerializeObject(jsonPara), ex);
                throw ex;
            }
        }

        /// <summary>
        /// 打印权益核销记录
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string PrintRightExchangeRecord(UserInfo userInfo, JObject jsonPara)
        {
            try
            {
                // Builds a printable HTML table from every use record of one right, with no
                // paging. When there are no records, Data is an empty array and no print content
                // is produced.
                ResultMessage result = new ResultMessage();
                JArray arr = new JArray();

                int id = jsonPara.GetValueExt<int>("Id", 0);
                int bagId = jsonPara.GetValueExt<int>("BagId", 0);
                int proId = jsonPara.GetValueExt<int>("ProId", 0);
                string sourceOrder = jsonPara.GetValueExt<string>("SourceOrder", "");
                string bagUid = jsonPara.GetValueExt<string>("BagUid", "");
                SearchCondition condition = new SearchCondition();
                condition.AddCondition("MemberId", id.ToString(), OperateType.等于);
                condition.AddCondition("BagId", bagId.ToString(), OperateType.等于);
                condition.AddCondition("ProId", proId.ToString(), OperateType.等于);
                if (!string.IsNullOrEmpty(bagUid))
                {
                    condition.AddCondition("BagUid", bagUid, OperateType.等于);
                }

                List<MemberRightsUseRecordInfo> list = DALFactory<MemberRightsUseRecord>.Instance.List(condition.ConditionStr);
                if (list.Count > 0)
                {
                    var json = new JArray();
                    foreach (MemberRightsUseRecordInfo item in list)
                    {                        
                        // Each use record is printed as one row with ExchangeCount 1, and its date
                        // is formatted to the second.
                        json.Add(new JObject
                        {                            
                            { "ExchangeOrder", item.ExchangeOrder},
                            { "DateAdded", item.DateAdded.ToString("yyyy-MM-dd HH:mm:ss")},
                            { "ExchangeCount", 1},
                            { "UserNameAdded", item.UserNameAdded},
                            { "Remark",item.Remark },
                        });                      
                    }

                    // The same condition finds the right so its ProName can title the page; when
                    // no right matches, the title is left blank.
                    var rightInfo = DALFactory<MemberUserRights>.Instance.FindByCondition(condition.ConditionStr, null, false);
                    var jsonPara1 = new JObject { { "ProName", rightInfo != null? rightInfo.ProName: string.Empty} };
                    // The brace placeholders match JSON keys: {ProName} matches the header object,
                    // and the placeholders in the row marked class loop match the keys of each
                    // record object, both of which are handed to StringMerge.BuildStr.
                    var html = "<h3 align=\"center\">{ProName} 核销记录</h3><table width=\"100%\"><tbody><tr><td><table border=\"1\"width=\"100%\"style=\"border:solid 1px black;border-collapse:collapse;\"><tbody><tr><td><b>核销单号</b></td><td><b>核销时间</b></td><td><b>核销人</b></td><td><b>核销次数</b></td><td><b>备注</b></td></tr></tbody><tbody><tr class=\"loop\"><td>{ExchangeOrder}</td><td>{DateAdded}</td><td>{UserNameAdded}</td><td>{ExchangeCount}</td><td>{Remark}</td></tr></tbody></table></td></tr></tbody></table>";
                    var content = StringMerge.BuildStr(html, jsonPara1, json);
                    arr.Add(new JObject
                    {
                       {  "PrintContent", content }
                    });
                }

                result.Data = arr;

                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "打印权益核销记录接口出错，para=" + JsonConvert.SerializeObject(jsonPara), ex);
                throw;
            }

        }

        /// <summary>
        /// 从会员订单详情
        /// </summary>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string GetRetailOrderDetail(JObject jsonPara)
        {
            // Returns the product lines of one finished order of a member, with each value read as
            // text. It takes no UserInfo, so the query is bounded only by member Id, OrderCode and
            // the finished status.
            ResultMessage result = new ResultMessage();
            JArray arr = new JArray();

            string id = jsonPara.GetValueExt<string>("Id", null);
            string orderCode = jsonPara.GetValueExt<string>("OrderCode", null);

            SearchCondition condition = new SearchCondition();
            condition.AddCondition("MemberId", id, OperateType.等于);
            condition.AddCondition("OrderCode", orderCode, OperateType.等于);
            condition.AddCondition("Status", ((int)EnumOrderStatus.FinishOrder).ToString(), OperateType.等于);
            var memberHis = DALFactory<MemberConsumeHistory>.Instance.FindByCondition(condition.ConditionStr, null, false);
            if (memberHis == null)
            {
                return Commons.ShowMessage(StatusEnum.错误, "未找到该订单");
            }
            // Details must be a JSON array of objects. A missing or non-array value makes parsing
            // throw, and this method has no catch of its own.
            var details = JArray.Parse(memberHis.Details);
            foreach (JObject item in details)
            {
                arr.Add(new JObject { 
                {"ProId",item.GetValueExt<string>("ProId",null) },
                {"ProName",item.GetValueExt<string>("ProName",null)},
                { "ProPrice",item.GetValueExt<string>("ProPrice",null)},
                {"ProCount",item.GetValueExt<string>("ProCount",null) }
                });
            }

            result.Data = arr;
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// 积分手动补录
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string PointsAdjust(UserInfo userInfo, JObject jsonPara)
        {
            // Adds a signed number of points to a member and refuses any result below zero. It
            // then writes a consume-history row recording the change and, for deductions only,
            // sends a template message in the background.
            ResultMessage result = new ResultMessage();
            JObject json = new JObject();
            JArray arr = new JArray();
            try
            {
                int id = jsonPara.GetValueExt<int>("Id", 0);
                int points = jsonPara.GetValueExt<int>("Points", 0);
                string reason = jsonPara.GetValueExt<string>("Reason", null);
                string orderCode = jsonPara.GetValueExt<string>("OrderCode", null);

                SearchCondition condition = new SearchCondition();
                condition.AddCondition("Id", id.ToString(), OperateType.等于);
                MemberInfo model = DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(id.ToString());
                // A member of another company gets the same not-found answer as a missing member.
                if (model == null || model.CompanyCode != userInfo.CompanyCode)
                {
                    return Commons.ShowMessage(StatusEnum.不存在);
                }
                // The check uses the points just read. With 10 points held, a request for -15
                // would leave -5 and is refused, while -10 leaves 0 and is allowed.
                if (model.Points + points < 0)
                {
                    return Commons.ShowMessage(StatusEnum.错误, "积分补录完不能为负");
                }

                // The new absolute total, computed from the value read above, is written, so the
                // update replaces Points rather than adding to it in the database.
                JObject update = new JObject
                {
                    { "Id",id},
                    { "Points",model.Points+points}
                };
                DALFactory<NewMem.DAL.Member>.Instance.Update(update.ToString());

                #region 记录积分获取轨迹
                // With OrderCode "A1", the history Details read as the operator's name followed by
                // 手工补录,来源订单：A1; without an order code the suffix is left off.
                var extraOrderDesc = "";
                if (!string.IsNullOrEmpty(orderCode))
                {
                    extraOrderDesc = ",来源订单：" + orderCode;
                }
                // The history row stores the delta rather than the new total. OrderCode stays
                // empty even when an order code was given, because that code goes only into
                // Details.
                MemberConsumeHistoryInfo historyModel = new MemberConsumeHistoryInfo
                {
                    CompanyCode = userInfo.CompanyCode,
                    DateAdded = DateTime.Now,
                    DepositMoney = 0,
                    Details = userInfo.Real + " 手工补录" + extraOrderDesc,
                    Source = 3,
                    Status = (int)EnumOrderStatus.FinishOrder,
                    Discount = 0,
                    MemberId = id,
                    OrderCode = "",
                    OrderDate = DateTime.Now,
                    OrderMoney = 0,
                    Phone = model.Phone,
                    Points = points,
                    Remark = reason,
                    ShopId = userInfo.BranchId,
                    ShopName = userInfo.BranchName,
                    UserIdAdded = userInfo.Id,
                    UserNameAdded = userInfo.Real,
                    VipCardNum = model.VipCardNum,
                };
                DALFactory<MemberConsumeHistory>.Instance.Insert(historyModel);
                #endregion

                //发送积分变更模版消息
                if (points < 0)
                {
                    // Only deductions trigger the message, and it runs on an unawaited task, so
                    // the response doesn't wait for it.
                    var task = Task.Run(() =>
                    {
                        SyncFrom.SendTmpMsg4IntegralChange(userInfo.CompanyCode, id, reason, DateTime.Now, points);
                    });
                }
                return Commons.ShowMessage(StatusEnum.成功);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "积分手动补录接口出错，para=" + JsonConvert.SerializeObject(jsonPara), ex);
                throw ex;
            }
        }

        /// <summary>
        /// 创建权益二维码
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string CreateQRCode(UserInfo userInfo, JObject jsonPara)
        {
            // Requires a non-empty Url and passes it, with a width that falls back to 100, to
            // Commons.CreateQRCode1; the returned string is sent as Data.
            ResultMessage result = new ResultMessage();
            string url = jsonPara.GetValueExt<string>("Url", "");
            int width = jsonPara.GetValueExt<int>("Width", 100);
            if (string.IsNullOrEmpty(url))
            {
                return Commons.ShowMessage(StatusEnum.错误, "链接地址不能为空");
            }
            JObject json = new JObject();
            try
            {
                //封装二维码路径
                string qRCode = Commons.CreateQRCode1(url, width);
                result.Data = qRCode;
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "获取权益二维码接口出错，para=" + JsonConvert.SerializeObject(jsonPara), ex);
                throw ex;
            }
        }

        /// <summary>
        /// 创建微信支付商家券二维码图片
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string CreateWechatPayCouponQRCode(UserInfo userInfo, JObject jsonPara)
        {
            // Both Url and CouponName must be non-empty before Commons.CreateWechatPayCouponQRCode
            // is called, and its string result becomes Data.
            ResultMessage result = new ResultMessage();
            string url = jsonPara.GetValueExt<string>("Url", "");
            string couponName = jsonPara.GetValueExt<string>("CouponName", "");
            if (string.IsNullOrEmpty(url))
            {
                return Commons.ShowMessage(StatusEnum.错误, "链接地址不能为空");
            }

            if (string.IsNullOrEmpty(couponName))
            {
                return Commons.ShowMessage(StatusEnum.错误, "优惠券名称不能为空");
            }

            try
            {
                //封装二维码路径
                string qRCode = Commons.CreateWechatPayCouponQRCode(url, couponName);
                result.Data = qRCode;
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.Error(this.GetType(), "创建微信支付商家券二维码图片接口出错，para=" + JsonConvert.SerializeObject(jsonPara), ex);
                throw;
            }
        }

        /// <summary>
        /// 兑换管理列表
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string ExchangeDetailList(UserInfo userInfo, JObject jsonPara)
        {
            // Pages through the company's exchange and redemption orders filtered by date range,
            // keyword, type and branch. Each order's Details are flattened into comma-joined ProId
            // and ProName strings and a summed ProCount.
            ResultMessage result = new ResultMessage();
            var keys = jsonPara.GetValueExt("Keys", "");//筛选关键词
            var type = jsonPara.GetValueExt<int>("Type", 0);//类型0全部 1权益核销 2微商城订单 3门店订单
            int pageIndex = jsonPara.GetValueExt<int>("PageIndex", 1);
            int pageSize = jsonPara.GetValueExt<int>("PageSize", 15);
            PageInfo pageInfo = new PageInfo() { PageIndex = pageIndex, PageSize = pageSize };
            JArray arr = new JArray();

            SearchCondition condition = new SearchCondition();
            condition.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
            // Start and end dates are joined with a pipe into one value for the 介于 operator, and
            // both are taken as given, empty strings included.
            condition.AddCondition("DateAdded", jsonPara.GetValueExt("StartDate", "") + "|" + jsonPara.GetValueExt("EndDate", ""), OperateType.介于);
            if (keys != "")
            {
                // The pipe-joined field list lets a single keyword match Details, Phone or
                // RealName.
                condition.AddCondition("Details|Phone|RealName", keys, OperateType.模糊匹配);
            }
            if (type > 0)
            {
                condition.AddCondition("PartnerId", type.ToString(), OperateType.等于);
            }
            // Branch users are limited to their own BranchId only when access control is on;
            // head-office users see every branch.
            if (userInfo.IsBranch == 1 && AccessControl(userInfo.CompanyCode) == 1)
            {
                condition.AddCondition("BranchId", userInfo.BranchId.ToString(), OperateType.等于);
            }

            var list = DALFactory<vMemberExchangeOrder>.Instance.List(condition.ConditionStr, pageInfo);
            if (list.Count > 0)
            {
                foreach (var item in list)
                {
                    var json = JObject.Parse(JsonConvert.SerializeObject(item));
                    var ProIds = "";
                    var ProNames = "";
                    int ProCounts = 0;
                    if (!string.IsNullOrEmpty(item.Details))
                    {
                        var detailsArr = JArray.Parse(item.Details);
                        if (detailsArr.Count > 0)
                        {
                            foreach (JObject details in detailsArr)
                            {
                                // For details with ProId 3 and count 2 and ProId 7 and count 1,
                                // this builds "3,7," and a ProCount of 3; the trailing comma is
                                // cut below, giving "3,7".
                                ProIds += details.GetValueExt<int>("ProId", 0).ToString() + ",";
                                ProNames += details.GetValueExt<string>("ProName", null) + ",";
                                ProCounts += details.GetValueExt<int>("ProCount", 0);
                            }
                        }
                    }

                    // Remove drops only the last character, the trailing comma. The emptiness
                    // check keeps an order without details from calling Remove on an empty string.
                    if (!string.IsNullOrEmpty(ProIds))
                    {
                        ProIds = ProIds.Remove(ProIds.Length - 1, 1);
                    }
                    if (!string.IsNullOrEmpty(ProNames))
                    {
                        ProNames = ProNames.Remove(ProNames.Length - 1, 1);
                    }
                    json.SetProperty("ProId", ProIds);
                    json.SetProperty("ProName", ProNames);
                    json.SetProperty("ProCount", ProCounts);
                    arr.Add(json);
                }
            }

            var retJson = JObject.Parse(JsonConvert.SerializeObject(pageInfo));
            retJson.Add("Data", arr);
            result.Data = retJson;
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// 兑换管理列表导出
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string ExchangeDetailListExport(UserInfo userInfo, JObject jsonPara)
        {
            // Applies the same filters and flattening as ExchangeDetailList, but without paging
            // and through BLLFactory, and returns ExcelHelper's result as Data.
            ResultMessage result = new ResultMessage();
            var keys = jsonPara.GetValueExt("Keys", "");//筛选关键词
            var type = jsonPara.GetValueExt<int>("Type", 0);//类型0全部 1权益核销 2微商城订单 3门店订单
            JArray arr = new JArray();

            SearchCondition condition = new SearchCondition();
            condition.AddCondition("CompanyCode", userInfo.CompanyCode, OperateType.等于);
            condition.AddCondition("DateAdded", jsonPara.GetValueExt("StartDate", "") + "|" + jsonPara.GetValueExt("EndDate", ""), OperateType.介于);
            if (keys != "")
            {
                condition.AddCondition("Details|Phone|RealName", keys, OperateType.模糊匹配);
            }
            if (type > 0)
            {
                condition.AddCondition("PartnerId", type.ToString(), OperateType.等于);
            }
            if (userInfo.IsBranch == 1 && AccessControl(userInfo.CompanyCode) == 1)
            {
                condition.AddCondition("BranchId", userInfo.BranchId.ToString(), OperateType.等于);
            }

            var list = BLLFactory<vMemberExchangeOrder>.Instance.List(condition.ConditionStr);
            if (list.Count > 0)
            {
                foreach (var item in list)
                {
                    var json = JObject.Parse(JsonConvert.SerializeObject(item));
                    var ProIds = "";
                    var ProNames = "";
                    int ProCounts = 0;
                    if (!string.IsNullOrEmpty(item.Details))
                    {
                        var detailsArr = JArray.Parse(item.Details);
                        if (detailsArr.Count > 0)
                        {
                            foreach (JObject details in detailsArr)
                            {
                                ProIds += details.GetValueExt<int>("ProId", 0).ToString() + ",";
                                ProNames += details.GetValueExt<string>("ProName", null) + ",";
                                ProCounts += details.GetValueExt<int>("ProCount", 0);
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(ProIds))
                    {
                        ProIds = ProIds.Remove(ProIds.Length - 1, 1);
                    }
                    if (!string.IsNullOrEmpty(ProNames))
                    {
                        ProNames = ProNames.Remove(ProNames.Length - 1, 1);
                    }
                    json.SetProperty("ProId", ProIds);
                    json.SetProperty("ProName", ProNames);
                    json.SetProperty("ProCount", ProCounts);
                    arr.Add(json);
                }
            }


            // Row 0 holds the column titles and row 1 the JSON keys read from each flattened row.
            // They are matched by position, so both rows must keep the same length and order.
            string[,] headerArray =
             {
                {"兑换/核销日期","姓名","手机号","会员等级","会员卡号","加入日期","兑换/核销商品Id","兑换/核销商品","积分扣减","操作/核销人","核销/兑换门店"},
                {"DateAdded","RealName","Phone","LevelName","VIPCardNum","JoinDate","ProId","ProName","Points","UserNameAdded","BranchName" }
             };
            string export = ExcelHelper.Export(arr, headerArray, "兑换&核销列表");
            result.Data = export;
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// 重新推送erp订单
        /// </summary>
        /// <param name="userInfo"></param>
        /// <param name="jsonPara"></param>
        /// <returns></returns>
        public string RightExchangePushAgainErpOrder(UserInfo userInfo, JObject jsonPara)
        {          
            // Rebuilds the order for one use record, reusing its ExchangeOrder as OrderCode, and
            // pushes it again through SyncTo.PushOrderToZGJ. The detail line has count 1 and price
            // 0.
            var id = jsonPara.GetValueExt("Id","");
            var  model = DALFactory<MemberRightsUseRecord>.Instance.FindByPrimaryKey(id);
            if (model == null)
            {
                return Commons.ShowMessage(StatusEnum.不存在);
            }
            var orderEntiry = new JObject
            {
                { "OrderCode", model.ExchangeOrder},
                { "CompanyCode", userInfo.CompanyCode},
                { "CustomerName", "权益核销客户"},
                { "CustomerId", 0},
                { "Receipt", ""},
                { "Contact", ""},
                { "Phone", ""},
                { "Address", ""},
                { "TotalPrice", 0},
                { "FinalPrice", 0},
                { "UserIdAdded", userInfo.Id},
                { "UserNameAdded", userInfo.Real},
                { "DateAdded", DateTime.Now},
                { "TransFee", 0},
                { "Description", model.Remark??string.Empty},
                { "Status",2},
                { "IsBranchOrder",0},
                { "OrderType",1},
                { "PartnerId",611},//核销演示订单
            };

            //商品明细
            SearchCondition condition1 = new SearchCondition();
            condition1.AddCondition("MemberId", model.MemberId.ToString(), OperateType.等于);
            condition1.AddCondition("BagId", model.BagId.ToString(), OperateType.等于);
            condition1.AddCondition("ProId", model.ProId.ToString(), OperateType.等于);
            condition1.AddCondition("BagUid", model.BagUid, OperateType.等于);
            // The right is looked up only to name the product; if it is gone, ProName becomes
            // empty and the push still goes ahead.
            var rightInfo = DALFactory<MemberUserRights>.Instance.FindByCondition(condition1.ConditionStr, null, false);
            var details = new JArray();
            details.Add(new JObject
                    {
                        { "ProId",model.ProId},
                        { "ProName",rightInfo?.ProName??string.Empty},
                        { "ProCount",1},
                        { "ProPrice",0},
                    });
            orderEntiry.Add("Details", details);

            //付款方式为会员权益核销销
	        JArray PayDetails = new JArray();
            PayDetails.Add(new JObject
			{
				{ "PayType", 76 },
				{ "PayTypeDesc", "会员权益核销" },
				{ "Amount", 0 },
			});
            orderEntiry.Add("PayDetails", PayDetails);

            SyncTo.PushOrderToZGJ(orderEntiry);
            return Commons.ShowMessage(StatusEnum.成功);
        }

        /// <summary>
        /// 更新权益购买记录
        /// </summary>
        public string RightsBagBuy(UserInfo userInfo, JObject jsonPara)
        {
            // Reads its keys in lower camel case, unlike the other methods, and hands them to the
            // DAL's RightsBagBuy. Success is returned whenever that call doesn't throw.
            var proId = jsonPara.GetValueExt<int>("proId", 0);
            var memberId = jsonPara.GetValueExt<int>("memberId", 0);
            var source = jsonPara.GetValueExt<int>("source", 0);
            var orderCode = jsonPara.GetValueExt("orderCode", "");
            var shopId = jsonPara.GetValueExt<int>("shopId", 0);
            var shopName = jsonPara.GetValueExt("shopName", "");
            DALFactory<MemberUserRights>.Instance.RightsBagBuy(proId, memberId, source, orderCode,shopId,shopName);
            return Commons.ShowMessage(StatusEnum.成功);
        }
    }
}
