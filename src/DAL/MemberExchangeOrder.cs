/*
 * Exchanges member points inside one database transaction. The member row is read with a row lock,
 * the balance is checked, and then the deduction, an exchange order and a negative points history
 * row are written together. A business refusal rolls back, fills message and returns false. A
 * database error rolls back and is rethrown, with message left empty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 积分兑换及权益核销订单
    /// </summary>
    public class MemberExchangeOrder : BaseDAL<MemberExchangeOrderInfo>
    {
        /// <summary>
        /// 积分兑换:扣积分,记兑换订单和积分记录,失败时message非空
        /// </summary>
        public bool MemberPointExchange(string orderCode, decimal money, int points, string details, string remark, int memberId, int branchId, string branchName, int userId, string userName, string companyCode, ref string message)
        {
            message = string.Empty;
            var tran = CreateTransaction();
            try
            {
                // Each value's position in this list fixes its placeholder: memberId @p0,
                // companyCode @p1, points @p2, orderCode @p3, money @p4, details @p5, remark @p6,
                // branchId @p7, branchName @p8, userId @p9 and userName @p10. All later SQL relies
                // on this order, and null text becomes "".
                var paras = new List<object> { memberId, companyCode, points, orderCode, money, details ?? "", remark ?? "", branchId, branchName ?? "", userId, userName ?? "" };
                //锁定会员后核对积分
                DataTable member = Query("SELECT `Points`,`Phone`,`VipCardNum` FROM `Member` WHERE `Id`=@p0 AND `CompanyCode`=@p1 FOR UPDATE", paras, tran);
                if (member.Rows.Count == 0)
                {
                    message = "会员不存在";
                }
                else if (Convert.ToDecimal(member.Rows[0]["Points"]) < points)
                {
                    // A balance of 80.50 against 100 requested points reads 当前积分80.5, because
                    // "0.##" drops trailing zeros.
                    message = "会员积分不足，当前积分" + Convert.ToDecimal(member.Rows[0]["Points"]).ToString("0.##");
                }
                if (message != "")
                {
                    tran.Rollback();
                    return false;
                }
                // Phone and card number are appended as @p11 and @p12 for the history row, so they
                // must come after the eleven values above.
                paras.Add(member.Rows[0]["Phone"]);
                paras.Add(member.Rows[0]["VipCardNum"]);
                // The row was locked FOR UPDATE in this transaction, so no other exchange can
                // change the balance between the check and this deduction.
                ExecuteSql("UPDATE `Member` SET `Points`=`Points`-@p2 WHERE `Id`=@p0", paras, tran);
                //兑换订单(610积分兑换)
                ExecuteSql("INSERT INTO `MemberExchangeOrder` (`CompanyCode`,`OrderCode`,`MemberId`,`Money`,`Points`,`Details`,`Remark`,`PartnerId`,`BranchId`,`BranchName`,`UserIdAdded`,`UserNameAdded`)"
                    + " VALUES (@p1,@p3,@p0,@p4,@p2,@p5,@p6,610,@p7,@p8,@p9,@p10)", paras, tran);
                //积分记录(来源6积分兑换)
                ExecuteSql("INSERT INTO `MemberConsumeHistory` (`CompanyCode`,`MemberId`,`Phone`,`VipCardNum`,`OrderCode`,`OrderDate`,`OrderMoney`,`Points`,`Details`,`Source`,`Status`,`Remark`,`ShopId`,`ShopName`,`UserIdAdded`,`UserNameAdded`)"
                    + " VALUES (@p1,@p0,@p11,@p12,@p3,NOW(),@p4,-@p2,@p5,6,2,@p6,@p7,@p8,@p9,@p10)", paras, tran);
                tran.Commit();
                return true;
            }
            catch
            {
                // Any failure after the lock undoes the deduction and both inserts before the
                // exception reaches the caller.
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
