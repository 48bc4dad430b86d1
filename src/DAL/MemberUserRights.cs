using System;
using NewMem.Model;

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
            throw new NotImplementedException("Member rights bags, vouchers and their exchange (NewMem.BLL.MemberRights)");
        }

        /// <summary>
        /// 会员购买权益包后发放权益
        /// </summary>
        public void RightsBagBuy(int proId, int memberId, int source, string orderCode, int shopId, string shopName)
        {
            throw new NotImplementedException("Member rights bags, vouchers and their exchange (NewMem.BLL.MemberRights)");
        }
    }
}
