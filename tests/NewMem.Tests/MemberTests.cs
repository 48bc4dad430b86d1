/*
 * Tests the member business class on members, tags, levels across companies, Excel import and
 * export, service staff, presents, home-page figures and chat. Most fixtures are inserted straight
 * through DAL factories, and results are read from the JSON strings the business calls return.
 * Each test instance starts with its own company code, and the staff and present tests swap it for
 * a platform company whose ERP data supplies branches, users and products. Platform is the
 * head-office user at branch 100 and Store the user at branch 101. Config writes the company's
 * extended settings, after which what each user sees depends on shop.
 */
using System;
using System.IO;
using System.Linq;
using MiniExcelLibs;
using NewMem.BLL;
using NewMem.DAL;
using NewMem.Model;
using NewMem.utility;
using Newtonsoft.Json.Linq;
using Xunit;
using MemberInfo = NewMem.Model.MemberInfo;

namespace NewMem.Tests
{
    public class MemberTests
    {
        private readonly NewMem.BLL.Member member = new NewMem.BLL.Member();
        /// <summary>
        /// Not readonly, because two tests replace it with a platform company before any member is
        /// made. Platform and Store read it on every access, so they follow the swap.
        /// </summary>
        private string comCode = TestData.NewCompany();
        private UserInfo Platform => new UserInfo { Id = 110, CompanyCode = comCode, Real = "张伟", BranchId = 100, BranchName = "新美总部", IsBranch = 0 };
        private UserInfo Store => new UserInfo { Id = 111, CompanyCode = comCode, Real = "李娜", BranchId = 101, BranchName = "人民广场店", IsBranch = 1 };

        private int Add(MemberInfo info)
        {
            // Keeps a CompanyCode the info already names, so members of a foreign company can be
            // made with the same helper.
            info.CompanyCode = info.CompanyCode ?? comCode;
            return Convert.ToInt32(DALFactory<NewMem.DAL.Member>.Instance.InsertRetIdentity(info));
        }

        /// <summary>
        /// Shared as the user of a company other than the test's own, to show refusals across
        /// companies.
        /// </summary>
        private static readonly UserInfo Other = new UserInfo { CompanyCode = "other" };

        /// <summary>
        /// Builds a one-field condition string for the DAL List, Find and Exist calls.
        /// </summary>
        private static string Where(string field, string value) => new SearchCondition().AddCondition(field, value).ConditionStr;

        private MemberInfo Find(int id) => DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(id.ToString());

        private void Config(int accessControl, int fixedLevel = 0)
        {
            // Each call inserts a new config row, so a test calls it once. The first argument
            // switches access control and the second sets FixedLevel.
            DALFactory<CompanyExtendedConfig>.Instance.Insert(new CompanyExtendedConfigInfo { CompanyCode = comCode, AccessControl = accessControl, FixedLevel = fixedLevel });
        }

        private void InShop(int memberId, int shopId, string kfName = null)
        {
            // Ties the member to a shop through a visit row. Store queries count it alongside the
            // member's own ShopId, and kfName gives the staff name that shop shows.
            DALFactory<MemberInShopDetail>.Instance.Insert(new MemberInShopDetailInfo { CompanyCode = comCode, MemberId = memberId, ShopId = shopId, KFName = kfName });
        }

        /// <summary>
        /// An .xlsx file: the first row is the header.
        /// </summary>
        private static string Sheet(params object[][] rows)
        {
            string file = Path.Combine(Commons.FileFolder("test"), Guid.NewGuid().ToString("N") + ".xlsx");
            // Each later row becomes a dictionary keyed by the header cells by position, so a row
            // needs at least as many cells as the header. The file gets a unique name in the test
            // folder.
            MiniExcel.SaveAs(file, rows.Skip(1).Select(r => rows[0].Select((h, i) => (h, r[i])).ToDictionary(c => (string)c.h, c => c.Item2)).ToList());
            return file;
        }

        /// <summary>
        /// Reads alternating key and value. For example, J("Id", 5, "PageSize", 1) gives
        /// {"Id":5,"PageSize":1}, with each value turned into a JToken.
        /// </summary>
        private static JObject J(params object[] kv)
        {
            var jo = new JObject();
            for (int i = 0; i < kv.Length; i += 2)
                jo[(string)kv[i]] = JToken.FromObject(kv[i + 1]);
            return jo;
        }

        private static JToken Data(string result) => TestData.Parse(result)["Data"];

