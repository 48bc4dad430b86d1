using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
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
        public const string Url = "http://127.0.0.1:5091/";
        private readonly Process process;
        private static readonly HttpClient client = new HttpClient();

        public WebStart()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            var config = dir.Parent.Name;
            while (!File.Exists(Path.Combine(dir.FullName, "NewMem.sln")))
                dir = dir.Parent;
            var dll = Path.Combine(dir.FullName, "web", "bin", config, "net10.0", "NewMem.Web.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls " + Url) { RedirectStandardOutput = true });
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

        public static (int, JObject) Post(string path, JObject body, params (string, string)[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Url + path) { Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json") };
            foreach (var (name, value) in headers)
                request.Headers.Add(name, value);
            var response = client.Send(request);
            var text = response.Content.ReadAsStringAsync().Result;
            return ((int)response.StatusCode, text == "" ? null : JObject.Parse(text));
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    public class WebStartTests : IClassFixture<WebStart>
    {
        private readonly string comCode = TestData.NewPlatformCompany();

        [Fact]
        public void JobsRunThroughTheStart()
        {
            var (status, body) = WebStart.Post("Member/AllRootCates", new JObject(), ("X-Company-Code", comCode));
            Assert.Equal(200, status);
            Assert.Equal(2, ((JArray)body["Data"]).Count);

            (status, body) = WebStart.Post("App/GetIMToken", new JObject(), ("X-Company-Code", comCode), ("X-Staff-Id", "111"));
            Assert.Equal("kf_" + comCode + "_111", (string)body["Data"]["UserId"]);
            (status, _) = WebStart.Post("App/GetIMToken", new JObject(), ("X-Company-Code", comCode), ("X-Staff-Id", "112"));
            Assert.Equal(401, status);

            (status, body) = WebStart.Post("MsgSend/AddMpCard", new JObject { { "token", comCode }, { "data", new JObject { { "card_id", "nope" } } } }, ("X-Company-Code", comCode));
            Assert.Equal(8, (int)body["ResponseId"]);

            var id = NewMem.DAL.DALFactory<NewMem.DAL.Member>.Instance.InsertRetIdentity(new MemberInfo { CompanyCode = comCode, Phone = "" });
            (status, body) = WebStart.Post("H5/GetIMToken1", new JObject(), ("X-Company-Code", comCode), ("X-Member-Id", id.ToString()));
            Assert.Equal("", (string)body["Data"]["Token"]);
            (status, _) = WebStart.Post("H5/GetIMToken1", new JObject(), ("X-Company-Code", "other"), ("X-Member-Id", id.ToString()));
            Assert.Equal(401, status);
        }
    }
}
