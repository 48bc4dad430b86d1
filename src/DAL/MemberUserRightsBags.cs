/*
 * Lists a company's purchased rights bags one page at a time, joining each purchase to its member
 * and bag definition. Optional shop, keyword and date filters each append a parameter and refer to
 * it by its list index. The same FROM clause feeds both the row query and the count query given to
 * PageQuery.
 */
using System;
using System.Collections.Generic;
using NewMem.Model;
using NewMem.utility;
using Newtonsoft.Json.Linq;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员拥有的权益包
    /// </summary>
    public class MemberUserRightsBags : BaseDAL<MemberUserRightsBagsInfo>
    {
        /// <summary>
        /// 会员权益包购买记录(分页),branchId为0时不限门店;jsonPara:Keys(姓名/手机号/权益包名称),StartDate,EndDate,PageIndex,PageSize
        /// </summary>
        public JObject GetUserRightsBagsRecord(string companyCode, int branchId, JObject jsonPara)
        {
            var paras = new List<object> { companyCode };
            string from = " FROM `MemberUserRightsBags` b LEFT JOIN `Member` m ON m.`Id`=b.`MemberId` LEFT JOIN `MemberRightsBag` r ON r.`Id`=b.`BagId`"
                + " WHERE b.`CompanyCode`=@p0";
            if (branchId > 0)
            {
                paras.Add(branchId);
                // The shop filter comes first after the company, so it takes @p1 when present;
                // without it, the later filters' indices shift down by one.
                from += " AND b.`ShopId`=@p" + (paras.Count - 1);
            }
            string keys = jsonPara.GetValueExt("Keys", "");
            if (!string.IsNullOrEmpty(keys))
            {
                // Backslashes are doubled so LIKE reads them literally. One parameter serves all
                // three columns, so a keyword can match the name, phone or bag name.
                paras.Add("%" + keys.Replace("\\", "\\\\") + "%");
                string p = "@p" + (paras.Count - 1);
                from += " AND (m.`RealName` LIKE " + p + " OR m.`Phone` LIKE " + p + " OR b.`BagName` LIKE " + p + ")";
            }
            string startDate = jsonPara.GetValueExt("StartDate", "");
            if (!string.IsNullOrEmpty(startDate))
            {
                paras.Add(startDate);
                from += " AND b.`DateAdded`>=@p" + (paras.Count - 1);
            }
            string endDate = jsonPara.GetValueExt("EndDate", "");
            if (!string.IsNullOrEmpty(endDate))
            {
                // A ten-character, date-only value gets 23:59:59 appended so the whole end day is
                // included; longer values are used as given.
                paras.Add(endDate.Length == 10 ? endDate + " 23:59:59" : endDate);
                from += " AND b.`DateAdded`<=@p" + (paras.Count - 1);
            }

            // The LEFT JOINs keep purchases whose member or bag definition no longer exists, and
            // IFNULL shows '' or a price of 0 for them.
            return PageQuery("SELECT b.`Id`,b.`MemberId`,IFNULL(m.`RealName`,'') AS `RealName`,IFNULL(m.`Phone`,'') AS `Phone`,IFNULL(m.`VipCardNum`,'') AS `VipCardNum`,"
                + "b.`BagId`,b.`BagName`,b.`BagUid`,IFNULL(r.`Price`,0) AS `Price`,b.`SourceOrder`,b.`Source`,b.`ShopId`,b.`ShopName`,b.`ExpireDate`,b.`DateAdded`" + from,
                "SELECT COUNT(1)" + from, " ORDER BY b.`Id` DESC", paras, jsonPara);
        }
    }
}
