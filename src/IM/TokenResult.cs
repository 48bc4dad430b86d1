/*
 * Holds the IM cloud token reply filled from JSON. User.getToken treats code 200 as success and
 * reports errorMessage otherwise.
 */
namespace NewMem.IM.methods
{
    /// <summary>
    /// IM云取token的结果
    /// </summary>
    public class TokenResult
    {
        public int code { get; set; }
        public string token { get; set; }
        public string errorMessage { get; set; }

        public string getToken()
        {
            return token;
        }
    }
}
