/*
 * Shared helpers for reading configuration from appsettings.json, building JSON result strings,
 * paging in memory, converting lists to DataTables, making order codes, drawing barcode and QR
 * images, and calling SMS and WeChat services. Image methods take a ZXing pixel buffer, copy it
 * into a SkiaSharp bitmap with ToBitmap, and pass it to SavePng, which writes a PNG under the
 * configured FileFolder and returns a path built from the same setting. FileFolder, SavePng,
 * SendSms and GetWechatSign all read their base paths or URLs through App.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using ZXing;

namespace NewMem.utility
{
    /// <summary>
    /// 公共方法
    /// </summary>
    public static class Commons
    {
        /// <summary>
        /// Random is shared and not thread-safe, so CreateOrderCode locks on it.
        /// </summary>
        private static readonly Random random = new Random();
        /// <summary>
        /// The settings file is parsed once, on the first App call. Later edits to the file are not
        /// seen by the running process.
        /// </summary>
        private static readonly Lazy<JObject> settings = new Lazy<JObject>(() =>
            JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))));

        /// <summary>
        /// 读取配置(程序目录下appsettings.json)
        /// </summary>
        public static string App(string key)
        {
            // Key lookup is case-insensitive. A missing key returns "", and an object or array
            // value comes back as JSON text.
            return settings.Value.GetValueExt(key);
        }

        /// <summary>
        /// 文件目录(配置FileFolder下的子目录,不存在则创建)
        /// </summary>
        public static string FileFolder(string subFolder)
        {
            // If FileFolder is an absolute path, Path.Combine drops the program directory and uses
            // it as given.
            string dir = Path.Combine(AppContext.BaseDirectory, App("FileFolder"), subFolder);
            // CreateDirectory does nothing when the directory already exists, so calling this on
            // every save is harmless.
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// 返回状态和提示信息
        /// </summary>
        public static string ShowMessage(StatusEnum status, string msg = "")
        {
            // ResponseId holds the enum's number, so StatusEnum.参数错误 serializes as 2.
            return JsonConvert.SerializeObject(new ResultMessage { ResponseId = (int)status, Message = msg });
        }

        /// <summary>
        /// 返回状态、数据和提示信息
        /// </summary>
        public static string ShowMessageData(StatusEnum status, object data, string msg)
        {
            return JsonConvert.SerializeObject(new ResultMessage { ResponseId = (int)status, Message = msg, Data = data });
        }

        /// <summary>
        /// 内存分页,填写总行数和总页数
        /// </summary>
        public static JArray GetPagingInfo(JArray all, PageInfo page)
        {
            // Totals are set from the full array before slicing, so TotalRows and TotalPages
            // describe all rows, not just the page.
            page.SetTotalRows(all.Count);
            // PageIndex is 1-based. With PageIndex 3 and PageSize 15, 30 rows are skipped and 15
            // taken. A page past the end yields an empty array, and a non-positive PageIndex makes
            // Skip ignore the negative count.
            return new JArray(all.Skip((page.PageIndex - 1) * page.PageSize).Take(page.PageSize));
        }

        /// <summary>
        /// List转DataTable,列为对象的属性
        /// </summary>
        public static DataTable ConvertToDataTable<T>(List<T> list)
        {
            // The table name is the type name, and there is one column per public property.
            var dt = new DataTable(typeof(T).Name);
            var props = typeof(T).GetProperties();
            foreach (var p in props)
                dt.Columns.Add(p.Name, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType);
            foreach (var item in list)
                dt.Rows.Add(props.Select(p => p.GetValue(item) ?? DBNull.Value).ToArray());
            return dt;
        }

        /// <summary>
        /// 生成单号:类型+时间+4位随机数
        /// </summary>
        public static string CreateOrderCode(int type)
        {
            // The result is the type number, 17 timestamp digits down to milliseconds, and a
            // random number from 1000 to 9999 (the upper bound of Next is exclusive). For type 3
            // that gives 22 characters.
            lock (random)
                return type + DateTime.Now.ToString("yyyyMMddHHmmssfff") + random.Next(1000, 10000);
        }

        /// <summary>
        /// 本机IP
        /// </summary>
        public static string GetIp
        {
            get
            {
                var ip = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                return (ip ?? IPAddress.Loopback).ToString();
            }
        }

        /// <summary>
        /// 生成条形码(Code128)图片,保存在FileFolder/BarCode下,返回图片路径
        /// </summary>
        public static string CreateBarCode(int width, int height, string text)
        {
            // PureBarcode leaves out the human-readable text under the bars. Width and height are
            // in pixels.
            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.CODE_128,
                Options = new ZXing.Common.EncodingOptions { Width = width, Height = height, PureBarcode = true }
            };
            // The bitmap is disposed only after SavePng has written the file.
            using (var bitmap = ToBitmap(writer.Write(text)))
                return SavePng(bitmap, "BarCode");
        }

        /// <summary>
        /// 生成二维码图片,微信卡券的保存在FileFolder/WXCard下,其它在FileFolder/QRCode下,返回图片路径
        /// </summary>
        public static string CreateQRCode1(string url, int size, int pathType = 0)
        {
            // Only PathTypeEnum.WXCardPath selects the WXCard folder; any other pathType goes to
            // QRCode.
            using (var bitmap = ToBitmap(QRCodeWriter(size).Write(url)))
                return SavePng(bitmap, pathType == (int)NewMem.Model.PathTypeEnum.WXCardPath ? "WXCard" : "QRCode");
        }

        /// <summary>
        /// 生成微信支付商家券二维码图片,二维码下方写券名,保存在FileFolder/QRCode下,返回图片路径
        /// </summary>
        public static string CreateWechatPayCouponQRCode(string url, string couponName)
        {
            // This is an extra white strip under the 400-pixel QR code that holds the coupon name.
            const int nameHeight = 60;
            using (var qr = ToBitmap(QRCodeWriter(400).Write(url)))
            using (var bitmap = new SKBitmap(qr.Width, qr.Height + nameHeight))
            using (var canvas = new SKCanvas(bitmap))
            using (var typeface = SKTypeface.FromFile(FontFile))
            using (var font = new SKFont(typeface, 28))
            using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
            {
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(qr, 0, 0);
                float textWidth = font.MeasureText(couponName);
                // Text wider than the bitmap minus a 20-pixel margin is scaled down in proportion.
                // With width 400 and a name measuring 500 at size 28, the size becomes 28*380/500
                // = 21.28.
                if (textWidth > bitmap.Width - 20)
                    font.Size = font.Size * (bitmap.Width - 20) / textWidth;
                // Text is centred horizontally. The baseline sits halfway down the strip plus half
                // the font size, so at size 28 it is 44 pixels below the QR code's bottom edge.
                canvas.DrawText(couponName, bitmap.Width / 2f, qr.Height + (nameHeight + font.Size) / 2, SKTextAlign.Center, font, paint);
                return SavePng(bitmap, "QRCode");
            }
        }

        /// <summary>
        /// 中文字体(Debian的fonts-wqy-microhei)
        /// </summary>
        private const string FontFile = "/usr/share/fonts/truetype/wqy/wqy-microhei.ttc";

        /// <summary>
        /// Margin 1 keeps a thin quiet zone. UTF-8 lets non-ASCII URLs and text be encoded.
        /// </summary>
        private static BarcodeWriterPixelData QRCodeWriter(int size)
        {
            return new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new ZXing.QrCode.QrCodeEncodingOptions { Width = size, Height = size, Margin = 1, CharacterSet = "UTF-8" }
            };
        }

        /// <summary>
        /// The pixel bytes are copied raw, so the SkiaSharp format must match ZXing's
        /// four-byte-per-pixel layout. The caller owns and disposes the returned bitmap.
        /// </summary>
        private static SKBitmap ToBitmap(ZXing.Rendering.PixelData pixelData)
        {
            var bitmap = new SKBitmap(new SKImageInfo(pixelData.Width, pixelData.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
            Marshal.Copy(pixelData.Pixels, 0, bitmap.GetPixels(), pixelData.Pixels.Length);
            return bitmap;
        }

        /// <summary>
        /// 保存为PNG文件,返回相对程序目录的路径
        /// </summary>
        private static string SavePng(SKBitmap bitmap, string subFolder)
        {
            // A GUID name keeps concurrent saves into the same folder from colliding.
            string fileName = Guid.NewGuid().ToString("N") + ".png";
            using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
            using (var stream = File.Create(Path.Combine(FileFolder(subFolder), fileName)))
                data.SaveTo(stream);
            // The returned path joins the FileFolder setting, the subfolder and the file name with
            // forward slashes, not the full disk path.
            return App("FileFolder") + "/" + subFolder + "/" + fileName;
        }

        /// <summary>
        /// 发送短信,返回短信网关的结果(ResponseID为0表示成功)
        /// </summary>
        public static string SendSms(string phone, string tpl, JObject para, string tplId, string companyCode)
        {
            // Para is embedded as a nested JSON object, not as a string.
            var body = new JObject { { "Phone", phone }, { "Tpl", tpl }, { "TplId", tplId }, { "Para", para }, { "CompanyCode", companyCode } };
            // "send" is appended directly, so SmsUrl must end with a slash. The gateway's raw
            // response text is returned unparsed.
            return HttpHelper.Post(App("SmsUrl") + "send", body.ToString());
        }

        /// <summary>
        /// 微信JS-SDK页面签名
        /// </summary>
        public static JObject GetWechatSign(string appId, string appSecret, string url)
        {
            // Endpoint paths are appended directly, so WechatUrl must end with a slash.
            string wxUrl = App("WechatUrl");
            // A new access_token is requested on every call; nothing is cached.
            var token = JObject.Parse(HttpHelper.Get(wxUrl + "cgi-bin/token?grant_type=client_credential&appid=" + Uri.EscapeDataString(appId) + "&secret=" + Uri.EscapeDataString(appSecret)));
            // A reply without errcode counts as 0, so only an explicit non-zero code throws.
            if (token.GetValueExt<int>("errcode", 0) != 0)
                throw new MyException("获取access_token失败:" + token.GetValueExt("errmsg"));
            var ticket = JObject.Parse(HttpHelper.Get(wxUrl + "cgi-bin/ticket/getticket?type=jsapi&access_token=" + token.GetValueExt("access_token")));
            if (ticket.GetValueExt<int>("errcode", 0) != 0)
                throw new MyException("获取jsapi_ticket失败:" + ticket.GetValueExt("errmsg"));
            string nonceStr = Guid.NewGuid().ToString("N");
            string timestamp = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
            // The four fields are concatenated in this fixed order with the page url unescaped,
            // and the SHA-1 of that string in lowercase hex is the signature.
            string str = "jsapi_ticket=" + ticket.GetValueExt("ticket") + "&noncestr=" + nonceStr + "&timestamp=" + timestamp + "&url=" + url;
            string signature = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(str))).ToLower();
            // The returned object carries the nonce and timestamp used for the signature, so the
            // page can pass the same values back.
            return new JObject { { "appId", appId }, { "timestamp", timestamp }, { "nonceStr", nonceStr }, { "signature", signature } };
        }
    }
}
