// Stand-in for the company platform (ERP), which can't be had here: branches, staff, categories and
// products of each company, its official account's access token, cards and app id, template messages,
// order push and pay (billing: always unpaid). Answers in the envelope {"ResponseId","Message","Data"}.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs
{
    static class Erp
    {
        static IResult Ok(JsonNode data) => H.Json(new JsonObject { ["ResponseId"] = 0, ["Message"] = "", ["Data"] = data });
        static IResult No(string msg, JsonNode data = null) => H.Json(new JsonObject { ["ResponseId"] = 1, ["Message"] = msg, ["Data"] = data });

        /// <summary>A company's records of a list (orders, template messages).</summary>
        static IResult OfCompany(List<JsonObject> list, string companyCode)
        {
            lock (State.L)
            {
                if (State.ByCode(companyCode) == null) return No(NoCompany);
                return Ok(new JsonArray(list.Where(x => H.S(x["CompanyCode"]) == companyCode).Select(x => x.DeepClone()).ToArray()));
            }
        }
        const string NoCompany = "公司不存在";

        public static void MapErp(this WebApplication app)
        {
            var L = State.L;

            // a company of one's own, copied from a data-file company
            app.MapPost("/erp/companies", async (HttpRequest req) =>
            {
                var b = await H.Body(req);
                string code = H.S(b?["CompanyCode"]), from = H.S(b?["From"]);
                if (from == "") from = "C001";
                lock (L)
                {
                    if (code == "") return No("CompanyCode is required");
                    if (State.Seed.ContainsKey(code)) return No("数据文件中的公司不能被覆盖");
                    if (!State.Seed.TryGetValue(from, out var src)) return No("来源公司不存在");
                    var c = Company.FromData(src, code);
                    c.Token = code;
                    c.AppId = "wx" + H.Hex(8);
                    c.AppSecret = H.Hex(16);
                    State.Forget(code);               // copying again starts the company afresh
                    State.Companies[code] = c;
                    return Ok(new JsonObject { ["Token"] = c.Token, ["AppId"] = c.AppId, ["AppSecret"] = c.AppSecret });
                }
            });

            // categories, each with the ids of all categories below it
            app.MapGet("/erp/categorys", (string companyCode) =>
            {
                lock (L)
                {
                    var c = State.ByCode(companyCode);
                    if (c == null) return No(NoCompany);
                    var cats = c.Categorys.Select(x => (Id: H.I(x["Id"]) ?? 0, Parent: H.I(x["ParentId"]) ?? 0, Node: x)).ToList();
                    var list = new JsonArray();
                    foreach (var cat in cats)
                    {
                        var ids = new JsonArray();
                        var queue = new Queue<int>(new[] { cat.Id });
                        while (queue.Count > 0)
                        {
                            var p = queue.Dequeue();
                            foreach (var child in cats.Where(x => x.Parent == p && x.Id != p)) { ids.Add(child.Id.ToString()); queue.Enqueue(child.Id); }
                        }
                        var o = cat.Node.DeepClone().AsObject();
                        o["Ids"] = ids;
                        list.Add(o);
                    }
                    return Ok(list);
                }
            });

            // branches: type 0 stores only, type 1 with the head office
            app.MapGet("/erp/branchs", (string companyCode, int? type) =>
            {
                lock (L)
                {
                    var c = State.ByCode(companyCode);
                    if (c == null) return No(NoCompany);
                    var all = (type ?? 0) == 1;
                    return Ok(new JsonArray(c.Branchs.Where(x => all || H.I(x["IsBranch"]) == 1).Select(x => x.DeepClone()).ToArray()));
                }
            });

            // staff; those who have left only with withLeave=1
            app.MapGet("/erp/users", (string companyCode, int? withLeave) =>
            {
                lock (L)
                {
                    var c = State.ByCode(companyCode);
                    if (c == null) return No(NoCompany);
                    var all = (withLeave ?? 0) == 1;
                    return Ok(new JsonArray(c.Users.Where(x => all || H.I(x["IsLeave"]) != 1).Select(x => x.DeepClone()).ToArray()));
                }
            });

            // the official account behind a platform token / company
            app.MapGet("/erp/accessToken", (string token) =>
            {
                lock (L) { var c = State.ByToken(token); return c == null ? No("token无效") : Ok(c.AccessToken); }
            });
            app.MapGet("/erp/wxCards", (string token) =>
            {
                lock (L)
                {
                    var c = State.ByToken(token);
                    if (c == null) return No("token无效");
                    return Ok(new JsonObject { ["NickName"] = c.NickName, ["HeadImg"] = c.HeadImg, ["Cards"] = c.Cards.DeepClone() });
                }
            });
            app.MapGet("/erp/appId", (string companyCode) =>
            {
                lock (L) { var c = State.ByCode(companyCode); return c == null ? No(NoCompany) : Ok(c.AppId); }
            });

            // products
            app.MapGet("/erp/products", (string companyCode) =>
            {
                lock (L) { var c = State.ByCode(companyCode); return c == null ? No(NoCompany) : Ok(c.Products.DeepClone()); }
            });
            app.MapPost("/erp/products/insert", async (HttpRequest req) =>
            {
                var b = await H.Body(req);
                string code = H.S(b?["CompanyCode"]), name = H.S(b?["ProName"]);
                lock (L)
                {
                    var c = State.ByCode(code);
                    if (c == null) return No(NoCompany, 0);
                    if (name == "") return No("商品名称不能为空", 0);
                    if (c.Products.Any(x => H.S(x["ProName"]) == name)) return No("商品名称已存在", 0);
                    var id = State.NextId();
                    c.Products.Add(new JsonObject { ["ProId"] = id, ["ProName"] = name, ["SNCode"] = $"SN-{code}-{id:D4}", ["Price"] = 0 });
                    return Ok(id);
                }
            });
            app.MapPost("/erp/products/update", async (HttpRequest req) =>
            {
                var b = await H.Body(req);
                string code = H.S(b?["CompanyCode"]), name = H.S(b?["ProName"]);
                var proId = H.I(b?["ProId"]);
                lock (L)
                {
                    var c = State.ByCode(code);
                    if (c == null) return No(NoCompany);
                    var p = c.Products.FirstOrDefault(x => H.I(x["ProId"]) == proId);
                    if (p == null) return No("商品不存在");
                    if (name == "") return No("商品名称不能为空");
                    if (c.Products.Any(x => x != p && H.S(x["ProName"]) == name)) return No("商品名称已存在");
                    p["ProName"] = name;
                    return Ok(proId);
                }
            });
            app.MapPost("/erp/products/delete", async (HttpRequest req) =>
            {
                var b = await H.Body(req);
                var code = H.S(b?["CompanyCode"]);
                var proId = H.I(b?["ProId"]);
                lock (L)
                {
                    var c = State.ByCode(code);
                    if (c == null) return No(NoCompany);
                    var p = c.Products.FirstOrDefault(x => H.I(x["ProId"]) == proId);
                    if (p == null) return No("商品不存在");
                    var used = State.Orders.Any(o => H.S(o["CompanyCode"]) == code && o["Details"] is JsonArray ds
                                                     && ds.Any(d => d != null && H.I(d["ProId"]) == proId));
                    if (used) return No("ERP有业务运行");
                    c.Products.Remove(p);
                    return Ok(proId);
                }
            });

            // order push: one order per (CompanyCode, OrderCode), a second push replaces it
            app.MapPost("/erp/orders", async (HttpRequest req) =>
            {
                if (await H.Body(req) is not JsonObject o) return No("订单格式错误");
                string code = H.S(o["CompanyCode"]), orderCode = H.S(o["OrderCode"]);
                if (orderCode == "") return No("OrderCode is required");
                if (code == "") return No("CompanyCode is required");
                lock (L)
                {
                    if (State.ByCode(code) == null) return No(NoCompany);
                    var i = State.Orders.FindIndex(x => H.S(x["CompanyCode"]) == code && H.S(x["OrderCode"]) == orderCode);
                    if (i >= 0) State.Orders[i] = o; else State.Orders.Add(o);
                    return Ok(orderCode);
                }
            });
            app.MapGet("/erp/orders", (string companyCode) => OfCompany(State.Orders, companyCode));

            // template messages: recorded with an Id
            app.MapPost("/erp/tmpMsgs", async (HttpRequest req) =>
            {
                if (await H.Body(req) is not JsonObject o) return No("消息格式错误");
                var code = H.S(o["CompanyCode"]);
                lock (L)
                {
                    if (State.ByCode(code) == null) return No(NoCompany);
                    if (o["Type"] == null || H.S(o["Type"]) == "") return No("Type is required");
                    var id = State.NextId();
                    o["Id"] = id;
                    o["ReceivedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");   // the caller's own fields are kept as sent
                    State.TmpMsgs.Add(o);
                    return Ok(id);
                }
            });
            app.MapGet("/erp/tmpMsgs", (string companyCode) => OfCompany(State.TmpMsgs, companyCode));

            // pay: billing stand-in, the pay order stays unpaid
            app.MapPost("/erp/pay", async (HttpRequest req) =>
            {
                var b = await H.Body(req);
                string openId = H.S(b?["OpenId"]), code = H.S(b?["CompanyCode"]), orderCode = H.S(b?["OrderCode"]);
                var fee = H.I(b?["TotalFee"]) ?? 0;
                lock (L)
                {
                    var c = State.ByCode(code);
                    if (c == null) return No(NoCompany);
                    if (openId == "") return No("OpenId is required");
                    if (fee <= 0) return No("金额必须大于0");
                    if (orderCode == "") return No("OrderCode is required");
                    string prepay = "wx" + DateTime.Now.ToString("yyyyMMddHHmmss") + H.Hex(10), nonce = H.Hex(16),
                           ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                    var signed = $"appId={c.AppId}&nonceStr={nonce}&package=prepay_id={prepay}&signType=MD5&timeStamp={ts}&key={c.AppSecret}";
                    var sign = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(signed)));
                    State.PayOrders[orderCode] = new JsonObject
                    {
                        ["OpenId"] = openId, ["CompanyCode"] = code, ["OrderCode"] = orderCode, ["TotalFee"] = fee,
                        ["Ip"] = H.S(b?["Ip"]), ["Body"] = H.S(b?["Body"]), ["PrepayId"] = prepay, ["Paid"] = false,
                        ["Time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    };
                    return Ok(new JsonObject
                    {
                        ["appId"] = c.AppId, ["timeStamp"] = ts, ["nonceStr"] = nonce, ["package"] = "prepay_id=" + prepay,
                        ["signType"] = "MD5", ["paySign"] = sign,
                    });
                }
            });
            app.MapGet("/erp/pay", (string orderCode) =>
            {
                lock (L) { return State.PayOrders.TryGetValue(orderCode ?? "", out var p) ? Ok(p.DeepClone()) : No("支付单不存在"); }
            });
        }
    }
}
