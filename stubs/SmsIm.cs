// Stand-in for the SMS gateway and the IM cloud, which can't be had here: a send to a well-formed phone
// succeeds, IM user tokens are issued once per user id.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Stubs
{
    static class SmsIm
    {
        public static void MapSmsIm(this WebApplication app)
        {
            var L = State.L;

            // SMS
            app.MapPost("/sms/send", async (HttpRequest req) =>
            {
                var b = await H.Body(req);
                if (b is not JsonObject o) return H.Json(new JsonObject { ["ResponseID"] = 1, ["Message"] = "参数错误" });
                if (!Regex.IsMatch(H.S(o["Phone"]), @"^\d{11}$")) return H.Json(new JsonObject { ["ResponseID"] = 1, ["Message"] = "手机号错误" });
                return H.Json(new JsonObject { ["ResponseID"] = 0, ["Message"] = "发送成功" });
            });
            // IM user token
            app.MapPost("/im/user/getToken.json", async (HttpRequest req) =>
            {
                string key = req.Headers["App-Key"], secret = req.Headers["App-Secret"];
                if (key != H.S(State.Im["AppKey"]) || secret != H.S(State.Im["AppSecret"]))
                    return H.Json(new JsonObject { ["code"] = 401, ["errorMessage"] = "invalid app key or secret" });
                var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
                var userId = (form?["userId"].ToString() ?? "").Trim();
                if (userId == "") return H.Json(new JsonObject { ["code"] = 400, ["errorMessage"] = "userId is required" });
                string token;
                lock (L)
                {
                    if (!State.ImTokens.TryGetValue(userId, out token))
                        State.ImTokens[userId] = token = H.Rand(48) + "@" + H.Hex(3) + ".im.newmem";
                }
                return H.Json(new JsonObject { ["code"] = 200, ["userId"] = userId, ["token"] = token });
            }).DisableAntiforgery();
        }
    }
}
