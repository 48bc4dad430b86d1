/*
 * Counts the members of one company who belong to the given shop, through Member.InShop, and carry
 * the given tag.
 */
using System;
using System.Collections.Generic;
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
            // The list order fixes companyCode as @p0, branchId as @p1 and tagId as @p2, the
            // placeholder the tag subquery uses.
            return Convert.ToInt32(ExecuteScalar("SELECT COUNT(1) FROM `Member` m WHERE m.`CompanyCode`=@p0" + Member.InShop
                + " AND m.`Id` IN (SELECT `MemberId` FROM `MemberUserTags` WHERE `TagId`=@p2)", new List<object> { companyCode, branchId, tagId }));
        }
    }
}