        private static string Msg(string result) => (string)TestData.Parse(result)["Message"];

        /// <summary>
        /// Lists members of this test's company. This business call takes the company code rather
        /// than a user.
        /// </summary>
        private JArray List(params object[] kv) => (JArray)Data(member.MemberList(comCode, J(kv)))["Data"];

        /// <summary>
        /// Asks for 50 per page so every tag a test makes lands on one page.
        /// </summary>
        private JArray Tags() => (JArray)Data(member.MemberTagList(Platform, J("PageSize", 50)))["Data"];

        private JObject Tag(string name) => (JObject)Tags().Single(t => (string)t["Name"] == name);

        [Fact]
        public void SystemTagsAreMadeCountedAndListed()
        {
            // The birthday uses the current month, so Fan counts as a birthday this month on any
            // day the test runs.
            string month = DateTime.Now.ToString("MM");
            int fan = Add(new MemberInfo { RealName = "Fan", OpenId = "o-1", BirthDay = "1990-" + month + "-15", TotalOrderCount = 2 });
            // Plain was added two months ago with no orders, so it is neither new this month nor a
            // fan, but does count as unconsumed.
            Add(new MemberInfo { RealName = "Plain", DateAdded = DateTime.Now.AddMonths(-2) });
            // This fan belongs to another company, and none of the counts below may include it.
            Add(new MemberInfo { CompanyCode = TestData.NewCompany(), OpenId = "o-2" });

            Tags();
            var tags = Tags();
            Assert.Equal(new[] { "全部会员", "微信粉丝", "本月生日", "未消费会员", "本月新增" }, tags.Select(t => (string)t["Name"]));
            // The counts follow the members above: two in all, Fan alone as fan, as birthday and
            // as new this month, and Plain alone as unconsumed.
            Assert.Equal(new[] { 2, 1, 1, 1, 1 }, tags.Select(t => (int)t["MemberCount"]));

            // SystemType 2 gives the fan tag's members, which is only Fan.
            var page = Data(member.MemberTagUsers(Platform, J("SystemType", 2)));
            Assert.Equal(fan, (int)page["Data"].Single()["Id"]);
            // SystemType 1 is all members. With one per page, page 2 holds Fan, so Fan is ordered
            // after Plain.
            page = Data(member.MemberTagUsers(Platform, J("SystemType", 1, "PageSize", 1, "PageIndex", 2)));
            Assert.Equal(2, (int)page["TotalRows"]);
            Assert.Equal(fan, (int)page["Data"].Single()["Id"]);

            var all = DALFactory<MemberTag>.Instance.List(Where("CompanyCode", comCode));
            // GetMemberCount takes a stored tag row, so the system tags are fetched through the
            // DAL by company.
            Assert.Equal(2, member.GetMemberCount(all.Single(t => t.SystemType == 1)));
            Assert.Equal(1, member.GetMemberCount(all.Single(t => t.SystemType == 2)));
        }

