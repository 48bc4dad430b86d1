/*
 * Exercises three things: the staff-app member search and counters, the mass-message audience
 * filters, and the member consumption report. Each test runs against its own company code. The
 * helpers write members, store attribution records, the access-control switch and orders straight
 * through DALFactory. Each test then calls the BLL and reads the Data part of the JSON answer.
 * Head (branch 100, IsBranch 0) and Store (branch 101, IsBranch 1) set the scope. Each test checks
 * its counts with access control off, then calls AccessControlOn and checks how Store's view
 * narrows.
 */
using System;
using System.IO;
using System.Linq;
using NewMem.BLL;
using NewMem.DAL;
using NewMem.Model;
using NewMem.utility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NewMem.Tests
{
    public class AppReportTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh company code and
        /// sees no rows from another test.
        /// </summary>
        private readonly string comCode = TestData.NewPlatformCompany();
        /// <summary>
        /// Each read builds a new UserInfo; the assertions rely on 110 and 111 being the KFId of
        /// some members and on Store's BranchId 101 matching their shops.
        /// </summary>
        private UserInfo Head => new UserInfo { Id = 110, CompanyCode = comCode, Real = "张伟", BranchId = 100, BranchName = "新美总部", IsBranch = 0 };
        private UserInfo Store => new UserInfo { Id = 111, CompanyCode = comCode, Real = "李娜", BranchId = 101, BranchName = "人民广场店", IsBranch = 1 };

        /// <summary>
        /// orderCount sets TotalOrderCount, which makes the member count as consuming in the
        /// overview; a null openId keeps the member out of mass-message results.
        /// </summary>
        private int NewMember(string realName, string phone, int shopId, int kfId, DateTime dateAdded, string openId = null, int levelId = 0, int orderCount = 0)
        {
            return Convert.ToInt32(DALFactory<NewMem.DAL.Member>.Instance.InsertRetIdentity(new MemberInfo
            {
                CompanyCode = comCode, RealName = realName, Phone = phone, ShopId = shopId, KFId = kfId, DateAdded = dateAdded,
                OpenId = openId, LevelId = levelId, TotalOrderCount = orderCount
            }));
        }

        /// <summary>
        /// Links a member to a shop and salesperson apart from its own ShopId and KFId.
        /// </summary>
        private void InShop(int memberId, int shopId, int kfId)
        {
            DALFactory<MemberInShopDetail>.Instance.Insert(new MemberInShopDetailInfo { CompanyCode = comCode, MemberId = memberId, ShopId = shopId, KFId = kfId });
        }

        /// <summary>
        /// There is no way back to off, so every later step of the same test runs with access
        /// control on.
        /// </summary>
        private void AccessControlOn()
        {
            DALFactory<CompanyExtendedConfig>.Instance.Insert(new CompanyExtendedConfigInfo { CompanyCode = comCode, AccessControl = 1 });
        }

        /// <summary>
        /// Status defaults to 2; the report test uses status 1 for an order that must not count.
        /// </summary>
        private void Order(int memberId, int shopId, decimal money, DateTime date, int status = 2)
        {
            DALFactory<MemberConsumeHistory>.Instance.Insert(new MemberConsumeHistoryInfo { CompanyCode = comCode, MemberId = memberId, ShopId = shopId, OrderMoney = money, OrderDate = date, Status = status });
        }

        private static JObject Data(string result) => (JObject)TestData.Parse(result)["Data"];

        [Fact]
        public void StaffAppSearchesAndCountsMembersWithinTheUsersScope()
        {
            var app = new App();
            int a = NewMember("张一", "13700000001", 101, 111, DateTime.Now, orderCount: 2);
            int b = NewMember("张二", "13700000002", 102, 113, DateTime.Now.AddDays(-40));
            NewMember("李三", "13700000003", 0, 110, DateTime.Now.AddDays(-40));
            InShop(a, 101, 111);
            InShop(b, 101, 113);

            // Keys 张 matches two of the three members. TotalMembers stays 3, TotalRows is 2, and
            // PageSize 1 makes that 2 pages, the first holding member b.
            var found = Data(app.MemberSearch(Head, new JObject { { "Keys", "张" }, { "PageSize", 1 } }));
            Assert.Equal(new[] { 3, 2, 2 }, new[] { (int)found["TotalMembers"], (int)found["TotalRows"], (int)found["TotalPages"] });
            Assert.Equal("张二", (string)Assert.Single(found["Data"])["RealName"]);
            Assert.Equal(3, (int)Data(app.MemberSearch(Store, new JObject()))["TotalMembers"]);

            // Head's overview counts all 3 members; only a was added today and only a has orders.
            // Store's 2 are a, by ShopId 101, and b, by its attribution record at 101; the member
            // with ShopId 0 is left out.
            var overview = Data(app.MemberOverview(Head, new JObject()));
            Assert.Equal(new[] { 3, 1, 1 }, new[] { (int)overview["TotalMembers"], (int)overview["TodayNewMembers"], (int)overview["ConsumeMembers"] });
            // 会员概况不论是否启用归属统计,门店店员都只看本门店(会员门店或归属记录)
            Assert.Equal(2, (int)Data(app.MemberOverview(Store, new JObject()))["TotalMembers"]);
            // MyMembers is 1 for Head because only the third member has KFId 110.
            var kanban = Data(app.MemberDataKanban(Head, new JObject()));
            Assert.Equal(new[] { 3, 1, 1 }, new[] { (int)kanban["TotalMembers"], (int)kanban["MyMembers"], (int)kanban["TodayNewMembers"] });

            // 启用会员归属门店统计后,门店店员只看本门店(归属记录)的会员
            AccessControlOn();
            // With access control on, Store's search keeps a and b, both with records at shop 101,
            // listing b first.
            var own = Data(app.MemberSearch(Store, new JObject()));
            Assert.Equal(2, (int)own["TotalMembers"]);
            Assert.Equal(new[] { "张二", "张一" }, own["Data"].Select(m => (string)m["RealName"]));
            // Of Store's 2 members only a has KFId 111; Head's count stays 3.
            kanban = Data(app.MemberDataKanban(Store, new JObject()));
            Assert.Equal(new[] { 2, 1 }, new[] { (int)kanban["TotalMembers"], (int)kanban["MyMembers"] });
            Assert.Equal(3, (int)Data(app.MemberDataKanban(Head, new JObject()))["TotalMembers"]);
        }

        [Fact]
        public void MassMessageAudienceIsFilteredAndUnknownPhonesReported()
        {
            var bll = new NewMem.BLL.MsgSend();
            int level = Convert.ToInt32(DALFactory<MemberLevel>.Instance.InsertRetIdentity(new MemberLevelInfo { CompanyCode = comCode, Name = "金卡", Level = 1 }));
            int tag = Convert.ToInt32(DALFactory<MemberTag>.Instance.InsertRetIdentity(new MemberTagsInfo { CompanyCode = comCode, Name = "老客", SystemType = 100 }));
            // The system tag is added so the test can check that the condition list leaves it out;
            // only the SystemType 100 tag is expected.
            DALFactory<MemberTag>.Instance.Insert(new MemberTagsInfo { CompanyCode = comCode, Name = "全部会员", IsSystem = 1, SystemType = 1 });
            // Member a has ShopId 101 and KFId 111 but an attribution record at 102/113; b belongs
            // to 102/113 directly; the third has no OpenId.
            int a = NewMember("甲", "13600000001", 101, 111, DateTime.Now, "o-a", level);
            InShop(a, 102, 113);
            int b = NewMember("乙", "13600000002", 102, 113, DateTime.Now, "o-b");
            NewMember("丙", "13600000003", 101, 111, DateTime.Now);
            DALFactory<MemberUserTags>.Instance.Insert(new MemberUserTagsInfo { CompanyCode = comCode, MemberId = b, TagId = tag });

            var options = Data(bll.SearchCondition(Head));
            Assert.Equal("金卡", (string)Assert.Single(options["Levels"])["Name"]);
            Assert.Equal("老客", (string)Assert.Single(options["Tags"])["Name"]);
            // Three branches with the head office last and five salespeople are expected; under
            // access control Store gets only branch 101 and staff 111 and 112.
            Assert.Equal(new[] { "人民广场店", "徐家汇店", "新美总部(平台)" }, options["Branchs"].Select(x => (string)x["Name"]));
            Assert.Equal(5, options["Salers"].Count());
            AccessControlOn();
            options = Data(bll.SearchCondition(Store));
            Assert.Equal(101, (int)Assert.Single(options["Branchs"])["Id"]);
            Assert.Equal(new[] { 111, 112 }, options["Salers"].Select(u => (int)u["Id"]).OrderBy(i => i));

            // The duplicate ...01 yields one OpenId. ...03 belongs to a member without an OpenId
            // and ...09 to no member, so both are returned in Message in the order given.
            var result = TestData.Parse(bll.MemberSearch(comCode, new JObject { { "TelPhones", "13600000001,13600000003,13600000009,13600000001" } }));
            Assert.Equal(new[] { "o-a" }, result["Data"].Select(o => (string)o));
            Assert.Equal("13600000003,13600000009", (string)result["Message"]);
            Assert.Equal("o-a", (string)Assert.Single(TestData.Parse(bll.MemberSearch(comCode, new JObject { { "LevelIds", level.ToString() } }))["Data"]));
            // The 0 in TagIds matches nothing more, so only b, which holds the tag, is returned.
            Assert.Equal("o-b", (string)Assert.Single(TestData.Parse(bll.MemberSearch(comCode, new JObject { { "TagIds", tag + ",0" } }))["Data"]));
            // ShopIds 102 alone matches a through its attribution record and b through its ShopId,
            // as the next line expects; adding KFIds 113 leaves only b.
            Assert.Equal("o-b", (string)Assert.Single(TestData.Parse(bll.MemberSearch(comCode, new JObject { { "ShopIds", "102" }, { "KFIds", "113" } }))["Data"]));
            Assert.Equal(2, TestData.Parse(bll.MemberSearch(comCode, new JObject { { "ShopIds", "102" } }))["Data"].Count());

            // Only the two members with an OpenId count, so page 2 of size 1 holds a.
            var page = Data(bll.MemberSearchResult(comCode, new JObject { { "PageIndex", 2 }, { "PageSize", 1 } }));
            Assert.Equal(2, (int)page["TotalRows"]);
            Assert.Equal("o-a", (string)Assert.Single(page["Data"])["OpenId"]);
        }

        [Fact]
        public void MemberReportSumsConsumptionInThePeriodAndShop()
        {
            var report = new NewMem.BLL.Report();
            int a = NewMember("王一", "13500000001", 101, 111, DateTime.Now);
            int b = NewMember("王二", "13500000002", 101, 111, DateTime.Now);
            int c = NewMember("赵三", "13500000003", 102, 113, DateTime.Now);
            InShop(a, 101, 111);
            InShop(b, 101, 111);
            // Member a orders 100 at shop 101 and 30 at shop 102 inside the period, and 50 the day
            // after it. Member c has an 80 order with status 1 and a zero-money order with status
            // 2.
            Order(a, 101, 100m, new DateTime(2024, 5, 1, 9, 0, 0));
            Order(a, 102, 30m, new DateTime(2024, 5, 31, 20, 0, 0));
            Order(a, 101, 50m, new DateTime(2024, 6, 1, 9, 0, 0));
            Order(c, 102, 80m, new DateTime(2024, 5, 2, 9, 0, 0), status: 1);
            Order(c, 102, 0m, new DateTime(2024, 5, 2, 9, 0, 0));
            var may = new JObject { { "StartDate", "2024-05-01" }, { "EndDate", "2024-05-31" }, { "PageSize", 2 } };

            // Head gets 3 rows in 2 pages of 2. For a, 100 + 30 = 130 over 2 orders, since the
            // order late on the last day counts and the later one does not. For c, neither of its
            // orders counts.
            var data = Data(report.ReportForMemberData(Head, may));
            Assert.Equal(new[] { 3, 2 }, new[] { (int)data["TotalRows"], (int)data["TotalPages"] });
            Assert.Equal(new[] { "王一:2:130", "赵三:0:0" }, data["Data"].Select(r => r["RealName"] + ":" + r["OrderCount"] + ":" + (int)(decimal)r["OrderMoney"]));
            // Without any dates, c still shows 0 orders and 0 money.
            var c3 = (JObject)Data(report.ReportForMemberData(Head, new JObject { { "Keys", "赵" } }))["Data"][0];
            Assert.Equal(new[] { 0m, 0m }, new[] { (decimal)c3["OrderCount"], (decimal)c3["OrderMoney"] });

            // 未启用会员归属门店统计时门店店员也看全公司
            Assert.Equal(3, (int)Data(report.ReportForMemberData(Store, may))["TotalRows"]);
            AccessControlOn();
            // Store now gets a and b through their records at 101, and a's money drops to 100
            // since the 30 was spent at shop 102.
            data = Data(report.ReportForMemberData(Store, may));
            Assert.Equal(2, (int)data["TotalRows"]);
            Assert.Equal(100m, (decimal)data["Data"][0]["OrderMoney"]);

            // The export returns a file path in Data; reading it back gives the same two rows,
            // with a's money at 100.
            var file = (string)TestData.Parse(report.ReportForMemberExprot(Store, may))["Data"];
            var sheet = ExcelHelper.ReadXlsxToDataTable(file);
            Assert.Equal(new[] { "王一", "100" }, new[] { sheet.Rows[0]["姓名"], sheet.Rows[0]["消费金额"] });
            Assert.Equal(2, sheet.Rows.Count);
        }
    }
}
