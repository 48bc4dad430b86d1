using System;
using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员的标签
    /// </summary>
    public class MemberUserTags : BaseDAL<MemberUserTagsInfo>
    {
        /// <summary>
        /// 门店内有该标签的会员数
        /// </summary>
        public int GetTagUserCount_InShop(string companyCode, int branchId, int tagId)
        {
            throw new NotImplementedException("Member management for staff (NewMem.BLL.Member)");
        }
    }
}
