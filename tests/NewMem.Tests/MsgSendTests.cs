/*
 * Tests the mass-send business layer against a platform company created fresh for each test
 * instance. The tests upload materials, send several message types to two fixed OpenIds, read back
 * the paged and filtered send history, and check article-material validation. The company code
 * also serves as the access token. History rows are read through a polling helper, so each test
 * waits for the expected row count instead of reading only once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NewMem.BLL;
using NewMem.Model;
using NewMem.Sync;
using NewMem.utility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NewMem.Tests
{
    public class MsgSendTests
    {
        private readonly MsgSend bll = new MsgSend();
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own company and sees
        /// only its own history rows.
        /// </summary>
        private readonly string comCode = TestData.NewPlatformCompany();
        /// <summary>
        /// The token is the company code itself, so token-taking calls address the same company.
        /// </summary>
        private string Token => comCode;

        /// <summary>
        /// Polls the history query up to 50 times, 100 ms apart (about five seconds), and stops
        /// once TotalRows reaches the expected count. It then asserts exact equality, so extra rows
        /// also fail. It returns the Data array from the last read.
        /// </summary>
        private JArray History(JObject filter, int expected)
        {
            JObject data = null;
            for (int i = 0; i < 50; i++)
            {
                data = (JObject)TestData.Parse(bll.MsgSendHistory(comCode, filter))["Data"];
                if ((int)data["TotalRows"] >= expected)
                    break;
                Thread.Sleep(100);
            }
            Assert.Equal(expected, (int)data["TotalRows"]);
            return (JArray)data["Data"];
        }

        private string Send(JObject para)
        {
            // Each send replaces any OpenIds in the request with the same two recipients.
            para["OpenIds"] = new JArray { "openid-1", "openid-2" };
            return bll.SendMsgByOpenIds(comCode, Token, para);
        }

        [Fact]
        public void MaterialsAreUploadedAndEachMassSendWritesItsHistory()
        {
            // The same temporary file is uploaded both as permanent material and as an inline
            // image, and its path later shows up in the image history row.
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
            var mediaId = (string)TestData.Parse(bll.AddMpMaterial(Token, "cover.png", file))["Data"];
            Assert.False(string.IsNullOrEmpty(mediaId));
            Assert.StartsWith("http", (string)TestData.Parse(bll.AddMpImage(Token, "body.png", file))["Data"]);
            var news = bll.AddMpNews(Token, new JObject { { "articles", new JArray { new JObject { { "title", "t" }, { "thumb_media_id", mediaId } } } } });
            Assert.False(string.IsNullOrEmpty((string)news["media_id"]));

            // Takes the first card from the synced card list, so at least one card must exist.
            var card = JObject.Parse(SyncFrom.GetWxCards(Token))["Data"]["Cards"][0];
            // A known card id must appear in the returned Data, while an unknown id must yield the
            // add-failed status.
            Assert.Contains((string)card["CardId"], (string)TestData.Parse(bll.AddMpCard(Token, new JObject { { "card_id", card["CardId"] } }))["Data"]);
            var refused = TestData.Parse(bll.AddMpCard(Token, new JObject { { "card_id", "nope" } }));
            Assert.Equal((int)StatusEnum.添加失败, (int)refused["ResponseId"]);

            var articles = new JArray { new JObject { { "title", "Spring sale" }, { "thumb_media_id", mediaId }, { "content", "c" } } };
            Assert.Equal(0, TestData.Status(Send(new JObject { { "MsgType", "mpnews" }, { "Articles", articles } })));
            Assert.Equal(0, TestData.Status(Send(new JObject { { "MsgType", "image" }, { "image", new JObject { { "media_id", mediaId } } } })));
            Assert.Equal(0, TestData.Status(Send(new JObject { { "MsgType", "wxcard" }, { "wxcard", new JObject { { "card_id", card["CardId"] } } } })));
            Assert.Equal(0, TestData.Status(Send(new JObject { { "MsgType", "text" }, { "text", new JObject { { "content", "hello members" } } } })));
            // This send uses an unknown media id and fails; the exact count of four below shows it
            // writes no history row.
            var failed = TestData.Parse(Send(new JObject { { "MsgType", "image" }, { "image", new JObject { { "media_id", "missing" } } } }));
            Assert.Equal((int)StatusEnum.发送失败, (int)failed["ResponseId"]);

            var rows = History(new JObject(), 4);
            // Sorting the types makes the check independent of the order the rows come back in.
            Assert.Equal(new[] { "image", "mpnews", "text", "wxcard" }, rows.Select(r => (string)r["MsgType"]).OrderBy(t => t));
            Assert.Equal("Spring sale", (string)rows.Single(r => (string)r["MsgType"] == "mpnews")["Title"]);
            // The image history row stores the uploaded file's path rather than the media id.
            Assert.Equal(file, (string)rows.Single(r => (string)r["MsgType"] == "image")["SentContent"]);
            Assert.Equal((string)card["Title"], (string)rows.Single(r => (string)r["MsgType"] == "wxcard")["Title"]);
        }

        [Fact]
        public void HistoryIsPagedAndFiltered()
        {
            // Writes three rows straight through the data layer, one per day at 15:00, so filters
            // can be tested without sending anything.
            var dal = NewMem.DAL.DALFactory<NewMem.DAL.MsgSend>.Instance;
            foreach (var (type, title, day) in new[] { ("text", "hello a", 1), ("text", "bye", 2), ("image", "图片", 3) })
                dal.Insert(new MsgSendHistoryInfo { CompanyCode = comCode, MsgType = type, Title = title, DateAdded = new DateTime(2024, 3, day, 15, 0, 0) });

            // Three rows at two per page give two pages, and page 2 holds only the third row.
            var page = (JObject)TestData.Parse(bll.MsgSendHistory(comCode, new JObject { { "PageSize", 2 }, { "PageIndex", 2 } }))["Data"];
            Assert.Equal(2, (int)page["TotalPages"]);
            Assert.Single((JArray)page["Data"]);
            Assert.Equal(2, History(new JObject { { "MsgType", "text" } }, 2).Count);
            // Keys matches part of the title: "llo" appears only in "hello a".
            Assert.Equal("hello a", (string)History(new JObject { { "Keys", "llo" } }, 1)[0]["Title"]);
            // The same start and end date still finds the 15:00 row, so the end date covers that
            // whole day.
            Assert.Equal("bye", (string)History(new JObject { { "StartDate", "2024-03-02" }, { "EndDate", "2024-03-02" } }, 1)[0]["Title"]);
        }

        [Fact]
        public void ArticleMaterialAddRefusesBadArticlesAndExistingTitles()
        {
            var user = new UserInfo { CompanyCode = comCode };
            // Wraps one clone of the article in a request and returns only the Message, leaving
            // the caller's object untouched for later cases.
            Func<JObject, string> add = a => (string)TestData.Parse(bll.ArticleMaterialAdd(user, new JObject { { "articles", new JArray(a.DeepClone()) } }))["Message"];
            var good = new JObject { { "title", "A" }, { "author", "me" }, { "cover_pic", "http://x/c.png" }, { "content", "body" } };

            Assert.Equal("素材不能为空", (string)TestData.Parse(bll.ArticleMaterialAdd(user, new JObject()))["Message"]);
            // Each case breaks one field of an otherwise valid article; a bare file name for
            // cover_pic is refused because a full path is required.
            foreach (var (key, value, message) in new[] { ("title", "", "标题不能为空"), ("author", "", "作者不能为空"), ("cover_pic", "", "封面图片不能为空"), ("cover_pic", "c.png", "封面图片必须为全路径"), ("content", "", "内容不能为空") })
            {
                var bad = (JObject)good.DeepClone();
                bad[key] = value;
                Assert.Equal(message, add(bad));
            }
            // Two articles sharing a title in one request are refused before anything is saved.
            Assert.Equal("标题不能重复", (string)TestData.Parse(bll.ArticleMaterialAdd(user, new JObject { { "articles", new JArray(good.DeepClone(), good.DeepClone()) } }))["Message"]);

            Assert.Equal(0, TestData.Status(bll.ArticleMaterialAdd(user, new JObject { { "articles", new JArray(good.DeepClone()) } })));
            var other = (JObject)good.DeepClone();
            other["title"] = "B";
            Assert.Equal(0, TestData.Status(bll.ArticleMaterialAdd(user, new JObject { { "articles", new JArray(other) } })));
            // After A and B are saved, adding A again is refused, and the message lists the title
            // that already exists.
            Assert.Equal("以下标题系统中已存在：A", add(good));
        }
    }
}