        [Fact]
        public void CustomTagsAreAddedEditedSetAndDeleted()
        {
            int a = Add(new MemberInfo { RealName = "A" });
            int b = Add(new MemberInfo { RealName = "B" });
            Assert.Equal(0, TestData.Status(member.MemberTagAdd(comCode, J("Name", "Old", "Color", "blue"))));
            Assert.Equal(0, TestData.Status(member.MemberTagAdd(comCode, J("Name", "VIP", "Color", "red", "Weight", 5, "IsShowApp", 1))));
            Assert.Equal("名称已经存在", Msg(member.MemberTagAdd(comCode, J("Name", "VIP"))));
            // A tag with an AutoCondition is left out of the picker, which lists only VIP and Old.
            member.MemberTagAdd(comCode, J("Name", "Auto", "AutoCondition", 1));

            var picker = (JArray)Data(member.MemberAllTags(comCode, new JObject()));
            // VIP, with Weight 5, is listed ahead of Old, which has no weight.
            Assert.Equal(new[] { "VIP", "Old" }, picker.Select(t => (string)t["Name"]));
            // Type app keeps only tags with IsShowApp set, so only VIP.
            Assert.Equal("VIP", (string)Data(member.MemberAllTags(comCode, J("Type", "app"))).Single()["Name"]);
            var vip = (JObject)picker[0];
            var old = (JObject)picker[1];

            var set = J("Ids", a + "," + b, "Tags", new JArray { vip });
            Assert.Equal(0, TestData.Status(member.MemberSetTags(Platform, set)));
            // Repeating the same set must not add links twice, so VIP still counts two members.
            member.MemberSetTags(Platform, set);
            Assert.Equal(2, (int)Tag("VIP")["MemberCount"]);
            // Setting by Id replaces A's tags with Old alone, so VIP drops to one member and Old
            // gains one.
            Assert.Equal(0, TestData.Status(member.MemberSetTagsById(Platform, J("Id", a.ToString(), "Tags", new JArray { old }))));
            Assert.Equal(1, (int)Tag("VIP")["MemberCount"]);
            Assert.Equal(1, (int)Tag("Old")["MemberCount"]);

            var update = J("Id", (int)vip["Id"], "Name", "Old", "Color", "gold", "Weight", 5);
            // Renaming VIP to Old is refused as a duplicate, and the rename to VIP2 then succeeds.
            Assert.Equal("名称已经存在", Msg(member.MemberTagUpdate(comCode, update)));
            update["Name"] = "VIP2";
            Assert.Equal(0, TestData.Status(member.MemberTagUpdate(comCode, update)));
            // B's row shows the new name and colour, so member links follow a tag update.
            var row = List("Keys", "B").Single();
            Assert.Equal("VIP2", (string)row["Tags"].Single()["Name"]);
            Assert.Equal("gold", (string)row["Tags"].Single()["Color"]);
            // TagIds takes a comma list. The extra 0 matches no tag, and B is still found through
            // VIP2.
            Assert.Equal((int)row["Id"], (int)List("TagIds", vip["Id"] + ",0").Single()["Id"]);
            Assert.Equal(b, (int)Data(member.MemberTagUsers(Platform, J("Id", (int)vip["Id"], "SystemType", 100)))["Data"].Single()["Id"]);
            // The Tags filter matches part of a name, so IP2 finds VIP2.
            Assert.Single((JArray)Data(member.MemberTagList(Platform, J("Tags", "IP2")))["Data"]);

            // Deleting both tags also removes every member link of this company.
            Assert.Equal(0, TestData.Status(member.MemberTagDelete(comCode, J("Ids", vip["Id"] + "," + old["Id"]))));
            Assert.DoesNotContain(Tags(), t => (string)t["Name"] == "VIP2" || (string)t["Name"] == "Old");
            Assert.False(DALFactory<MemberUserTags>.Instance.Exist(Where("CompanyCode", comCode)));
        }

        [Fact]
        public void AnotherCompanysTagsLevelsAndMembersAreLeftAlone()
        {
            string otherCode = TestData.NewCompany();
            int stranger = Add(new MemberInfo { CompanyCode = otherCode, RealName = "Z" });
            // The tag, link, level and history are all inserted for otherCode, and each call below
            // uses this test's own code.
            string tagId = DALFactory<MemberTag>.Instance.InsertRetIdentity(new MemberTagsInfo { CompanyCode = otherCode, Name = "Theirs", Color = "red" }).ToString();
            DALFactory<MemberUserTags>.Instance.Insert(new MemberUserTagsInfo { CompanyCode = otherCode, MemberId = stranger, TagId = int.Parse(tagId), TagName = "Theirs" });
            string levelId = DALFactory<MemberLevel>.Instance.InsertRetIdentity(new MemberLevelInfo { CompanyCode = otherCode, Name = "Theirs", Level = 1 }).ToString();
            DALFactory<MemberUpdateHistory>.Instance.Insert(new MemberUpdateHistoryInfo { CompanyCode = otherCode, MemberId = stranger, UpdateContent = "Z" });

            Assert.Equal((int)StatusEnum.不存在, TestData.Status(member.MemberTagUpdate(comCode, J("Id", tagId, "Name", "Mine", "Color", "blue"))));
            Assert.Equal((int)StatusEnum.不存在, TestData.Status(member.MemberSetTagsById(Platform, J("Id", stranger.ToString(), "Tags", new JArray()))));
            // Deleting a foreign tag Id still returns 0, but the checks below show the tag and its
            // link untouched.
            Assert.Equal(0, TestData.Status(member.MemberTagDelete(comCode, J("Ids", tagId))));
            // A foreign level is reported as missing through an exception, not a status.
            Assert.Equal("会员等级不存在或已删除", Assert.Throws<MyException>(() => member.MemberLevelDelete(comCode, J("Id", levelId))).Message);
            // The update history of a foreign member comes back empty.
            Assert.Empty((JArray)Data(member.MemberInfo_UpdateHistory(comCode, J("Id", stranger.ToString())))["Data"]);
            Assert.Equal("Theirs", DALFactory<MemberTag>.Instance.FindByPrimaryKey(tagId).Name);
            Assert.True(DALFactory<MemberUserTags>.Instance.Exist(Where("MemberId", stranger.ToString())));
            Assert.NotNull(DALFactory<MemberLevel>.Instance.FindByPrimaryKey(levelId));
        }

