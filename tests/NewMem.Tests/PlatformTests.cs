/*
 * Checks that category lookups feed the member-centre point rules, and that staff and members get
 * IM identities and tokens. Staff IM ids take the form "kf_" + company + "_" + staff id, and
 * member ids take the form "wx_" + company + "_" + member id. A member's IM partner is the staff
 * member named by KFId.
 */
using System.Linq;
using NewMem.BLL;
using NewMem.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NewMem.Tests
{
    /// <summary>
    /// Jobs that read the platform's categories and the IM cloud's tokens.
    /// </summary>
    public class PlatformTests
    {
        /// <summary>
        /// Each test instance gets its own company, so members and settings do not mix between
        /// tests.
        /// </summary>
        private readonly string comCode = TestData.NewPlatformCompany();

        /// <summary>
        /// Forces the member into this test's company, inserts it directly, and returns the new
        /// identity as an int.
        /// </summary>
        private int AddMember(MemberInfo info)
        {
            info.CompanyCode = comCode;
            return System.Convert.ToInt32(NewMem.DAL.DALFactory<NewMem.DAL.Member>.Instance.InsertRetIdentity(info));
        }

        [Fact]
        public void CategoriesFeedTheMemberCentre()
        {
            var member = new Member();
            var roots = (JArray)TestData.Parse(member.AllRootCates(comCode))["Data"];
            Assert.Equal(new[] { "护肤", "彩妆" }, roots.Select(r => (string)r["Name"]));
            // Child ids come back comma-joined in the order shown, and a category with no children
            // gives an empty string.
            Assert.Equal("121,123,122", member.GetChildCategory(comCode, 120));
            Assert.Equal("", member.GetChildCategory(comCode, 125));

            var set = new JObject
            {
                { "Levels", new JArray { new JObject { { "Name", "L1" }, { "Level", 1 }, { "ReachMoney", 0 } } } },
                { "PointRules", new JArray { new JObject { { "CateId", 120 }, { "CateName", "护肤" }, { "ReachMoney", 10 }, { "PointsGive", 1 } } } }
            };
            Assert.Equal(0, TestData.Status(member.MemberCenterSet(comCode, set)));
            var view = TestData.Parse(member.MemberCenterView(comCode, new JObject()))["Data"];
            var rule = (JObject)view["MemberPointRule"][0];
            // After saving, the rule's Cates holds the child ids of category 120 rather than 120
            // itself.
            Assert.Equal("121,123,122", (string)rule["Cates"]);

            var level = (JObject)view["MemberLevel"].Single();
            level["Name"] = "L1x";
            rule["CateId"] = 124;
            // Renames the level and moves the rule to category 124 by round-tripping the viewed
            // objects.
            Assert.Equal(0, TestData.Status(member.MemberCenterUpdate(comCode, new JObject { { "Levels", new JArray { level } }, { "PointRules", new JArray { rule } } })));
            view = TestData.Parse(member.MemberCenterView(comCode, new JObject()))["Data"];
            // Cates becomes "125", so the child list is recomputed on update.
            Assert.Equal(("L1x", "125"), ((string)view["MemberLevel"].Single()["Name"], (string)view["MemberPointRule"][0]["Cates"]));
        }

        [Fact]
        public void StaffAndMembersGetImTokensAndNames()
        {
            var app = new App();
            var staff = (JObject)TestData.Parse(app.GetIMToken(new UserInfo { Id = 111, CompanyCode = comCode, Real = "李娜" }))["Data"];
            // The staff UserId combines the company code with the staff Id.
            Assert.Equal("kf_" + comCode + "_111", (string)staff["UserId"]);
            Assert.False(string.IsNullOrEmpty((string)staff["Token"]));

            // KFId links this member to staff 111, which later becomes its IM partner.
            var id = AddMember(new MemberInfo { NickName = "Amy", AvatarUrl = "http://a/1.png", Phone = "13900000001", OpenId = "o-" + comCode, KFId = 111, KFName = "李娜" });
            var info = (JObject)TestData.Parse(app.GetWxUserInfo("wx_" + comCode + "_" + id))["Data"];
            Assert.Equal("Amy", (string)info["UserName"]);
            // An unknown member id yields blank name and avatar instead of an error.
            info = (JObject)TestData.Parse(app.GetWxUserInfo("wx_" + comCode + "_999999999"))["Data"];
            Assert.Equal("", (string)info["UserName"]);
            Assert.Equal("", (string)info["HeadImgUrl"]);

            var member = NewMem.DAL.DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(id.ToString());
            // The member's token reply carries its own wx id as UserId and its staff's kf id as
            // ToUserId.
            var first = (JObject)TestData.Parse(new H5(member).GetIMToken(new JObject()))["Data"];
            Assert.Equal("wx_" + comCode + "_" + id, (string)first["UserId"]);
            Assert.Equal("kf_" + comCode + "_111", (string)first["ToUserId"]);
            var again = (JObject)TestData.Parse(new H5(member).GetIMToken1(new JObject()))["Data"];
            // A second request through GetIMToken1 returns the same token for the same member.
            Assert.Equal((string)first["Token"], (string)again["Token"]);

            var noPhone = new MemberInfo { CompanyCode = comCode, Phone = "" };
            // With an empty phone, both variants return Data whose every property is an empty
            // string.
            foreach (var answer in new[] { new H5(noPhone).GetIMToken(new JObject()), new H5(noPhone).GetIMToken1(new JObject()) })
                Assert.All(((JObject)TestData.Parse(answer)["Data"]).Properties(), p => Assert.Equal("", (string)p.Value));
        }

        [Fact]
        public void MemberOfALeftStaffHasNoImPartner()
        {
            // KFId points to staff 112, for whom this test registers nothing, and the expected
            // partner comes back empty.
            var id = AddMember(new MemberInfo { NickName = "Bo", AvatarUrl = "", Phone = "13900000002", OpenId = "o2-" + comCode, KFId = 112 });
            var member = NewMem.DAL.DALFactory<NewMem.DAL.Member>.Instance.FindByPrimaryKey(id.ToString());
            var data = (JObject)TestData.Parse(new H5(member).GetIMToken(new JObject()))["Data"];
            Assert.Equal("", (string)data["ToUserId"]);
        }
    }
}
