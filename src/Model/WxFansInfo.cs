/*
 * A follower of a company's official account, keyed by author_appid and OpenId, with the follow
 * state in subscribe.
 */
namespace NewMem.Model
{
    /// <summary>
    /// 公众号粉丝
    /// </summary>
    public class WxFansInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public string author_appid { get; set; }
        public string OpenId { get; set; }
        /// <summary>
        /// 1已关注
        /// </summary>
        public int subscribe { get; set; }
    }
}
