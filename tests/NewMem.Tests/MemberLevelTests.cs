/*
 * Exercises the member-level and points-rule calls of the Member business class, each under a
 * company code from TestData.NewCompany. xUnit builds a new instance for every test, so each test
 * gets its own code and starts with no levels. Every call returns a JSON string that TestData
 * parses for the status, the message or the data, and status 0 means success. Levels are checked
 * for rising spend, unique name and level number, and delete order. Point rules are checked for
 * one rule per category and a positive points grant.
 */
using System.Linq;
using NewMem.BLL;
using NewMem.utility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NewMem.Tests
{
    public class MemberLevelTests
    {
        private readonly Member member = new Member();
        private readonly string comCode = TestData.NewCompany();

        private string AddLevel(string name, int level, decimal money)
        {
            // Returns the raw JSON reply rather than a status, so callers can read either the
            // status or the refusal message.
            return member.MemberLevelAdd(comCode, new JObject { { "Name", name }, { "Level", level }, { "ReachMoney", money } });
        }

        private JArray Levels()
        {
            // The empty JObject asks for the whole list, and only its Data array is kept.
            return (JArray)TestData.Parse(member.MemberLevelList(comCode, new JObject()))["Data"];
        }

        [Fact]
        public void LevelsAreAddedUpdatedListedAndDeleted()
        {
            // Silver needs 100 and Gold 500, so spend rises with level, which the update below
            // relies on.
            Assert.Equal(0, TestData.Status(AddLevel("Silver", 1, 100)));
            Assert.Equal(0, TestData.Status(AddLevel("Gold", 2, 500)));
            var levels = Levels();
            Assert.Equal(new[] { "Silver", "Gold" }, levels.Select(l => (string)l["Name"]));

            // Ids are taken by position because the list was just shown to return Silver before
            // Gold.
            var silverId = (int)levels[0]["Id"];
            var goldId = (int)levels[1]["Id"];
            var update = new JObject { { "Id", silverId }, { "Name", "Silver+" }, { "Level", 1 }, { "ReachMoney", 200 } };
            Assert.Equal(0, TestData.Status(member.MemberLevelUpdate(comCode, update)));
            Assert.Equal(200m, (decimal)Levels()[0]["ReachMoney"]);
            // A threshold of 600 would pass Gold's 500, so this update is refused with the
            // next-level message.
            update["ReachMoney"] = 600;
            Assert.Equal("消费金额必须小于下一等级", (string)TestData.Parse(member.MemberLevelUpdate(comCode, update))["Message"]);

            // Silver cannot be deleted while Gold still exists, and the refusal is thrown rather
            // than returned. Gold is therefore deleted first, and then Silver succeeds.
            Assert.Throws<MyException>(() => member.MemberLevelDelete(comCode, new JObject { { "Id", silverId.ToString() } }));
            Assert.Equal(0, TestData.Status(member.MemberLevelDelete(comCode, new JObject { { "Id", goldId.ToString() } })));
            Assert.Equal(0, TestData.Status(member.MemberLevelDelete(comCode, new JObject { { "Id", silverId.ToString() } })));
            Assert.Empty(Levels());
        }

        [Fact]
        public void LevelRefusals()
        {
            Assert.Equal("等级名称不能为空", (string)TestData.Parse(AddLevel("", 1, 100))["Message"]);
            Assert.Equal("会员等级不能为0", (string)TestData.Parse(AddLevel("A", 0, 100))["Message"]);
            // Its reply is ignored. Level A at LV1 with 100 only serves as the neighbour for the
            // checks that follow.
            AddLevel("A", 1, 100);
            Assert.Equal("等级名称[A]已存在.", (string)TestData.Parse(AddLevel("A", 2, 300))["Message"]);
            Assert.Equal("等级[LV1]已存在.", (string)TestData.Parse(AddLevel("B", 1, 300))["Message"]);
            // Level 2 asks for 100, which is not above level 1's 100. It is refused with the
            // StatusEnum.查询条件错误 code instead of 0.
            var refused = TestData.Parse(AddLevel("B", 2, 100));
            Assert.Equal((int)StatusEnum.查询条件错误, (int)refused["ResponseId"]);
            Assert.Equal("消费金额必须大于上一等级", (string)refused["Message"]);
            // None of the refused adds stored a row, so only level A remains.
            Assert.Single(Levels());
        }

        [Fact]
        public void PointRulesAreInsertedUpdatedAndDeleted()
        {
            // CateId 0 is the rule for all categories, which the duplicate message names. The same
            // JObject is sent twice to hit that check.
            var rule = new JObject { { "CateId", 0 }, { "ReachMoney", 10 }, { "PointsGive", 1 } };
            Assert.Equal(0, TestData.Status(member.MemberPointRuleInsert(comCode, rule)));
            Assert.Equal("[全品类]分类 积分规则不能重复.", (string)TestData.Parse(member.MemberPointRuleInsert(comCode, rule))["Message"]);
            // Without PointsGive the rule is refused, because the points given must be above 0.
            Assert.Equal("赠送积分必须大于0", (string)TestData.Parse(member.MemberPointRuleInsert(comCode, new JObject { { "ReachMoney", 10 } }))["Message"]);

            // The new rule's Id is read from the member-centre view, whose MemberPointRule array
            // holds the company's rules.
            var view = (JObject)TestData.Parse(member.MemberCenterView(comCode, new JObject()))["Data"];
            var id = (int)view["MemberPointRule"][0]["Id"];
            var update = new JObject { { "Id", id }, { "CateId", 0 }, { "ReachMoney", 20 }, { "PointsGive", 3 } };
            Assert.Equal(0, TestData.Status(member.MemberPointRuleUpdate(comCode, update)));
            view = (JObject)TestData.Parse(member.MemberCenterView(comCode, new JObject()))["Data"];
            Assert.Equal(3, (int)view["MemberPointRule"][0]["PointsGive"]);

            // Under another company code the same Id is reported as missing, so only the owning
            // company can delete the rule.
            Assert.Equal("积分规则不存在", (string)TestData.Parse(member.MemberPointRuleDelete("other", new JObject { { "Id", id } }))["Message"]);
            Assert.Equal(0, TestData.Status(member.MemberPointRuleDelete(comCode, new JObject { { "Id", id } })));
        }
    }
}