        [Fact]
        public void MembersAreAddedUpdatedAndListed()
        {
            Config(0, 1);
            member.MemberLevelAdd(comCode, J("Name", "Gold", "Level", 1, "ReachMoney", 100));
            var gold = (JObject)((JArray)Data(member.MemberLevelList(comCode, new JObject()))).Single();
            var add = J("Phone", "12345", "RealName", "Ann", "VipCardNum", "V1", "Gender", 2, "LevelId", gold["Id"], "LevelName", "Gold");
            // A five-digit phone fails the format check before any duplicate is looked for.
            Assert.Equal("手机号格式不正确", Msg(member.MemberAdd(Store, add)));
            add["Phone"] = "13900000001";
            Assert.Equal(0, TestData.Status(member.MemberAdd(Store, add)));
            // Resending the same payload hits the phone check first. With a new phone, card number
            // V1 becomes the duplicate.
            Assert.Equal("手机号已存在", Msg(member.MemberAdd(Store, add)));
            add["Phone"] = "13900000002";
            Assert.Equal("会员卡号已存在", Msg(member.MemberAdd(Store, add)));
            add["VipCardNum"] = "V2";
            add["RealName"] = "Bob";
            member.MemberAdd(Platform, add);

            var page = Data(member.MemberList(comCode, J("PageSize", 1)));
            // One per page over two members gives 2 rows and 2 pages, and the first row is Bob,
            // the later add.
            Assert.Equal((2, 2), ((int)page["TotalRows"], (int)page["TotalPages"]));
            Assert.Equal(("Bob", "Gold"), ((string)page["Data"][0]["RealName"], (string)page["Data"][0]["LevelName"]));
            int ann = (int)List("Keys", "Ann").Single()["Id"];
            // Adding as the store user stamps that store and that user as the member's shop and
            // service staff.
            Assert.Equal(("人民广场店", 111), (Find(ann).ShopName, Find(ann).KFId));

            // Ann gets two bags that are still valid and one that expired yesterday.
            foreach (var bag in new[] { "Bag1", "Bag2", "Old" })
                DALFactory<MemberUserRightsBags>.Instance.Insert(new MemberUserRightsBagsInfo { CompanyCode = comCode, MemberId = ann, BagName = bag, ExpireDate = DateTime.Now.AddDays(bag == "Old" ? -1 : 30) });
            // The member list joins only the names of bags that have not expired.
            Assert.Equal("Bag1,Bag2", (string)List("Keys", "Ann").Single()["BagName"]);

            // LevelId 0 takes Ann out of Gold, and the history records it as a manual change.
            var update = J("Id", ann, "Phone", "139", "RealName", "Ann2", "VipCardNum", "V1", "Gender", 2, "LevelId", 0);
            // The update checks run in turn: phone format, phone held by another member, then card
            // number. Each one is made to pass before the next is tried.
            Assert.Equal("手机号码格式不正确", Msg(member.MemberUpdate(Store, update)));
            update["Phone"] = "13900000002";
            Assert.Equal("要修改的手机号已经存在", Msg(member.MemberUpdate(Store, update)));
            update["Phone"] = "13900000003";
            update["VipCardNum"] = "V2";
            Assert.Equal("会员卡号已经存在", Msg(member.MemberUpdate(Store, update)));
            update["VipCardNum"] = "V3";
            Assert.Equal(0, TestData.Status(member.MemberUpdate(Store, update)));
            // After Ann's level is cleared, only Bob is still Gold.
            Assert.Equal("Bob", (string)List("LevelId", gold["Id"]).Single()["RealName"]);
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            // Ann was added today by store 101, so the shop and today's range find her. An end
            // date in 2000 finds no one.
            Assert.Equal(ann, (int)List("ShopId", 101, "StartDate", today, "EndDate", today).Single()["Id"]);
            Assert.Empty(List("EndDate", "2000-01-01"));
            var changed = Find(ann);
            Assert.Equal(("Ann2", "13900000003", "V3", 0), (changed.RealName, changed.Phone, changed.VipCardNum, changed.LevelId));

            var history = (JArray)Data(member.MemberInfo_UpdateHistory(comCode, J("Id", ann.ToString())))["Data"];
            // Newest first: the update entry, then the entry written when the member was added.
            Assert.Equal(2, history.Count);
            Assert.Equal("手机号码由[13900000001]修改为[13900000003]；会员卡号由[V1]修改为[V3]；会员等级由[Gold]手动调整为[无]；", (string)history[0]["UpdateContent"]);
            Assert.Equal("手动添加成功，会员等级[Gold]", (string)history[1]["UpdateContent"]);
        }

