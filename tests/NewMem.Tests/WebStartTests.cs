/*
 * Starts the built web program as a child process and drives it over HTTP. WebStart finds the
 * solution folder and runs the NewMem.Web assembly built in the same configuration as the tests,
 * then waits until it answers. As a class fixture it is shared by the tests in WebStartTests and
 * killed when disposed. The tests cover header-based sign-in, binding of request bodies to BLL
 * overloads, and phone binding for a WeChat visitor. Each test uses a company made on the platform
 * by TestData.NewPlatformCompany.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using NewMem.Cache;
using NewMem.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NewMem.Tests
{
    /// <summary>
    /// Runs the start (web/) as its own process on a port of this machine.
    /// </summary>
    public class WebStart : IDisposable
    {
        /// <summary>
        /// This address is passed to the child as --urls, so the program's own default address is
        /// not used.
        /// </summary>
        public const string Url = "http://127.0.0.1:5091/";
        private readonly Process process;
        /// <summary>
        /// One static client serves both the readiness polling and every Post call.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        public WebStart()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Test binaries run from bin/{configuration}/{framework}, so the parent folder's name
            // is the configuration, e.g. Debug.
            var config = dir.Parent.Name;
            while (!File.Exists(Path.Combine(dir.FullName, "NewMem.sln")))
                dir = dir.Parent;
            var dll = Path.Combine(dir.FullName, "web", "bin", config, "net10.0", "NewMem.Web.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls " + Url) { RedirectStandardOutput = true });
            // Polls up to 100 times with 200 ms pauses, about 20 seconds in all. Any HTTP answer
            // counts as ready, since only a failed connection surfaces here as AggregateException.
            // If nothing answers, the constructor still returns.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    client.PostAsync(Url + "Member/MemberLevelList", new StringContent("{}")).Wait();
                    return;
                }
                catch (AggregateException)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Sends the JSON body with any extra headers and blocks until the answer arrives. It
        /// returns the status code and the parsed body, or null for an empty body such as a 204
        /// from a void method.
        /// </summary>
        public static (int, JToken) Post(string path, JObject body, params (string, string)[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Url + path) { Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json") };
            foreach (var (name, value) in headers)
                request.Headers.Add(name, value);
            var response = client.Send(request);
            var text = response.Content.ReadAsStringAsync().Result;
            return ((int)response.StatusCode, text == "" ? null : JToken.Parse(text));
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    public class WebStartTests : IClassFixture<WebStart>
    {
        /// <summary>
        /// The field initializer runs for each test instance, so every test gets its own platform
        /// company.
        /// </summary>
        private readonly string comCode = TestData.NewPlatformCompany();

        [Fact]
        public void JobsRunThroughTheStart()
        {
            // Only the company header is given. Program fills a comCode parameter from it, and the
            // new company's data holds two root categories.
            var (status, body) = WebStart.Post("Member/AllRootCates", new JObject(), ("X-Company-Code", comCode));
            Assert.Equal(200, status);
            Assert.Equal(2, ((JArray)body["Data"]).Count);

            (status, _) = WebStart.Post("App/GetIMToken", new JObject(), ("X-Company-Code", comCode), ("X-Staff-Id", "112"));
            Assert.Equal(401, status);
            // The member is inserted straight through the DAL under comCode. Presented under
            // another company header, it fails Caller's company check.
            var id = NewMem.DAL.DALFactory<NewMem.DAL.Member>.Instance.InsertRetIdentity(new MemberInfo { CompanyCode = comCode, Phone = "" });
            (status, _) = WebStart.Post("H5/GetIMToken1", new JObject(), ("X-Company-Code", "other"), ("X-Member-Id", id.ToString()));
            Assert.Equal(401, status);
            (status, _) = WebStart.Post("H5/GetIMToken1", new JObject(), ("X-Company-Code", comCode), ("X-Session-Key", "web:" + Guid.NewGuid()));
            Assert.Equal(401, status);
        }

        [Fact]
        public void BodyReachesTheOverloadItNames()
        {
            // The first body is bound field by field, into a class parameter built from the whole
            // body. The second wraps the same data as a string field named jsonPara, which binds
            // to a string parameter of that name. Both reach an Insert overload.
            WebStart.Post("SysLog/Insert", new JObject { { "CompanyCode", comCode }, { "Content", "a" } });
            WebStart.Post("SysLog/Insert", new JObject { { "jsonPara", new JObject { { "CompanyCode", comCode }, { "Content", "b" } }.ToString() } });
            string condition = "CompanyCode='" + comCode + "'";
            // Without paging fields both rows come back in insertion order. Adding PageIndex and
            // PageSize lets a paged overload bind, so only one row returns.
            var (_, rows) = WebStart.Post("SysLog/List", new JObject { { "condition", condition } });
            Assert.Equal(new[] { "a", "b" }, rows.Select(r => (string)r["Content"]));
            (_, rows) = WebStart.Post("SysLog/List", new JObject { { "condition", condition }, { "PageIndex", 1 }, { "PageSize", 1 } });
            Assert.Single(rows);
        }

        [Fact]
        public void WechatVisitorBindsAPhone()
        {
            // Gives a random eleven-digit phone starting with 138, so runs don't collide on the
            // phone.
            string phone = "138" + new Random().Next(10000000, 100000000);
            string openId = "o" + Guid.NewGuid().ToString("N");
            // Every call shares this session key. On the first call the session is empty, so the
            // visitor is signed in through X-Open-Id with staff 111 as its KF and stored in the
            // session.
            var session = ("X-Session-Key", "web:" + openId);
            var visitor = new[] { ("X-Company-Code", comCode), session, ("X-Open-Id", openId), ("X-Staff-Id", "111") };
            Assert.Equal(0, (int)WebStart.Post("H5/SendVerifyCode", new JObject { { "Phone", phone } }, visitor).Item2["ResponseId"]);
            // Reads the code that SendVerifyCode stored for this phone. The next call sends
            // whichever of two fixed codes differs from it.
            string code = RedisForVerifyCode.GetVerifyCode(phone);
            var (_, body) = WebStart.Post("H5/BindPhone", new JObject { { "Phone", phone }, { "VerifyCode", code == "123456" ? "654321" : "123456" } }, visitor);
            Assert.Equal("验证码错误", (string)body["Message"]);
            (_, body) = WebStart.Post("H5/BindPhone", new JObject { { "Phone", phone }, { "VerifyCode", code } }, visitor);
            Assert.Equal(0, (int)body["ResponseId"]);

            // The bound member row carries the visitor's OpenId and its staff's Id and name, plus
            // the shop id expected for this company's data.
            var member = NewMem.DAL.DALFactory<NewMem.DAL.Member>.Instance.FindByCondition("CompanyCode='" + comCode + "' AND Phone='" + phone + "'");
            Assert.Equal((openId, 111, "李娜", 101), (member.OpenId, member.KFId, member.KFName, member.ShopId));
            (_, body) = WebStart.Post("H5/MemberMainInfo", new JObject(), ("X-Company-Code", comCode), session);
            Assert.Equal(member.Id, (int)body["Data"]["Id"]);
        }
    }
}
