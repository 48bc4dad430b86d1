/*
 * Calls the IM cloud user API at the base address from the ImUrl setting. A User keeps the app key
 * and secret given to its constructor and sends them as headers with each token request. Each
 * request posts the user fields as a form and deserializes the JSON reply into a TokenResult.
 */
using System.Collections.Generic;
using System.Net.Http;
using NewMem.utility;
using Newtonsoft.Json;

namespace NewMem.IM.methods
{
    /// <summary>
    /// IM云用户接口,地址为配置ImUrl
    /// </summary>
    public class User
    {
        private readonly string appKey;
        private readonly string appSecret;

        public User(string appKey, string appSecret)
        {
            this.appKey = appKey;
            this.appSecret = appSecret;
        }

        /// <summary>
        /// 取用户的token,IM云返回错误时抛出异常
        /// </summary>
        public TokenResult getToken(string userId, string name, string portraitUri)
        {
            // A null name or portrait becomes an empty string, so the form always carries all
            // three fields.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "userId", userId }, { "name", name ?? "" }, { "portraitUri", portraitUri ?? "" } });
            var headers = new Dictionary<string, string> { { "App-Key", appKey }, { "App-Secret", appSecret } };
            var result = JsonConvert.DeserializeObject<TokenResult>(HttpHelper.Post(Commons.App("ImUrl") + "user/getToken.json", form, headers));
            // Any code other than 200 counts as failure, and the reply's errorMessage goes into
            // the exception text.
            if (result.code != 200)
                throw new MyException("IM云取token失败:" + result.errorMessage);
            return result;
        }
    }
}
