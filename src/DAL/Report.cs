/*
 * Builds the member report from one SQL text that uses positional @pN parameters. For each member
 * of a company, the SQL gives the count and sum of finished consumption records with positive
 * money, optionally limited to a date window, a shop and search keys. ReportForMemberData runs
 * this SQL as a paged query with a COUNT over it as a subquery. ReportForMemberExport runs it in
 * full and writes the rows to an Excel file. Both sort by consumption money and then by member Id,
 * both descending.
 */
using System;
using System.Collections.Generic;
using NewMem.Model;
using NewMem.utility;
using Newtonsoft.Json.Linq;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员报表
    /// </summary>
    public class Report : BaseDAL<MemberInfo>
    {
        /// <summary>
        /// 会员报表
        /// </summary>
        public JObject ReportForMemberData(string companyCode, int accessControl, int shopId, JObject jsonPara)
        {
            var paras = new List<object>();
            string sql = MemberDataSql(companyCode, accessControl, shopId, jsonPara, paras);
            // The count query wraps the grouped SQL, so it counts members rather than history
            // rows. The ORDER BY is passed apart from sql, so the count subquery carries none.
            return PageQuery(sql, "SELECT COUNT(1) FROM (" + sql + ") t", " ORDER BY `OrderMoney` DESC,m.`Id` DESC", paras, jsonPara);
        }

        /// <summary>
        /// 会员报表导出,返回文件名
        /// </summary>
        public string ReportForMemberExport(string companyCode, int accessControl, int shopId, JObject jsonPara)
        {
            var paras = new List<object>();
            string sql = MemberDataSql(companyCode, accessControl, shopId, jsonPara, paras);
            JArray rows = ToJArray(Query(sql + " ORDER BY `OrderMoney` DESC,m.`Id` DESC", paras));
            // Row 0 holds the column titles and row 1 holds the matching keys of each row object,
            // so the two rows must stay aligned column by column.
            string[,] header =
            {
                { "会员卡号", "姓名", "昵称", "手机号", "会员等级", "分店", "店员", "积分", "加入日期", "消费次数", "消费金额" },
                { "VipCardNum", "RealName", "NickName", "Phone", "LevelName", "ShopName", "KFName", "Points", "JoinDate", "OrderCount", "OrderMoney" }
            };
            return ExcelHelper.Export(rows, header, "会员报表");
        }

        /// <summary>
        /// 会员及其在时间段内(StartDate,EndDate)的消费次数和金额;启用会员归属门店统计且有门店时只查该门店的会员和消费
        /// </summary>
        private static string MemberDataSql(string companyCode, int accessControl, int shopId, JObject jsonPara, List<object> paras)
        {
            // The first two parameters are fixed: @p0 is the company code and @p1 the shop Id. @p1
            // is added even when no shop filter applies, so optional parameters start at @p2.
            paras.Add(companyCode);
            paras.Add(shopId);
            // Shop filtering needs both access control 1 and a positive shop Id. For example,
            // accessControl 1 with shopId 0 reports on the whole company.
            bool inShop = accessControl == 1 && shopId > 0;
            // The history filters sit in the LEFT JOIN condition rather than WHERE, so members
            // with no matching history still appear, with OrderCount 0 and OrderMoney 0.
            string join = " LEFT JOIN `MemberConsumeHistory` h ON h.`MemberId`=m.`Id` AND h.`Status`=2 AND h.`OrderMoney`>0" + (inShop ? " AND h.`ShopId`=@p1" : "");
            string startDate = jsonPara.GetValueExt("StartDate", "");
            if (startDate != "")
            {
                paras.Add(startDate);
                // The index is the position just added. With only the two fixed parameters before
                // it, the start date becomes @p2.
                join += " AND h.`OrderDate`>=@p" + (paras.Count - 1);
            }
            string endDate = jsonPara.GetValueExt("EndDate", "");
            if (endDate != "")
            {
                // A 10-character value is a bare date, so " 23:59:59" is appended to include the
                // whole end day. This parameter is @p3 after a start date, or @p2 without one.
                paras.Add(endDate.Length == 10 ? endDate + " 23:59:59" : endDate);
                join += " AND h.`OrderDate`<=@p" + (paras.Count - 1);
            }
            // The member-side shop restriction is Member.InShop, appended verbatim after the
            // company filter.
            string where = " WHERE m.`CompanyCode`=@p0" + (inShop ? Member.InShop : "");
            string keys = jsonPara.GetValueExt("Keys", "");
            if (keys != "")
            {
                // One parameter serves all three LIKE tests. The % wrapping makes the keys match
                // anywhere in the name, phone or card number.
                paras.Add("%" + keys + "%");
                string p = "@p" + (paras.Count - 1);
                where += " AND (m.`RealName` LIKE " + p + " OR m.`Phone` LIKE " + p + " OR m.`VipCardNum` LIKE " + p + ")";
            }
            // GROUP BY m.Id collapses the joined history rows to one row per member. COUNT(h.Id)
            // skips the nulls from unmatched joins, and IFNULL turns an empty sum into 0.
            return "SELECT m.`Id`,m.`VipCardNum`,m.`RealName`,m.`NickName`,m.`Phone`,m.`LevelName`,m.`ShopName`,m.`KFName`,m.`Points`,m.`DateAdded` AS `JoinDate`,"
                + "COUNT(h.`Id`) AS `OrderCount`,IFNULL(SUM(h.`OrderMoney`),0) AS `OrderMoney` FROM `Member` m" + join + where + " GROUP BY m.`Id`";
        }
    }
}