        [Fact]
        public void MemberDetailShowsItsHeaderConsumptionAndPoints()
        {
            int id = Add(new MemberInfo { RealName = "Ann", Phone = "13900000001", Points = 50, KFId = 111, KFName = "李娜" });
            // The link is made with Id 7 and its name and colour given inline. No tag row is
            // created.
            member.MemberSetTagsById(Platform, J("Id", id.ToString(), "Tags", new JArray { J("Id", 7, "Name", "VIP", "Color", "red") }));
            // These 5 service points and their detail line later show in consume history and in
            // points detail.
            member.MemberAddServicePoint(id, 5, Store, 0, "S1", "[{\"ProName\":\"护理\"}]", "服务核销");
            // A manual points entry whose Details is plain text rather than JSON.
            DALFactory<MemberConsumeHistory>.Instance.Insert(new MemberConsumeHistoryInfo { CompanyCode = comCode, MemberId = id, Points = 10, Details = "手工补录", Source = 3, Status = 2 });

            var info = (JObject)Data(member.MemberInfo(Platform, J("Id", id)));
            Assert.Equal(("Ann", 5, 50m), ((string)info["RealName"], (int)info["ServicePoints"], (decimal)info["Points"]));
            Assert.Equal("VIP", (string)info["Tags"].Single()["Name"]);
            // A user of another company may not view the member.
            Assert.Equal("无权查看此会员", Assert.Throws<MyException>(() => member.MemberInfo(Other, J("Id", id))).Message);

            var consume = (JArray)Data(member.MemberInfo_ConsumeHistory(Platform, J("Id", id)))["Data"];
            Assert.Equal("护理", (string)consume.Single()["Details"][0]["ProName"]);
            var points = (JArray)Data(member.MemberInfo_PointsDetail(Platform, J("Id", id)))["Data"];
            // Details is either a JSON array or plain text, so the selector takes the first
            // ProName or the text. The manual entry lists first.
            Assert.Equal(new[] { "手工补录", "护理" }, points.Select(p => p["Details"] is JArray d ? (string)d[0]["ProName"] : (string)p["Details"]));
        }

        [Fact]
        public void StoreStaffSeeTheirStoresMembersWhenAccessIsControlled()
        {
            Config(1);
            // Ann's own service staff is 113, but her visit to shop 101 names another person,
            // which the store's view shows.
            int id = Add(new MemberInfo { RealName = "Ann", KFId = 113, KFName = "刘洋" });
            InShop(id, 101, "李娜");
            // Out belongs to shop 102, so store 101 must not count it.
            int other = Add(new MemberInfo { RealName = "Out", ShopId = 102 });
            member.MemberTagAdd(comCode, J("Name", "VIP"));
            int vip = (int)Tag("VIP")["Id"];
            member.MemberSetTags(Platform, J("Ids", id + "," + other, "Tags", new JArray { J("Id", vip, "Name", "VIP") }));
            var tags = (JArray)Data(member.MemberTagList(Store, new JObject()))["Data"];
            // Store 101 counts one member in all and one under VIP, while head office still counts
            // both VIP members.
            Assert.Equal(new[] { 1, 1 }, tags.Where(t => (string)t["Name"] == "全部会员" || (string)t["Name"] == "VIP").Select(t => (int)t["MemberCount"]));
            Assert.Equal(2, (int)Tag("VIP")["MemberCount"]);
            Assert.Equal(id, (int)Data(member.MemberTagUsers(Store, J("Id", vip, "SystemType", 100)))["Data"].Single()["Id"]);
            Assert.Equal(id, (int)Data(member.MemberTagUsers(Store, J("SystemType", 1)))["Data"].Single()["Id"]);

            // These 4 points are the single entry store 101 later reads in points detail.
            member.MemberAddServicePoint(id, 4, Store, 1, "S1", "[]", "");
            var info = (JObject)Data(member.MemberInfo(Store, J("Id", id)));
            // The store's view gives its own shop and the staff name from the visit row, not the
            // member's own.
            Assert.Equal((101, "李娜", 4), ((int)info["ShopId"], (string)info["KFName"], (int)info["ServicePoints"]));
            // Head office has to name a shop under access control. For shop 102, which Ann never
            // visited, the staff name is empty.
            Assert.Equal("您没有操作权限", Assert.Throws<MyException>(() => member.MemberInfo(Platform, J("Id", id))).Message);
            Assert.Equal("", (string)Data(member.MemberInfo(Platform, J("Id", id, "ShopId", 102)))["KFName"]);
            // Points detail needs a shop from head office as well, while the store reads its one
            // entry.
            Assert.Throws<MyException>(() => member.MemberInfo_PointsDetail(Platform, J("Id", id)));
            Assert.Single((JArray)Data(member.MemberInfo_PointsDetail(Store, J("Id", id)))["Data"]);
        }

