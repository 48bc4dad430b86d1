/*
 * Provides member queries for lists, export, detail, dashboards and app search; each builds SQL
 * text plus a positional parameter list and runs it through BaseDAL. LevelName prefers the level
 * table's name over the member's stored one. InShop limits members to a shop, either by their
 * ShopId or by a MemberInShopDetail row, and expects @p0 as company and @p1 as shop. Para appends
 * each value and returns its placeholder, which keeps the text and the list in step.
 * Multi-statement batches return one table per statement, in order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NewMem.Model;
using NewMem.utility;
using Newtonsoft.Json.Linq;

namespace NewMem.DAL
{
    /// <summary>
    /// 会员
    /// </summary>
    public class Member : BaseDAL<MemberInfo>
    {
        /// <summary>
        /// 会员等级名称(m为会员表,l为等级表)
        /// </summary>
        private const string LevelName = "IFNULL(l.`Name`,m.`LevelName`) AS `LevelName`";

        /// <summary>
        /// 会员属于门店的条件(m为会员表,@p0公司,@p1门店)
        /// </summary>
        internal const string InShop = " AND (m.`ShopId`=@p1 OR m.`Id` IN (SELECT `MemberId` FROM `MemberInShopDetail` WHERE `CompanyCode`=@p0 AND `ShopId`=@p1))";

        /// <summary>
        /// 会员列表,Tables[0]会员,Tables[1]会员的标签
        /// </summary>
        public DataSet MemberList(JObject jsonPara, string companyCode, ref int totalPages, ref int totalRows)
        {
            // ListCondition fills this list. The same where text and @p names are then reused
            // across all three statements of one batch, with each value bound once.
            var paras = new List<object>();
            string where = ListCondition(jsonPara, companyCode, paras);
            var page = new PageInfo { PageIndex = jsonPara.GetValueExt("PageIndex", 1), PageSize = jsonPara.GetValueExt("PageSize", 15) };
            // Paging is inlined as numbers, and PageIndex below 1 counts as page 1: PageIndex 2
            // with PageSize 15 gives LIMIT 15,15. The tag statement repeats this ORDER BY and
            // LIMIT in a derived table, so it only returns tags for members on this page. BagName
            // joins unexpired bag names, each followed by a comma, e.g. "A,B,".
            string limit = " ORDER BY m.`Id` DESC LIMIT " + Math.Max(page.PageIndex - 1, 0) * page.PageSize + "," + page.PageSize;
            //会员,会员的标签,总行数
            DataSet ds = QueryDataSet("SELECT m.`Id`,m.`NickName`,m.`Phone`,m.`RealName`,m.`OpenId`,m.`Gender`,m.`Status`,m.`Points`,m.`Balance`,m.`TotalOrderMoney`,m.`DateAdded`,"
                + "m.`BirthDay`,m.`ShopName`,m.`Remark`," + LevelName + ",m.`UserIdAdded`,m.`UserNameAdded`,m.`Source`,m.`VipCardNum`,m.`KFId`,m.`KFName`,"
                + "IFNULL((SELECT GROUP_CONCAT(CONCAT(b.`BagName`,',') ORDER BY b.`Id` SEPARATOR '') FROM `MemberUserRightsBags` b WHERE b.`MemberId`=m.`Id` AND b.`ExpireDate`>NOW()),'') AS `BagName`"
                + " FROM `Member` m LEFT JOIN `MemberLevel` l ON l.`Id`=m.`LevelId`" + where + limit + ";"
                + "SELECT t.`MemberId`,t.`TagId`,t.`TagName`,t.`TagColor` FROM `MemberUserTags` t JOIN (SELECT m.`Id` FROM `Member` m" + where + limit + ") p ON p.`Id`=t.`MemberId` ORDER BY t.`Id`;"
                + "SELECT COUNT(1) FROM `Member` m" + where, paras);
            // Tables[2] is the count statement's single row, covering every member that matches
            // the filter rather than just this page.
            page.SetTotalRows(Convert.ToInt32(ds.Tables[2].Rows[0][0]));
            totalRows = page.TotalRows;
            totalPages = page.TotalPages;
            return ds;
        }

        /// <summary>
        /// 会员列表导出
        /// </summary>
        public DataSet MemberListExport(JObject jsonPara, string companyCode, ref int totalPages, ref int totalRows)
        {
            var paras = new List<object>();
            string where = ListCondition(jsonPara, companyCode, paras);
            // Uses the same filter as MemberList with no paging. Tag names are joined into one
            // comma-separated column, or '' when the member has none.
            DataSet ds = QueryDataSet("SELECT m.`Id`,m.`NickName`,m.`Phone`,m.`RealName`,m.`Gender`,m.`Status`,m.`Points`,m.`TotalOrderMoney`,m.`DateAdded`,m.`BirthDay`,m.`ShopName`,m.`Remark`,"
                + LevelName + ",m.`UserNameAdded`,m.`Source`,m.`VipCardNum`,m.`KFName`,"
                + "IFNULL((SELECT GROUP_CONCAT(t.`TagName` ORDER BY t.`Id`) FROM `MemberUserTags` t WHERE t.`MemberId`=m.`Id`),'') AS `Tags`"
                + " FROM `Member` m LEFT JOIN `MemberLevel` l ON l.`Id`=m.`LevelId`" + where + " ORDER BY m.`Id` DESC", paras);
            // All matching rows are in one table, so totalPages is 1, or 0 when nothing matched.
            totalRows = ds.Tables[0].Rows.Count;
            totalPages = totalRows > 0 ? 1 : 0;
            return ds;
        }

        /// <summary>
        /// 会员列表的筛选条件(m为会员表):Keys手机号/姓名/昵称/卡号,LevelId,ShopId,TagIds(逗号分隔),StartDate,EndDate加入日期
        /// </summary>
        private static string ListCondition(JObject jsonPara, string companyCode, List<object> paras)
        {
            // Each filter is added only when set. For example, Keys "138" with LevelId 2 binds @p0
            // to the company, @p1 to "%138%" and @p2 to 2.
            string where = " WHERE m.`CompanyCode`=" + Para(paras, companyCode);
            string keys = jsonPara.GetValueExt("Keys", "");
            if (keys != "")
            {
                // One parameter serves all four LIKE tests, and the surrounding % wildcards match
                // the keys anywhere in each field.
                string p = Para(paras, "%" + keys + "%");
                where += " AND (m.`Phone` LIKE " + p + " OR m.`RealName` LIKE " + p + " OR m.`NickName` LIKE " + p + " OR m.`VipCardNum` LIKE " + p + ")";
            }
            int levelId = jsonPara.GetValueExt("LevelId", 0);
            // A LevelId of 0 or below means no level filter, and ShopId works the same way below.
            if (levelId > 0)
                where += " AND m.`LevelId`=" + Para(paras, levelId);
            int shopId = jsonPara.GetValueExt("ShopId", 0);
            if (shopId > 0)
            {
                // Matches members whose own ShopId is the shop, or who have a MemberInShopDetail
                // row for it.
                string p = Para(paras, shopId);
                where += " AND (m.`ShopId`=" + p + " OR m.`Id` IN (SELECT `MemberId` FROM `MemberInShopDetail` WHERE `ShopId`=" + p + "))";
            }
            string tagIds = jsonPara.GetValueExt("TagIds", "");
            // Each comma-separated id becomes its own string parameter, with empty pieces dropped,
            // e.g. "3,,5" adds two values.
            if (tagIds != "")
                where += " AND m.`Id` IN (SELECT `MemberId` FROM `MemberUserTags` WHERE `TagId` IN ("
                    + string.Join(",", tagIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(id => Para(paras, id))) + "))";
            string startDate = jsonPara.GetValueExt("StartDate", "");
            if (startDate != "")
                where += " AND m.`DateAdded`>=" + Para(paras, startDate);
            string endDate = jsonPara.GetValueExt("EndDate", "");
            // The bound is the day after EndDate, exclusive, so a date-only value includes that
            // whole day.
            if (endDate != "")
                where += " AND m.`DateAdded`<DATE_ADD(" + Para(paras, endDate) + ",INTERVAL 1 DAY)";
            return where;
        }

        /// <summary>
        /// 加一个参数,返回参数名
        /// </summary>
        private static string Para(List<object> paras, object value)
        {
            // The placeholder number is the value's index in the list, so numbering stays correct
            // however many values were added before.
            paras.Add(value);
            return "@p" + (paras.Count - 1);
        }

        /// <summary>
        /// 会员详情,shopId为0时不限门店
        /// </summary>
        public JObject MemberInfo(int id, int shopId)
        {
            // In the per-shop branch, a member with no MemberInShopDetail row for that shop gets
            // '' or 0 for those fields, while ShopId still echoes the requested shop. @p1 is bound
            // even when shopId is 0.
            var paras = new List<object> { id, shopId };
            //按门店查看时门店、客服、服务积分和消费次数取会员在该门店的
            string shop = shopId > 0
                ? "@p1 AS `ShopId`,IFNULL(d.`ShopName`,'') AS `ShopName`,IFNULL(d.`KFId`,0) AS `KFId`,IFNULL(d.`KFName`,'') AS `KFName`,IFNULL(d.`ServicePoints`,0) AS `ServicePoints`,IFNULL(d.`TotalOrderCount`,0) AS `TotalOrderCount`"
                    + " FROM `Member` m LEFT JOIN `MemberInShopDetail` d ON d.`MemberId`=m.`Id` AND d.`ShopId`=@p1"
                : "m.`ShopId`,m.`ShopName`,m.`KFId`,m.`KFName`,m.`ServicePoints`,m.`TotalOrderCount` FROM `Member` m";
            // Runs three statements: the member, its tags renamed to Id/Name/Color, and its
            // unexpired rights bags. All three are selected by member Id alone.
            DataSet ds = QueryDataSet("SELECT m.`Id`,m.`CompanyCode`,m.`OpenId`,m.`NickName`,m.`AvatarUrl`,m.`RealName`,m.`Phone`,m.`VipCardNum`,m.`Gender`,m.`BirthDay`,m.`Age`,m.`LevelId`,"
                + LevelName + ",m.`Points`,m.`Balance`,m.`TotalOrderMoney`,m.`Status`,m.`Source`,m.`Remark`,m.`UserNameAdded`,m.`DateAdded`," + shop
                + " LEFT JOIN `MemberLevel` l ON l.`Id`=m.`LevelId` WHERE m.`Id`=@p0;"
                + "SELECT `TagId` AS `Id`,`TagName` AS `Name`,`TagColor` AS `Color` FROM `MemberUserTags` WHERE `MemberId`=@p0 ORDER BY `TagId`;"
                + "SELECT `BagId`,`BagName`,`ExpireDate` FROM `MemberUserRightsBags` WHERE `MemberId`=@p0 AND `ExpireDate`>NOW() ORDER BY `Id`", paras);
            JArray rows = ToJArray(ds.Tables[0]);
            // An unknown id returns an empty object rather than null.
            if (rows.Count == 0)
                return new JObject();
            // Tags and Bags are attached as arrays, which are empty when the member has none.
            var info = (JObject)rows[0];
            info.Add("Tags", ToJArray(ds.Tables[1]));
            info.Add("Bags", ToJArray(ds.Tables[2]));
            return info;
        }

        /// <summary>
        /// 会员首页数据,branchId为0时不限门店
        /// </summary>
        public JObject MemberIndexDataV2(string companyCode, int branchId)
        {
            // Makes conditional counts over one scan. Today counts from midnight, and yesterday
            // from the previous midnight up to today's. This month counts from the first of the
            // month, fans need a non-empty OpenId, and consumers need at least one order. InShop
            // is added when branchId is above 0.
            string sql = "SELECT COUNT(1) AS `MemberCount`,COUNT(CASE WHEN m.`DateAdded`>=CURDATE() THEN 1 END) AS `TodayCount`,"
                + "COUNT(CASE WHEN m.`DateAdded`>=CURDATE()-INTERVAL 1 DAY AND m.`DateAdded`<CURDATE() THEN 1 END) AS `YesterdayCount`,"
                + "COUNT(CASE WHEN m.`DateAdded`>=DATE_FORMAT(CURDATE(),'%Y-%m-01') THEN 1 END) AS `ThisMonthCount`,"
                + "COUNT(CASE WHEN m.`OpenId`<>'' THEN 1 END) AS `FansCount`,COUNT(CASE WHEN m.`TotalOrderCount`>0 THEN 1 END) AS `ConsumeCount`"
                + " FROM `Member` m WHERE m.`CompanyCode`=@p0" + (branchId > 0 ? InShop : "");
            // companyCode and branchId fill @p0 and @p1 as InShop expects. An aggregate with no
            // GROUP BY returns one row, so [0] exists.
            return (JObject)ToJArray(Query(sql, new List<object> { companyCode, branchId }))[0];
        }

        /// <summary>
        /// 会员首页图表数据
        /// </summary>
        public JObject MemberIndexChartData(string companyCode, int branchId, int type, DateTime beginDate, DateTime endDate)
        {
            // If either bound is missing, both are replaced. The range then ends today and covers
            // 30 days when type is 1, otherwise 7, so type 1 runs from today-29 through today.
            if (beginDate == default(DateTime) || endDate == default(DateTime))
            {
                endDate = DateTime.Today;
                beginDate = endDate.AddDays(type == 1 ? -29 : -6);
            }
            // The upper bound is the day after endDate, used exclusively, so all of endDate is
            // counted.
            var paras = new List<object> { companyCode, branchId, beginDate.Date, endDate.Date.AddDays(1) };
            DataTable dt = Query("SELECT DATE(m.`DateAdded`) AS `Day`,COUNT(1) AS `Count` FROM `Member` m WHERE m.`CompanyCode`=@p0 AND m.`DateAdded`>=@p2 AND m.`DateAdded`<@p3"
                + (branchId > 0 ? InShop : "") + " GROUP BY DATE(m.`DateAdded`)", paras);
            var dates = new JArray();
            var counts = new JArray();
            // Visits every day in the range so that days with no new members get 0, and Dates and
            // Counts stay index-aligned. If beginDate is after endDate, both arrays are empty.
            for (DateTime day = beginDate.Date; day <= endDate.Date; day = day.AddDays(1))
            {
                // Each grouped DATE value is compared as a DateTime at midnight against the
                // current day.
                DataRow row = dt.Rows.Cast<DataRow>().FirstOrDefault(r => Convert.ToDateTime(r["Day"]) == day);
                dates.Add(day.ToString("yyyy-MM-dd"));
                counts.Add(row == null ? 0 : Convert.ToInt32(row["Count"]));
            }
            return new JObject { { "Dates", dates }, { "Counts", counts } };
        }

        /// <summary>
        /// 店员App会员搜索
        /// </summary>
        public JArray MemberSearch4App(UserInfo userInfo, int accessControl, JObject jsonPara, ref int totalMember, ref int pageCount, ref int rowCount)
        {
            // @p0 is the company and @p1 the branch, matching what InShop expects.
            var paras = new List<object> { userInfo.CompanyCode, userInfo.BranchId };
            //门店店员且启用会员归属门店统计时只查本门店的会员
            string where = " WHERE m.`CompanyCode`=@p0" + (userInfo.IsBranch == 1 && accessControl == 1 ? InShop : "");
            // totalMember is counted before the keyword filter, so it covers every member visible
            // to this user, while rowCount below counts only keyword matches.
            totalMember = Convert.ToInt32(ExecuteScalar("SELECT COUNT(1) FROM `Member` m" + where, paras));
            string keys = jsonPara.GetValueExt("Keys", "");
            if (keys != "")
            {
                string p = Para(paras, "%" + keys + "%");
                where += " AND (m.`RealName` LIKE " + p + " OR m.`NickName` LIKE " + p + " OR m.`Phone` LIKE " + p + " OR m.`VipCardNum` LIKE " + p + ")";
            }
            var page = new PageInfo { PageIndex = jsonPara.GetValueExt("PageIndex", 1), PageSize = jsonPara.GetValueExt("PageSize", 15) };
            page.SetTotalRows(Convert.ToInt32(ExecuteScalar("SELECT COUNT(1) FROM `Member` m" + where, paras)));
            rowCount = page.TotalRows;
            pageCount = page.TotalPages;
            // Offset and size become the next two parameters: @p3 and @p4 when a keyword was
            // added, otherwise @p2 and @p3.
            string limit = " LIMIT " + Para(paras, Math.Max(page.PageIndex - 1, 0) * page.PageSize) + "," + Para(paras, page.PageSize);
            return ToJArray(Query("SELECT m.`Id`,m.`NickName`,m.`RealName`,m.`Phone`,m.`AvatarUrl`,m.`VipCardNum`," + LevelName + ",m.`Points`,m.`ShopName`,m.`KFName`,m.`DateAdded`"
                + " FROM `Member` m LEFT JOIN `MemberLevel` l ON l.`Id`=m.`LevelId`" + where + " ORDER BY m.`Id` DESC" + limit, paras));
        }

        /// <summary>
        /// 数据看板-会员概况,shopId为0时不限门店
        /// </summary>
        public JObject MemberOverview(string companyCode, int shopId)
        {
            // Uses the same one-scan conditional counts as MemberIndexDataV2 without fans, limited
            // to the shop when shopId is above 0.
            string sql = "SELECT COUNT(1) AS `TotalMembers`,COUNT(CASE WHEN m.`DateAdded`>=CURDATE() THEN 1 END) AS `TodayNewMembers`,"
                + "COUNT(CASE WHEN m.`DateAdded`>=CURDATE()-INTERVAL 1 DAY AND m.`DateAdded`<CURDATE() THEN 1 END) AS `YesterdayNewMembers`,"
                + "COUNT(CASE WHEN m.`DateAdded`>=DATE_FORMAT(CURDATE(),'%Y-%m-01') THEN 1 END) AS `MonthNewMembers`,"
                + "COUNT(CASE WHEN m.`TotalOrderCount`>0 THEN 1 END) AS `ConsumeMembers` FROM `Member` m WHERE m.`CompanyCode`=@p0"
                + (shopId > 0 ? InShop : "");
            return (JObject)ToJArray(Query(sql, new List<object> { companyCode, shopId }))[0];
        }

        /// <summary>
        /// 数据看板-会员数据
        /// </summary>
        public JObject MemberDataKanban(UserInfo userInfo, int accessControl)
        {
            //门店店员且启用会员归属门店统计时只统计本门店的会员;我的会员为归我服务(会员或其门店归属中的店员是我)的会员
            string sql = "SELECT COUNT(1) AS `TotalMembers`,"
                + "COUNT(CASE WHEN m.`KFId`=@p2 OR m.`Id` IN (SELECT `MemberId` FROM `MemberInShopDetail` WHERE `CompanyCode`=@p0 AND `KFId`=@p2) THEN 1 END) AS `MyMembers`,"
                + "COUNT(CASE WHEN m.`DateAdded`>=CURDATE() THEN 1 END) AS `TodayNewMembers`,"
                + "COUNT(CASE WHEN m.`DateAdded`>=DATE_FORMAT(CURDATE(),'%Y-%m-01') THEN 1 END) AS `MonthNewMembers`"
                + " FROM `Member` m WHERE m.`CompanyCode`=@p0" + (userInfo.IsBranch == 1 && accessControl == 1 ? InShop : "");
            // Parameters bind by position: @p0 is the company, @p1 the branch used by InShop, and
            // @p2 the user's Id for MyMembers. @p1 is bound even when InShop is not added.
            return (JObject)ToJArray(Query(sql, new List<object> { userInfo.CompanyCode, userInfo.BranchId, userInfo.Id }))[0];
        }
    }
}
