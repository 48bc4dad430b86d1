/*
 * Maps a WeChat media Id to a local URL for a company.
 */
namespace NewMem.Model
{
    /// <summary>
    /// 微信素材
    /// </summary>
    public class WxMaterialInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public string MediaId { get; set; }
        public string LocalUrl { get; set; }
    }
}
