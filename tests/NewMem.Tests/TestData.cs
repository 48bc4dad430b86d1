using System;
using System.IO;
using NewMem.utility;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using ZXing;

namespace NewMem.Tests
{
    /// <summary>
    /// Each test makes its own company code, so tests share no rows.
    /// </summary>
    public static class TestData
    {
        public static string NewCompany()
        {
            return "T" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// A company of its own on the platform stand-in, copied from C001; its platform token is its code.
        /// </summary>
        public static string NewPlatformCompany()
        {
            var comCode = NewCompany();
            HttpHelper.Post(Commons.App("ErpUrl") + "companies", new JObject { { "CompanyCode", comCode }, { "From", "C001" } }.ToString());
            return comCode;
        }

        public static JObject Parse(string result)
        {
            return JObject.Parse(result);
        }

        public static int Status(string result)
        {
            return JObject.Parse(result).Value<int>("ResponseId");
        }

        /// <summary>
        /// Decodes the barcode or QR code of a PNG that the program saved (path relative to the program's folder).
        /// </summary>
        public static string Decode(string path)
        {
            using (var bitmap = SKBitmap.Decode(Path.Combine(AppContext.BaseDirectory, path)))
            using (var gray = bitmap.Copy(SKColorType.Gray8))
            {
                var source = new RGBLuminanceSource(gray.Bytes, gray.Width, gray.Height, RGBLuminanceSource.BitmapFormat.Gray8);
                return new BarcodeReaderGeneric { Options = { TryHarder = true } }.Decode(source)?.Text;
            }
        }
    }
}
