// Stand-in server for the outside systems NewMem talks to, which can't be had here: the company platform
// (ERP), the WeChat official-account API, the SMS gateway and the IM cloud. One small ASP.NET Core server
// doing the real work of each call on its own in-memory data: data.json loaded at start, plus what callers
// send. Contract: /erp (Erp.cs), /wx (Wechat.cs), /sms and /im (SmsIm.cs).
// Start: dotnet run --project stubs -- --urls http://127.0.0.1:5170   (scripts/services does this).
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Stubs;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
var app = builder.Build();

var dataFile = new[] { Path.Combine(AppContext.BaseDirectory, "data.json"),
                       Path.Combine(app.Environment.ContentRootPath, "data.json"),
                       Path.Combine(app.Environment.ContentRootPath, "stubs", "data.json") }.First(File.Exists);
State.Load(dataFile);

app.MapErp();
app.MapWechat();
app.MapSmsIm();
app.MapGet("/img/default.png", () => Results.Bytes(Convert.FromBase64String(
    "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="), "image/png"));
app.Run();

namespace Stubs
{
    /// <summary>A company on the platform: its official account, cards and the ERP's lists.</summary>
    sealed class Company
    {
        public string Code, Token, AppId, AppSecret, NickName, HeadImg, AccessToken, Ticket;
        public JsonArray Cards, Branchs, Users, Categorys, Products;

        public static Company FromData(JsonObject d, string code) => new()
        {
            Code = code, Token = H.S(d["Token"]), AppId = H.S(d["AppId"]), AppSecret = H.S(d["AppSecret"]),
            NickName = H.S(d["NickName"]), HeadImg = H.S(d["HeadImg"]),
            Cards = H.Arr(d["Cards"]), Branchs = H.Arr(d["Branchs"]), Users = H.Arr(d["Users"]),
            Categorys = H.Arr(d["Categorys"]), Products = H.Arr(d["Products"]),
            AccessToken = H.Rand(64), Ticket = H.Rand(64),
        };

        public bool HasCard(string cardId) => cardId != "" && Cards.Any(x => H.S(x["CardId"]) == cardId);
    }

    /// <summary>An uploaded material (image/voice/video/thumb) or a news (articles) of one account.</summary>
    sealed class Material { public string Company, Kind, Url; public JsonArray Articles; }

    static class State
    {
        public static readonly object L = new();
        public static JsonObject Im;
        public static readonly Dictionary<string, JsonObject> Seed = new();        // data-file companies
        public static readonly Dictionary<string, Company> Companies = new();
        public static readonly List<JsonObject> Orders = new();
        public static readonly List<JsonObject> TmpMsgs = new();
        public static readonly Dictionary<string, JsonObject> PayOrders = new();   // by OrderCode
        public static readonly Dictionary<string, Material> Media = new();         // by media_id
        public static readonly Dictionary<string, string> ImTokens = new();        // userId -> token
        static int nextId;
        static long nextMsgId = 3_000_000_000L;

        public static void Load(string file)
        {
            var root = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
            Im = root["Im"]!.AsObject();
            foreach (var n in root["Companies"]!.AsArray())
            {
                var d = n!.AsObject();
                var code = H.S(d["CompanyCode"]);
                Seed[code] = d;
                Companies[code] = Company.FromData(d, code);
            }
            // generated ids (ProId, tmp msg Id, ...) start above every id in the data file
            nextId = Companies.Values.SelectMany(c => c.Branchs.Concat(c.Users).Concat(c.Categorys).Concat(c.Products))
                .Select(x => H.I(x["Id"] ?? x["ProId"]) ?? 0).DefaultIfEmpty(0).Max() + 1000;
        }

        public static int NextId() => ++nextId;
        public static long NextMsgId() => ++nextMsgId;

        public static Company ByCode(string code) => code != null && Companies.TryGetValue(code, out var c) ? c : null;
        public static Company ByToken(string t) => string.IsNullOrEmpty(t) ? null : Companies.Values.FirstOrDefault(c => c.Token == t);
        public static Company ByAccessToken(string t) => string.IsNullOrEmpty(t) ? null : Companies.Values.FirstOrDefault(c => c.AccessToken == t);
        public static Company ByAppId(string a) => string.IsNullOrEmpty(a) ? null : Companies.Values.FirstOrDefault(c => c.AppId == a);

        /// <summary>Forgets what callers left for a company (used when a test company is copied afresh).</summary>
        public static void Forget(string code)
        {
            Orders.RemoveAll(o => H.S(o["CompanyCode"]) == code);
            TmpMsgs.RemoveAll(o => H.S(o["CompanyCode"]) == code);
            foreach (var k in PayOrders.Where(p => H.S(p.Value["CompanyCode"]) == code).Select(p => p.Key).ToList()) PayOrders.Remove(k);
            foreach (var k in Media.Where(p => p.Value.Company == code).Select(p => p.Key).ToList()) Media.Remove(k);
        }
    }

    /// <summary>Small helpers for JSON in and out.</summary>
    static class H
    {
        static readonly JsonSerializerOptions Opts = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static IResult Json(JsonNode n) => Results.Text(n.ToJsonString(Opts), "application/json; charset=utf-8");

        /// <summary>The request body as JSON, or null when it isn't JSON.</summary>
        public static async Task<JsonNode> Body(HttpRequest req)
        {
            try { return await JsonNode.ParseAsync(req.Body); } catch (Exception) { return null; }
        }

        /// <summary>A string value (a number is given as its text); "" when missing.</summary>
        public static string S(JsonNode n) => n is JsonValue v ? (v.ToString() ?? "").Trim() : "";

        /// <summary>An int value, given as a number or a numeric string; null otherwise.</summary>
        public static int? I(JsonNode n)
        {
            if (n is not JsonValue v) return null;
            if (v.TryGetValue<int>(out var i)) return i;
            if (v.TryGetValue<decimal>(out var d) && d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue) return (int)d;
            if (v.TryGetValue<JsonElement>(out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetDecimal(out d) && d == Math.Floor(d)) return (int)d;
            return int.TryParse(S(n), out i) ? i : null;
        }

        public static JsonArray Arr(JsonNode n) => n is JsonArray a ? a.DeepClone().AsArray() : new JsonArray();

        public static string Rand(int bytes) =>
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).Replace('+', '-').Replace('/', '_').TrimEnd('=');

        public static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

        public static string Base(HttpRequest req) => $"{req.Scheme}://{req.Host}";
    }
}
