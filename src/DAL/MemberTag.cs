using System;
using NewMem.Model;
using NewMem.utility;
using Newtonsoft.Json.Linq;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员标签
    /// </summary>
    public class MemberTag : BaseDAL<MemberTagsInfo>
    {
        /// <summary>
        /// 创建公司的系统标签
        /// </summary>
        public void SystemTagInsert(string companyCode)
        {
            throw new NotImplementedException("Member management for staff (NewMem.BLL.Member)");
        }

        /// <summary>
        /// 系统标签的会员数
        /// </summary>
        public JObject GetSysTagUserCount(string companyCode, int branchId)
        {
            throw new NotImplementedException("Member management for staff (NewMem.BLL.Member)");
        }

        /// <summary>
        /// 自定义标签的会员(分页)
        /// </summary>
        public JArray MemberListByTagId(string tagId, string companyCode, PageInfo page, int shopId)
        {
            throw new NotImplementedException("Member management for staff (NewMem.BLL.Member)");
        }

        /// <summary>
        /// 微信粉丝(分页)
        /// </summary>
        public JArray FansListByCondition(string companyCode, int systemType, PageInfo page)
        {
            throw new NotImplementedException("Member management for staff (NewMem.BLL.Member)");
        }

        /// <summary>
        /// 系统标签的会员(分页)
        /// </summary>
        public JArray MemberListByCondition(string companyCode, int systemType, PageInfo page, int shopId)
        {
            throw new NotImplementedException("Member management for staff (NewMem.BLL.Member)");
        }
    }
}
