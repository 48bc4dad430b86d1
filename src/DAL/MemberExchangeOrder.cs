using System;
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
            throw new NotImplementedException("Member management for staff (NewMem.BLL.Member)");
        }
    }
}
