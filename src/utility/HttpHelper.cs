/*
 * Sends synchronous HTTP GET and POST requests through one shared HttpClient and returns the
 * response body as text. Get and the JSON and file Post overloads all end in the HttpContent
 * overload of Post or in Send, and Send blocks until the body is read.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;

namespace NewMem.utility
{
    /// <summary>
    /// HTTP请求
    /// </summary>
    public static class HttpHelper
    {
        /// <summary>
        /// A single client is reused for every request rather than one per call.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        public static string Get(string url)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, url));
        }

        public static string Post(string url, string json)
        {
            // The body is sent as UTF-8 with the application/json content type.
            return Post(url, new StringContent(json, Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// 以表单上传本地文件
        /// </summary>
        public static string PostFile(string url, string field, string fileName, string localName)
        {
            var form = new MultipartFormDataContent();
            // The whole file is read into memory. fileName is the name reported in the form, and
            // localName is the path on disk.
            form.Add(new ByteArrayContent(File.ReadAllBytes(localName)), field, fileName);
            return Post(url, form);
        }

        public static string Post(string url, HttpContent content, Dictionary<string, string> headers = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            // headers may be null. Request.Headers only takes request headers, so a content header
            // such as Content-Type makes Add throw.
            foreach (var kv in headers ?? new Dictionary<string, string>())
                request.Headers.Add(kv.Key, kv.Value);
            return Send(request);
        }

        private static string Send(HttpRequestMessage request)
        {
            // The status code is not checked, so error responses are returned as body text like
            // any other reply.
            using (var response = client.Send(request))
                return response.Content.ReadAsStringAsync().Result;
        }
    }
}
