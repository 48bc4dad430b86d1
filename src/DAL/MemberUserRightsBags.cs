using System;
using NewMem.Model;
using Newtonsoft.Json.Linq;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员拥有的权益包
    /// </summary>
    public class MemberUserRightsBags : BaseDAL<MemberUserRightsBagsInfo>
    {
        /// <summary>
        /// 会员权益包购买记录(分页)
        /// </summary>
        public JObject GetUserRightsBagsRecord(string companyCode, int branchId, JObject jsonPara)
        {
            throw new NotImplementedException("Member rights bags, vouchers and their exchange (NewMem.BLL.MemberRights)");
        }
    }
}
