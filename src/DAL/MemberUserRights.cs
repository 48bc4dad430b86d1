/*
 * Manages a member's rights from rights bags. RightExchange uses up some uses of one right: it
 * lowers the remaining count only when enough remain, then writes a use record and an exchange
 * order in the same transaction. It reports problems through errMsg instead of throwing.
 * RightsBagBuy grants a bought bag: it finds the bag for the member's company by product id, then
 * inserts the member's bag, one rights row per service and the listed vouchers in one transaction,
 * rethrowing on failure.
 */
using System;
using NewMem.Model;
using NewMem.utility;
using Newtonsoft.Json.Linq;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员的权益
    /// </summary>
    public class MemberUserRights : BaseDAL<MemberUserRightsInfo>
    {
        /// <summary>
        /// 权益核销,失败时errMsg非空
        /// </summary>
        public void RightExchange(int memberId, int bagId, int proId, int count, string bagUid, string orderCode, string details, string remark, int userId, string userName, int branchId, string branchName, string companyCode, out string errMsg)
        {
            errMsg = string.Empty;
            // This check runs before any transaction opens, so a zero or negative count never
            // reaches the database.
            if (count <= 0)
            {
                errMsg = "核销次数必须大于0";
                return;
            }
            var tran = CreateTransaction();
            try
            {
                //扣减剩余次数
                int rows = ExecuteSql("UPDATE `MemberUserRights` SET `RestCount`=`RestCount`-@p0 WHERE `MemberId`=@p1 AND `BagId`=@p2 AND `ProId`=@p3 AND `BagUid`=@p4 AND `RestCount`>=@p0",
                    new object[] { count, memberId, bagId, proId, bagUid ?? "" }, tran);
                // The RestCount>=count guard makes the check and the decrement one atomic
                // statement: with RestCount 3, a count of 2 leaves 1, while a count of 4 updates
                // no row. Zero rows also results when no right matches the member, bag, product
                // and BagUid, and both cases get the same message.
                if (rows == 0)
                {
                    tran.Rollback();
                    errMsg = "权益剩余次数不足";
                    return;
                }
                //核销记录
                ExecuteSql("INSERT INTO `MemberRightsUseRecord` (`CompanyCode`,`MemberId`,`BagId`,`BagUid`,`ProId`,`ExchangeOrder`,`Remark`,`UserIdAdded`,`UserNameAdded`,`DateAdded`) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,NOW())",
                    new object[] { companyCode, memberId, bagId, bagUid ?? "", proId, orderCode, remark ?? "", userId, userName ?? "" }, tran);
                //核销订单(611权益核销)
                ExecuteSql("INSERT INTO `MemberExchangeOrder` (`CompanyCode`,`OrderCode`,`MemberId`,`Money`,`Points`,`Details`,`Remark`,`PartnerId`,`BranchId`,`BranchName`,`UserIdAdded`,`UserNameAdded`,`DateAdded`) VALUES (@p0,@p1,@p2,0,0,@p3,@p4,611,@p5,@p6,@p7,@p8,NOW())",
                    new object[] { companyCode, orderCode, memberId, details ?? "", remark ?? "", branchId, branchName ?? "", userId, userName ?? "" }, tran);
                // The decrement, the use record and the PartnerId 611 order commit together, or
                // none of them is kept.
                tran.Commit();
            }
            catch (Exception ex)
            {
                // Errors are rolled back and turned into errMsg without being rethrown, so callers
                // must test errMsg rather than catch.
                tran.Rollback();
                errMsg = ex.Message;
            }
            finally
            {
                tran.Dispose();
            }
        }

        /// <summary>
        /// 会员购买权益包后发放权益:按商品Id找到会员所在公司的权益包,写入会员的权益包、权益和代金券
        /// </summary>
        public void RightsBagBuy(int proId, int memberId, int source, string orderCode, int shopId, string shopName)
        {
            // The company comes from the member row. An absent value converts to an empty string,
            // which leaves bag null, so an unknown member gets nothing.
            var companyCode = Convert.ToString(ExecuteScalar("SELECT `CompanyCode` FROM `Member` WHERE `Id`=@p0", new object[] { memberId }));
            var s = new SearchCondition();
            s.AddCondition("CompanyCode", companyCode, OperateType.等于);
            s.AddCondition("ProId", proId.ToString(), OperateType.等于);
            MemberRightsBagInfo bag = string.IsNullOrEmpty(companyCode) ? null : DALFactory<MemberRightsBag>.Instance.FindByCondition(s.ConditionStr);
            if (bag == null)
            {
                // A product with no matching bag in the company grants nothing and raises no
                // error.
                return;
            }
            s = new SearchCondition();
            s.AddCondition("BagId", bag.Id.ToString(), OperateType.等于);
            // The bag's voucher definitions are loaded before the transaction and are only used to
            // look up voucher names.
            var vouchers = DALFactory<MemberVouchers>.Instance.List(s.ConditionStr);

            // Each purchase gets a fresh BagUid, so the same bag bought twice yields separate
            // rows. Expiry is the current time plus ValidDate days; with ValidDate 30, the bag
            // expires 30 days after the purchase.
            var userBag = new MemberUserRightsBagsInfo
            {
                CompanyCode = companyCode,
                MemberId = memberId,
                BagId = bag.Id,
                BagName = bag.Name,
                BagUid = Guid.NewGuid().ToString("N"),
                SourceOrder = orderCode ?? "",
                Source = source,
                ShopId = shopId,
                ShopName = shopName ?? "",
                ExpireDate = DateTime.Now.AddDays(bag.ValidDate),
                DateAdded = DateTime.Now
            };
            var tran = CreateTransaction();
            try
            {
                // The bag row and every insert below share tran, so a failure anywhere rolls back
                // the whole grant.
                DALFactory<MemberUserRightsBags>.Instance.Insert(userBag, tran);
                //服务:每项Count次
                foreach (JObject item in JArray.Parse(string.IsNullOrEmpty(bag.Services) ? "[]" : bag.Services))
                {
                    // A missing Count defaults to 1, and TotalCount and RestCount both start at
                    // that value. {"ProId":5,"Count":3} becomes one right with 3 uses.
                    int count = item.GetValueExt<int>("Count", 1);
                    Insert(new MemberUserRightsInfo
                    {
                        CompanyCode = companyCode,
                        MemberId = memberId,
                        BagId = bag.Id,
                        BagUid = userBag.BagUid,
                        SourceOrder = userBag.SourceOrder,
                        ProId = item.GetValueExt<int>("ProId", 0),
                        ProName = item.GetValueExt("ProName", ""),
                        TotalCount = count,
                        RestCount = count,
                        ExpireDate = userBag.ExpireDate
                    }, tran);
                }
                //代金券:每张Count张
                foreach (JObject item in JArray.Parse(string.IsNullOrEmpty(bag.Vouchers) ? "[]" : bag.Vouchers))
                {
                    // A voucher Id missing from the loaded definitions still gets rows, with an
                    // empty name.
                    int voucherId = item.GetValueExt<int>("Id", 0);
                    var voucher = vouchers.Find(v => v.Id == voucherId);
                    // Count is the number of voucher rows, so {"Id":9,"Count":2} inserts two rows.
                    // Each row gets its own code: the first 16 hex digits of a new GUID, in upper
                    // case.
                    for (int i = 0; i < item.GetValueExt<int>("Count", 1); i++)
                    {
                        DALFactory<MemberUserVouchers>.Instance.Insert(new MemberUserVouchersInfo
                        {
                            CompanyCode = companyCode,
                            MemberId = memberId,
                            BagId = bag.Id,
                            BagUid = userBag.BagUid,
                            SourceOrder = userBag.SourceOrder,
                            VoucherId = voucherId,
                            VoucherName = voucher?.Name ?? "",
                            VoucherNum = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpper(),
                            Status = 0,
                            UseOrder = "",
                            DateAdded = DateTime.Now
                        }, tran);
                    }
                }
                tran.Commit();
            }
            catch
            {
                // Unlike RightExchange, failures here are rethrown after the rollback.
                tran.Rollback();
                throw;
            }
            finally
            {
                tran.Dispose();
            }
        }
    }
}