        [Fact]
        public void MembersAreImportedFromAndExportedToExcel()
        {
            // Row one has a numeric phone and a real date. Row two has a text phone, an empty
            // amount, non-numeric points and the number 32874 as birthday, which the list shows as
            // 1990-01-01. Row three repeats row one's phone, so two members are imported.
            string file = Sheet(new object[] { "会员卡号", "手机号码", "姓名", "性别", "消费总额", "积分", "生日", "会员备注" },
                new object[] { "C1", 13900000001, "张三", "男", 100.5, 20, new DateTime(1990, 5, 1), "老客" },
                new object[] { "", "13900000002", "李四", "女", "", "x", 32874, "" },
                new object[] { "", "13900000001", "重复", "", "", "", "", "" });
            Assert.Equal(2, ((JArray)Data(member.MemberImport(Store, J("Files", file)))).Count);
            file = Sheet(new object[] { "手机号码" }, new object[] { "13900000005" }, new object[] { "13900000002" });
            // The whole sheet is refused. The list below still shows two members, so 13900000005
            // was not added either.
            Assert.Equal("13900000002已存在", Msg(member.MemberImport(Store, J("Files", file))));

            var list = List();
            Assert.Equal(2, list.Count);
            var zhang = list.Single(m => (string)m["RealName"] == "张三");
            // The male gender maps to 1, money and points come back with two decimals, and Source
            // is 4 for imported members.
            Assert.Equal(("13900000001", "1", "100.50", "20.00", "1990-05-01", "C1", "4"),
                ((string)zhang["Phone"], (string)zhang["Gender"], (string)zhang["TotalOrderMoney"], (string)zhang["Points"], (string)zhang["BirthDay"], (string)zhang["VipCardNum"], (string)zhang["Source"]));
            Assert.Equal("1990-01-01", (string)list.Single(m => (string)m["RealName"] == "李四")["BirthDay"]);

            file = Sheet(new object[] { "会员卡号", "手机号码" }, new object[] { "C1", "13900000009" });
            // A card number already held is refused with that number in the message.
            Assert.Equal("会员卡号[C1]已存在，请核对修改后重新上传", Msg(member.MemberImport(Store, J("Files", file))));

            int zhangId = (int)zhang["Id"];
            // The tags are given inline by Id and name, and the export joins them as A,B.
            member.MemberSetTags(Platform, J("Ids", zhangId.ToString(), "Tags", new JArray { J("Id", 1, "Name", "A"), J("Id", 2, "Name", "B") }));
            string path = (string)Data(member.MemberExport(comCode, J("Keys", "张")));
            var sheet = ExcelHelper.ReadXlsxToDataTable(path);
            Assert.Equal(13, sheet.Columns.Count);
            var row = sheet.Rows.Cast<System.Data.DataRow>().Single();
            Assert.Equal(("C1", "13900000001", "张三", "1", "老客", "A,B"), ((string)row["会员卡号"], (string)row["手机号"], (string)row["姓名"], (string)row["在网时间"], (string)row["备注"], (string)row["标签"]));
        }

