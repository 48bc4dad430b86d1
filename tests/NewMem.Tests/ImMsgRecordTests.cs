/*
 * Tests the chat-record business layer: storing pushed IM messages, the reply notice sent to
 * members, and the staff-side views that count members per staff and page chat records. Record
 * writes rows straight to the table, while Push goes through ImMsgRecordInsert. User ids follow
 * the wx_ and kf_ forms built from the company and an id, and the stored FromId and ToId are the
 * numeric part. Notices are read back from the ERP service, which the first test polls until they
 * appear.
 */
using System;
using System.Linq;
using System.Threading;
using NewMem.DAL;
using NewMem.Model;
using NewMem.utility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NewMem.Tests
{
    public class ImMsgRecordTests
    {
        /// <summary>
        /// One layer object per test instance; each test also gets a fresh company.
        /// </summary>
        private readonly NewMem.BLL.ImMsgRecord bll = new NewMem.BLL.ImMsgRecord();
        private readonly string comCode = TestData.NewPlatformCompany();

        private int NewMember(string realName)
        {
            // A fresh Random per call draws the eight digits after 139. Returns the new member's
            // Id.
            return Convert.ToInt32(DALFactory<NewMem.DAL.Member>.Instance.InsertRetIdentity(new MemberInfo { CompanyCode = comCode, RealName = realName, Phone = "139" + new Random().Next(10000000, 99999999) }));
        }

        /// <summary>
        /// Each id has three underscore-separated parts, with the numeric id last.
        /// </summary>
        private string Wx(int memberId) => "wx_" + comCode + "_" + memberId;
        private string Kf(int kfId) => "kf_" + comCode + "_" + kfId;

        /// <summary>
        /// 直接写一条聊天记录
        /// </summary>
        private void Record(string from, string to, string text, DateTime time)
        {
            // FromId and ToId are taken as the third '_' part of each id, which holds while the
            // company code contains no underscore.
            DALFactory<NewMem.DAL.ImMsgRecord>.Instance.Insert(new ImMsgRecordInfo
            {
                fromUserId = from, toUserId = to, objectName = "RC:TxtMsg", content = new JObject { { "content", text } }.ToString(),
                CompanyCode = comCode, FromId = from.Split('_')[2], ToId = to.Split('_')[2], DateAdded = time
            });
        }

        private string Push(string from, string to, string objectName, JObject content)
        {
            // The timestamp is now, in Unix milliseconds.
            return bll.ImMsgRecordInsert(new ImMsgRecordInfo { fromUserId = from, toUserId = to, objectName = objectName, content = content.ToString(), msgTimestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds() });
        }

        [Fact]
        public void PushedMessagesAreStoredAndAStaffReplyNotifiesTheMember()
        {
            int m1 = NewMember("会员甲"), m2 = NewMember("会员乙"), m3 = NewMember("会员丙");
            // 两人之间只有6小时前的记录,店员与别的会员刚聊过:店员再发消息通知会员
            Record(Kf(111), Wx(m1), "早上好", DateTime.Now.AddHours(-7));
            // Staff 111 chatted recently with another member, which must not stop the notice to
            // m1.
            Record(Kf(111), Wx(m3), "刚聊过", DateTime.Now.AddMinutes(-5));
            // The first message to m1 inside the window, so a notice is queued.
            Assert.Equal(0, TestData.Status(Push(Kf(111), Wx(m1), "RC:TxtMsg", new JObject { { "content", "在吗" } })));
            Assert.Equal(0, TestData.Status(Push(Wx(m1), Kf(111), "RC:TxtMsg", new JObject { { "content", "你好" } })));
            // 6小时内已有记录,店员再回复不再通知
            Assert.Equal(0, TestData.Status(Push(Kf(111), Wx(m1), "RC:ImgMsg", new JObject { { "imageUri", "http://img/a.jpg" }, { "content", "base64" } })));
            // The first message from staff 113 to m2 notifies; the second, right after, does not.
            Assert.Equal(0, TestData.Status(Push(Kf(113), Wx(m2), "RC:TxtMsg", new JObject { { "content", "欢迎" } })));
            Assert.Equal(0, TestData.Status(Push(Kf(113), Wx(m2), "RC:TxtMsg", new JObject { { "content", "再见" } })));
            // An id without underscores is refused with the program-error status.
            Assert.Equal((int)StatusEnum.程序出错, TestData.Status(Push("kf111", Wx(m1), "RC:TxtMsg", new JObject { { "content", "x" } })));

            JArray notices = null;
            // Polls up to 50 times at 100 ms (about five seconds) until two notices appear.
            for (int i = 0; i < 50 && (notices == null || notices.Count < 2); i++, Thread.Sleep(100))
                notices = (JArray)TestData.Parse(HttpHelper.Get(Commons.App("ErpUrl") + "tmpMsgs?companyCode=" + comCode))["Data"];
            Assert.All(notices, n => Assert.Equal("SendReplyMessage", (string)n["Type"]));
            // Exactly m1 and m2 were notified, one notice each.
            Assert.Equal(new[] { m1, m2 }, notices.Select(n => (int)n["MemberId"]).OrderBy(id => id));

            var chat = (JArray)TestData.Parse(bll.ImMsgRecord4H5(new MemberInfo { Id = m1, CompanyCode = comCode, KFId = 111 }))["Data"];
            // Records come oldest first. The image message's content field holds its image URI,
            // not the base64 text sent.
            Assert.Equal(new[] { "早上好", "在吗", "你好", "http://img/a.jpg" }, chat.Select(r => (string)JObject.Parse((string)r["content"])["content"]));
            Assert.Equal(new[] { "111", "111", m1.ToString(), "111" }, chat.Select(r => (string)r["FromId"]));
            // Pushed records are dated today.
            Assert.Equal(DateTime.Today, ((DateTime)chat[2]["DateAdded"]).Date);
        }

        [Fact]
        public void StaffAreListedWithTheMembersTheyChattedWith()
        {
            int m1 = NewMember("张三"), m2 = NewMember("李四"), m3 = NewMember("王五");
            // m1 chats with staff 111 both ways, m2 with 111, m3 with 113, and one record is
            // between two staff.
            Record(Wx(m1), Kf(111), "一", new DateTime(2024, 5, 1, 10, 0, 0));
            Record(Kf(111), Wx(m1), "二", new DateTime(2024, 5, 2, 10, 0, 0));
            Record(Kf(111), Wx(m2), "三", new DateTime(2024, 5, 3, 10, 0, 0));
            Record(Kf(113), Wx(m3), "四", new DateTime(2024, 5, 3, 11, 0, 0));
            Record(Kf(113), Kf(111), "店员之间", new DateTime(2024, 5, 3, 12, 0, 0));

            var head = new UserInfo { Id = 110, CompanyCode = comCode, Real = "张伟", BranchId = 100, IsBranch = 0 };
            // A head-office user (IsBranch 0) sees every staff member, even those with no chats.
            // Counts are distinct members, so m1's two records count once and the staff-to-staff
            // record not at all.
            var all = (JArray)TestData.Parse(bll.GetSalersMemberCount(head, new JObject()))["Data"];
            Assert.Equal(new[] { "110:0", "111:2", "113:1", "114:0" }, all.Select(u => u["Id"] + ":" + u["MemberCount"]).OrderBy(s => s));

            var store = new UserInfo { Id = 111, CompanyCode = comCode, Real = "李娜", BranchId = 101, BranchName = "人民广场店", IsBranch = 1 };
            // Before access control is set, a branch user may ask for another branch.
            Assert.Equal(2, TestData.Parse(bll.GetSalersMemberCount(store, new JObject { { "BranchId", 102 } }))["Data"].Count());
            DALFactory<CompanyExtendedConfig>.Instance.Insert(new CompanyExtendedConfigInfo { CompanyCode = comCode, AccessControl = 1 });
            // With AccessControl set, the same request is refused.
            var refused = TestData.Parse(bll.GetSalersMemberCount(store, new JObject { { "BranchId", 102 } }));
            Assert.Equal((int)StatusEnum.程序出错, (int)refused["ResponseId"]);
            Assert.Equal("抱歉您没有相关门店的操作权限", (string)refused["Message"]);
            // The user's own branch, with a keyword, leaves one staff member with 2 members.
            var own = (JArray)TestData.Parse(bll.GetSalersMemberCount(store, new JObject { { "BranchId", 101 }, { "Keys", "李" } }))["Data"];
            Assert.Equal(2, (int)Assert.Single(own)["MemberCount"]);

            // GetSalers filters by keyword and counts the same way.
            var salers = (JArray)TestData.Parse(bll.GetSalers(comCode, new JObject { { "Keys", "刘" } }))["Data"];
            Assert.Equal(1, (int)Assert.Single(salers)["MemberCount"]);

            // Without a KFId, the call answers with a prompt-status reply.
            Assert.Equal((int)StatusEnum.提示信息, TestData.Status(bll.GetMembersBySalerId(comCode, new JObject())));
            var members = (JObject)TestData.Parse(bll.GetMembersBySalerId(comCode, new JObject { { "KFId", "111" }, { "PageIndex", 1 }, { "PageSize", 1 } }))["Data"];
            Assert.Equal(2, (int)members["TotalRows"]);
            // Page 1 of size 1 holds m2, whose chat is the later one.
            Assert.Equal("李四", (string)Assert.Single(members["Data"])["RealName"]);

            var para = new JObject { { "KFId", "111" }, { "MemberId", m1.ToString() }, { "PageIndex", 2 }, { "PageSize", 1 } };
            // Page 2 of size 1 holds the second record of the pair, so records are paged oldest
            // first.
            var record = (JObject)TestData.Parse(bll.GetChatRecord(comCode, para))["Data"];
            Assert.Equal(2, (int)record["TotalRows"]);
            Assert.Contains("二", (string)Assert.Single(record["Data"])["content"]);
            // A start date on the second record's day leaves only that record.
            para["StartDate"] = "2024-05-02";
            para["PageIndex"] = 1;
            Assert.Equal(1, (int)TestData.Parse(bll.GetChatRecord(comCode, para))["Data"]["TotalRows"]);
            // An empty start date is ignored. An end date on the first record's day still includes
            // its 10 o'clock record, so the end date covers the whole day.
            para["StartDate"] = "";
            para["EndDate"] = "2024-05-01";
            record = (JObject)TestData.Parse(bll.GetChatRecord(comCode, para))["Data"];
            Assert.Equal(1, (int)record["TotalRows"]);
            Assert.Contains("一", (string)record["Data"][0]["content"]);
        }
    }
}
