// Stand-in for the WeChat official-account API, which can't be had here: access token, jsapi ticket,
// materials (images, news), card content and mass send, answered in WeChat's own shapes ({"errcode",...}).
using System.Text.Json.Nodes;

namespace Stubs
{
    static class Wechat
    {
        static IResult Err(int code, string msg) => H.Json(new JsonObject { ["errcode"] = code, ["errmsg"] = msg });
        static IResult BadToken() => Err(40001, "invalid credential");
        static IResult NoMedia() => Err(40007, "invalid media_id");
        static IResult NoCard() => Err(40056, "invalid card id");

        /// <summary>The address an uploaded file is given (the file itself is not kept).</summary>
        static string FileUrl(HttpRequest req, IFormFile f) => H.Base(req) + "/wx/file/" + H.Hex(16) + Path.GetExtension(f.FileName ?? "").ToLowerInvariant();

        static async Task<IFormFile> Media(HttpRequest req)
        {
            if (!req.HasFormContentType) return null;
            var f = (await req.ReadFormAsync()).Files["media"];
            return f == null || f.Length == 0 ? null : f;
        }

        static string NewsUrl(HttpRequest req, string mediaId, int i) => $"{H.Base(req)}/wx/news/{mediaId}/{i}";

        public static void MapWechat(this WebApplication app)
        {
            var L = State.L;

            // access token of an official account
            app.MapGet("/wx/cgi-bin/token", (string grant_type, string appid, string secret) =>
            {
                if (grant_type != "client_credential") return Err(40002, "invalid grant_type");
                lock (L)
                {
                    var c = State.ByAppId(appid);
                    if (c == null || c.AppSecret != secret) return Err(40125, "invalid appsecret");
                    // This gives back the same AccessToken for the process's whole life, while
                    // WeChat issues a new token on each call and retires the old one; an unknown
                    // appid also gets 40125 here, where WeChat answers 40013.
                    return H.Json(new JsonObject { ["access_token"] = c.AccessToken, ["expires_in"] = 7200 });
                }
            });

            // jsapi ticket (behind the page signature)
            app.MapGet("/wx/cgi-bin/ticket/getticket", (string access_token) =>
            {
                lock (L)
                {
                    var c = State.ByAccessToken(access_token);
                    if (c == null) return BadToken();
                    return H.Json(new JsonObject { ["errcode"] = 0, ["errmsg"] = "ok", ["ticket"] = c.Ticket, ["expires_in"] = 7200 });
                }
            });

            // permanent material (image, voice, video, thumb)
            app.MapPost("/wx/cgi-bin/material/add_material", async (HttpRequest req, string access_token, string type) =>
            {
                string code;
                lock (L) code = State.ByAccessToken(access_token)?.Code;
                if (code == null) return BadToken();
                type = string.IsNullOrEmpty(type) ? "image" : type;
                if (type is not ("image" or "voice" or "video" or "thumb")) return Err(40004, "invalid media type");
                var f = await Media(req);
                if (f == null) return Err(41005, "media data missing");
                // Video needs no description field here, unlike WeChat, and a url comes back for
                // every type, where WeChat returns one only for images.
                var url = FileUrl(req, f);
                var mediaId = H.Rand(32);
                lock (L) State.Media[mediaId] = new Material { Company = code, Kind = type, Url = url };
                return H.Json(new JsonObject { ["media_id"] = mediaId, ["url"] = url });
            }).DisableAntiforgery();

            // image inside a news' content
            app.MapPost("/wx/cgi-bin/media/uploadimg", async (HttpRequest req, string access_token) =>
            {
                lock (L) if (State.ByAccessToken(access_token) == null) return BadToken();
                // Any file type or size is accepted here; WeChat takes only jpg or png files of up
                // to 1 MB.
                var f = await Media(req);
                if (f == null) return Err(41005, "media data missing");
                return H.Json(new JsonObject { ["url"] = FileUrl(req, f) });
            }).DisableAntiforgery();

            // news material
            app.MapPost("/wx/cgi-bin/material/add_news", async (HttpRequest req, string access_token) =>
            {
                var b = await H.Body(req);
                lock (L)
                {
                    var c = State.ByAccessToken(access_token);
                    if (c == null) return BadToken();
                    if (b == null) return Err(47001, "data format error");
                    if (b["articles"] is not JsonArray arts || arts.Count == 0) return Err(44003, "empty news data");
                    var mediaId = H.Rand(32);
                    State.Media[mediaId] = new Material { Company = c.Code, Kind = "news", Articles = arts.DeepClone().AsArray() };
                    return H.Json(new JsonObject { ["media_id"] = mediaId });
                }
            });

            // a material back: a news' articles, or an image's url
            app.MapPost("/wx/cgi-bin/material/get_material", async (HttpRequest req, string access_token) =>
            {
                var b = await H.Body(req);
                lock (L)
                {
                    var c = State.ByAccessToken(access_token);
                    if (c == null) return BadToken();
                    var id = H.S(b?["media_id"]);
                    if (!State.Media.TryGetValue(id, out var m) || m.Company != c.Code) return NoMedia();
                    // Here an image comes back as JSON holding a url, whereas WeChat returns the
                    // file's bytes.
                    if (m.Kind != "news") return H.Json(new JsonObject { ["errcode"] = 0, ["url"] = m.Url });
                    var items = new JsonArray();
                    for (var i = 0; i < m.Articles.Count; i++)
                    {
                        var a = m.Articles[i] is JsonObject o ? o.DeepClone().AsObject() : new JsonObject();
                        a["url"] = NewsUrl(req, id, i);
                        items.Add(a);
                    }
                    return H.Json(new JsonObject { ["news_item"] = items });
                }
            });

            // a card's content for a news
            app.MapPost("/wx/card/mpnews/gethtml", async (HttpRequest req, string access_token) =>
            {
                var b = await H.Body(req);
                lock (L)
                {
                    var c = State.ByAccessToken(access_token);
                    if (c == null) return BadToken();
                    var cardId = H.S(b?["card_id"]);
                    if (!c.HasCard(cardId)) return NoCard();
                    var content = $"<iframe class=\"res_iframe card_iframe js_editor_card\" data-src=\"{H.Base(req)}/wx/card/show?appid={c.AppId}&card_id={cardId}\" frameborder=\"0\"></iframe>";
                    return H.Json(new JsonObject { ["errcode"] = 0, ["errmsg"] = "ok", ["content"] = content });
                }
            });

            // mass send to a list of openids
            app.MapPost("/wx/cgi-bin/message/mass/send", async (HttpRequest req, string access_token) =>
            {
                var b = await H.Body(req);
                lock (L)
                {
                    var c = State.ByAccessToken(access_token);
                    if (c == null) return BadToken();
                    if (b is not JsonObject o) return Err(47001, "data format error");
                    // A single openid passes here; WeChat's mass send rejects a list of fewer than
                    // two with 40130.
                    if (o["touser"] is not JsonArray to || to.Count == 0 || to.Any(x => H.S(x) == "")) return Err(40130, "invalid openid list size");
                    var type = H.S(o["msgtype"]);
                    switch (type)
                    {
                        case "mpnews":
                        case "image":
                            var id = H.S(o[type]?["media_id"]);
                            if (!State.Media.TryGetValue(id, out var m) || m.Company != c.Code || (m.Kind == "news") != (type == "mpnews")) return NoMedia();
                            break;
                        case "wxcard":
                            if (!c.HasCard(H.S(o["wxcard"]?["card_id"]))) return NoCard();
                            break;
                        case "text":
                            if (H.S(o["text"]?["content"]) == "") return Err(44004, "empty content");
                            break;
                        default:
                            return Err(40008, "invalid message type");
                    }
                    return H.Json(new JsonObject { ["errcode"] = 0, ["errmsg"] = "send job submission success", ["msg_id"] = State.NextMsgId() });
                }
            });

        }
    }
}
