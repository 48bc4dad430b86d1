/*
 * Keeps five fixed system tags per company and answers member queries for them and for custom
 * tags. SystemTagCondition turns a tag type into an SQL fragment on alias m. GetSysTagUserCount
 * joins these fragments into one counting query, and MemberPage uses them for a counted, paged
 * member list. SystemTagInsert creates any system tag rows the company lacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
        /// 系统标签:类型和名称
        /// </summary>
        private static readonly Dictionary<int, string> systemTags = new Dictionary<int, string>
        {
            { 1, "全部会员" }, { 2, "微信粉丝" }, { 6, "本月生日" }, { 7, "未消费会员" }, { 8, "本月新增" }
        };

        /// <summary>
        /// 系统标签的会员条件(m为会员表)
        /// </summary>
        private static string SystemTagCondition(int systemType)
        {
            // Type 1 adds no filter, so every member of the company matches. Any type outside the
            // five gets 1=0 and matches no member.
            switch (systemType)
            {
                case 1: return "";
                case 2: return " AND m.`OpenId`<>''";
                // Characters 6–7 of BirthDay are the month when the value is stored as yyyy-MM-dd.
                // DATE_FORMAT gives the current month as two digits, so both sides compare like
                // "05".
                case 6: return " AND SUBSTRING(m.`BirthDay`,6,2)=DATE_FORMAT(CURDATE(),'%m')";
                case 7: return " AND m.`TotalOrderCount`=0";
                // The bound is the first day of the current month, built as text by DATE_FORMAT.
                case 8: return " AND m.`DateAdded`>=DATE_FORMAT(CURDATE(),'%Y-%m-01')";
                default: return " AND 1=0";
            }
        }

        /// <summary>
        /// 创建公司的系统标签(已有的不再创建)
        /// </summary>
        public void SystemTagInsert(string companyCode)
        {
            var paras = new List<object> { companyCode };
            string sql = "";
            foreach (var tag in systemTags)
            {
                paras.Add(tag.Key);
                paras.Add(tag.Value);
                // Each tag appends its key and then its name, so the key is second to last. For
                // the first tag, paras is [companyCode, 1, 全部会员], giving type @p1 and name @p2;
                // the next tag uses @p3 and @p4.
                string type = "@p" + (paras.Count - 2);
                // NOT EXISTS makes each statement insert only when the company has no system tag
                // of that type, so repeated calls add nothing.
                sql += "INSERT INTO `MemberTags` (`CompanyCode`,`Name`,`IsSystem`,`SystemType`) SELECT @p0,@p" + (paras.Count - 1) + ",1," + type
                    + " FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM `MemberTags` WHERE `CompanyCode`=@p0 AND `IsSystem`=1 AND `SystemType`=" + type + ");";
            }
            // All five INSERT statements go in one multi-statement call that shares one parameter
            // list.
            ExecuteSql(sql, paras);
        }

        /// <summary>
        /// 系统标签的会员数,branchId大于0时只数该门店的会员(微信粉丝不分门店)
        /// </summary>
        public JObject GetSysTagUserCount(string companyCode, int branchId)
        {
            var counts = new Dictionary<string, int> { { "MemberCount", 1 }, { "FansCount", 2 }, { "ThisMonthBirthCount", 6 }, { "NoConsumeCount", 7 }, { "ThisMonthCount", 8 } };
            // Each entry becomes a scalar subquery aliased by its key, so the result is one row
            // with five counts. Type 2 never gets the shop filter, so FansCount covers the whole
            // company even when branchId is above 0.
            string sql = "SELECT " + string.Join(",", counts.Select(c => "(SELECT COUNT(1) FROM `Member` m WHERE m.`CompanyCode`=@p0"
                + (branchId > 0 && c.Value != 2 ? Member.InShop : "") + SystemTagCondition(c.Value) + ") AS `" + c.Key + "`"));
            // companyCode and branchId take @p0 and @p1 in that order, and the single result row
            // is returned as a JObject.
            return (JObject)ToJArray(Query(sql, new List<object> { companyCode, branchId }))[0];
        }

        /// <summary>
        /// 自定义标签的会员(分页)
        /// </summary>
        public JArray MemberListByTagId(string tagId, string companyCode, PageInfo page, int shopId)
        {
            // The tag id reaches the subquery as @p2 through MemberPage's third parameter slot.
            return MemberPage(" AND m.`Id` IN (SELECT `MemberId` FROM `MemberUserTags` WHERE `TagId`=@p2)", companyCode, shopId, tagId, page);
        }

        /// <summary>
        /// 微信粉丝(分页)
        /// </summary>
        public JArray FansListByCondition(string companyCode, int systemType, PageInfo page)
        {
            // shopId 0 skips the shop filter, so fans are listed across the whole company.
            return MemberPage(SystemTagCondition(systemType), companyCode, 0, null, page);
        }

        /// <summary>
        /// 系统标签的会员(分页)
        /// </summary>
        public JArray MemberListByCondition(string companyCode, int systemType, PageInfo page, int shopId)
        {
            return MemberPage(SystemTagCondition(systemType), companyCode, shopId, null, page);
        }

        /// <summary>
        /// 按条件分页查公司的会员(shopId大于0时只查该门店的),填写总行数和总页数;条件中@p2为para
        /// </summary>
        private JArray MemberPage(string condition, string companyCode, int shopId, object para, PageInfo page)
        {
            // para stays in the list even when null, so its slot is always @p2 after companyCode
            // @p0 and shopId @p1.
            var paras = new List<object> { companyCode, shopId, para };
            string where = " WHERE m.`CompanyCode`=@p0" + (shopId > 0 ? Member.InShop : "") + condition;
            // The count uses the same WHERE and runs first, so page holds the totals before the
            // rows are fetched.
            page.SetTotalRows(Convert.ToInt32(ExecuteScalar("SELECT COUNT(1) FROM `Member` m" + where, paras)));
            // The offset is (PageIndex-1)*PageSize, floored at 0. PageIndex 3 with PageSize 20
            // gives LIMIT 40,20, and PageIndex 0 gives LIMIT 0,20. The level name falls back to
            // the member's stored LevelName when no MemberLevel row joins.
            return ToJArray(Query("SELECT m.`Id`,m.`NickName`,m.`AvatarUrl`,m.`RealName`,m.`Phone`,m.`VipCardNum`,m.`Gender`,IFNULL(l.`Name`,m.`LevelName`) AS `LevelName`,"
                + "m.`Points`,m.`TotalOrderMoney`,m.`ShopName`,m.`KFName`,m.`DateAdded` FROM `Member` m LEFT JOIN `MemberLevel` l ON l.`Id`=m.`LevelId`" + where
                + " ORDER BY m.`Id` DESC LIMIT " + Math.Max(page.PageIndex - 1, 0) * page.PageSize + "," + page.PageSize, paras));
        }
    }
}