        [Fact]
        public void StaffAreListedAndSetAsServiceStaff()
        {
            // The code is switched before any member or user is made, so Platform and Store pick
            // up the platform company.
            comCode = TestData.NewPlatformCompany();
            var salers = Data(member.GetSalerList(Platform));
            // Branches 101 and 102 and users 110, 111, 113 and 114 come from the platform
            // company's staff data.
            Assert.Equal(new[] { 101, 102 }, salers["Branchs"].Select(b => (int)b["Id"]));
            Assert.Equal(new[] { 110, 111, 113, 114 }, salers["Users"].Select(u => (int)u["Id"]));

            int a = Add(new MemberInfo { RealName = "A", KFId = 111, KFName = "李娜" });
            int b = Add(new MemberInfo { RealName = "B" });
            int other = Add(new MemberInfo { CompanyCode = TestData.NewCompany(), RealName = "X" });
            Assert.Equal("您选择的客服人员不存在", Msg(member.MemberSetKF(Platform, J("Ids", a.ToString(), "KFId", 110))));
            // The foreign member in Ids does not fail the call and keeps KFId 0.
            Assert.Equal(0, TestData.Status(member.MemberSetKF(Platform, J("Ids", a + "," + b + "," + other, "KFId", 113))));
            var kf = Find(a);
            // Setting the service staff also moves the member to that user's shop, 102.
            Assert.Equal((113, "刘洋", 102, "徐家汇店"), (kf.KFId, kf.KFName, kf.ShopId, kf.ShopName));
            Assert.Equal(0, Find(other).KFId);
            var history = (JArray)Data(member.MemberInfo_UpdateHistory(comCode, J("Id", a.ToString())))["Data"];
            Assert.Equal("客服由李娜(111)变更为刘洋(113)", (string)history.Single()["UpdateContent"]);

            Config(1);
            // With access control on, the store user sees only its own branch and itself.
            salers = Data(member.GetSalerList(Store));
            Assert.Equal(101, (int)salers["Branchs"].Single()["Id"]);
            Assert.Equal(111, (int)salers["Users"].Single()["Id"]);
            // Head office may no longer set service staff, and a store may pick only staff of its
            // own store.
            Assert.Equal("抱歉您是平台人员，没有操作权限", Msg(member.MemberSetKF(Platform, J("Ids", a.ToString(), "KFId", 113))));
            Assert.Equal("门店人员只能设置本门店人员为客服", Msg(member.MemberSetKF(Store, J("Ids", a.ToString(), "KFId", 113))));
            // B is first tied to shop 101. Setting the staff then writes the name onto that visit
            // row and the store name onto the member.
            InShop(b, 101);
            Assert.Equal(0, TestData.Status(member.MemberSetKF(Store, J("Ids", b.ToString(), "KFId", 111))));
            var detail = DALFactory<MemberInShopDetail>.Instance.FindByCondition(Where("MemberId", b.ToString()));
            Assert.Equal(("李娜", "人民广场店"), (detail.KFName, Find(b).ShopName));
        }

        [Fact]
        public void PresentsAreFoundAndPointsExchanged()
        {
            comCode = TestData.NewPlatformCompany();
            var presents = Data(member.PresentList(comCode, J("Keys", "精华")));
            Assert.Equal(130, (int)presents["Data"].Single()["ProId"]);
            // SN-C001 matches four products, so page 2 of size 3 holds only the fourth, whose
            // RowId of 4 keeps counting across pages.
            presents = Data(member.PresentList(comCode, J("Keys", "SN-C001", "PageSize", 3, "PageIndex", 2)));
            Assert.Equal((4, 2), ((int)presents["TotalRows"], (int)presents["TotalPages"]));
            Assert.Equal(4, (int)presents["Data"].Single()["RowId"]);

            int id = Add(new MemberInfo { RealName = "Ann", Phone = "13900000001", Points = 100 });
            var exchange = J("MemberId", id, "Point", 150, "Remark", "换礼", "Pros", new JArray { J("ProId", 131, "ProName", "保湿面膜", "ProCount", 2) });
            // Asking for 150 of 100 points is refused with the balance in the message. Another
            // company cannot find the member.
            Assert.Equal("会员积分不足，当前积分100", Msg(member.MemberPointExchange(Store, exchange)));
            Assert.Equal("会员不存在", Msg(member.MemberPointExchange(Other, exchange)));
            exchange["Point"] = 30;
            Assert.Equal(0, TestData.Status(member.MemberPointExchange(Store, exchange)));
            // 100 - 30 leaves 70.
            Assert.Equal(70m, Find(id).Points);

            var order = DALFactory<MemberExchangeOrder>.Instance.FindByCondition(Where("MemberId", id.ToString()));
            // The exchange order keeps the points, PartnerId 610, the store's branch and user, and
            // the remark.
            Assert.Equal((30, 610, 101, "李娜", "换礼"), (order.Points, order.PartnerId, order.BranchId, order.UserNameAdded, order.Remark));
            var points = (JObject)Data(member.MemberInfo_PointsDetail(Store, J("Id", id)))["Data"].Single();
            // Points detail shows the deduction as -30 under the same order code, with the product
            // line.
            Assert.Equal((-30m, order.OrderCode, "保湿面膜"), ((decimal)points["Points"], (string)points["OrderCode"], (string)points["Details"][0]["ProName"]));
            var pushed = (JArray)Data(HttpHelper.Get(Commons.App("ErpUrl") + "orders?companyCode=" + comCode));
            // The same order reaches the ERP with product 131.
            Assert.Equal(131, (int)pushed.Single(o => (string)o["OrderCode"] == order.OrderCode)["Details"][0]["ProId"]);
        }

        [Fact]
        public void HomePageFiguresAndChart()
        {
            // A is a fan of shop 101 added today. B was added yesterday and has one order. C was
            // added 40 days ago and is tied to shop 101 by a visit.
            Add(new MemberInfo { RealName = "A", OpenId = "o-1", ShopId = 101 });
            Add(new MemberInfo { RealName = "B", DateAdded = DateTime.Today.AddDays(-1).AddHours(10), TotalOrderCount = 1 });
            int c = Add(new MemberInfo { RealName = "C", DateAdded = DateTime.Today.AddDays(-40) });
            InShop(c, 101);

            var all = (JObject)Data(member.MemberIndexData(Platform, new JObject()));
            // This gives 3 members, A today, B yesterday, A as the fan and B as the one who
            // consumed.
            Assert.Equal((3, 1, 1, 1, 1), ((int)all["MemberCount"], (int)all["TodayCount"], (int)all["YesterdayCount"], (int)all["FansCount"], (int)all["ConsumeCount"]));
            var store = (JObject)Data(member.MemberIndexData(Store, new JObject()));
            // Store 101 counts A by its ShopId and C by its visit, with only A added today.
            Assert.Equal((2, 1), ((int)store["MemberCount"], (int)store["TodayCount"]));

            var chart = (JObject)Data(member.MemberIndexChartData(Platform, new JObject()));
            Assert.Equal(7, chart["Dates"].Count());
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), (string)chart["Dates"].Last());
            // The default chart covers the 7 days ending today, so indexes 5 and 6 are B yesterday
            // and A today. Type 1 widens it to 30 days.
            Assert.Equal(new[] { 1, 1 }, chart["Counts"].Skip(5).Select(n => (int)n));
            Assert.Equal(30, Data(member.MemberIndexChartData(Platform, J("Type", 1)))["Dates"].Count());
            string begin = DateTime.Today.AddDays(-40).ToString("yyyy-MM-dd");
            // A one-day range 40 days back holds only C for store 101.
            chart = (JObject)Data(member.MemberIndexChartData(Store, J("BeginDate", begin, "EndDate", begin)));
            Assert.Equal(1, (int)chart["Counts"].Single());
        }

        [Fact]
        public void ChatHistoryWithTheServiceStaff()
        {
            int id = Add(new MemberInfo { RealName = "Ann", KFId = 111, KFName = "李娜" });
            int noKf = Add(new MemberInfo { RealName = "Bob" });
            // Chat ids are wx_ plus company and member Id for members, and kf_ plus company and
            // staff Id for service staff.
            string mem = "wx_" + comCode + "_" + id, kf = "kf_" + comCode + "_111";
            // Two messages pass between Ann and staff 111, and the third goes from 111 to Bob.
            foreach (var (from, to) in new[] { (mem, kf), (kf, mem), (kf, "wx_" + comCode + "_" + noKf) })
                DALFactory<NewMem.DAL.ImMsgRecord>.Instance.Insert(new ImMsgRecordInfo { CompanyCode = comCode, fromUserId = from, toUserId = to, content = from + ">" + to });
            var chat = (JObject)Data(member.MemberInfo_ChatHistory(Platform, J("Id", id, "PageSize", 1)));
            // Only the two messages between Ann and staff 111 count, and one per page returns the
            // member's own message.
            Assert.Equal(2, (int)chat["TotalRows"]);
            Assert.Equal(mem + ">" + kf, (string)chat["Data"].Single()["content"]);
            // Bob has no service staff, so the chat data is an empty object even though staff 111
            // wrote to him.
            Assert.Empty((JObject)Data(member.MemberInfo_ChatHistory(Platform, J("Id", noKf))));
        }
    }
}
