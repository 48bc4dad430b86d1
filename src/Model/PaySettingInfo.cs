/*
 * A company's official-account AppId and AppSecret. PaySetting reads the row by CompanyCode and
 * returns it whole as JSON.
 */
namespace NewMem.Model
{
    /// <summary>
    /// 公众号支付配置
    /// </summary>
    public class PaySettingInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public string AppId { get; set; }
        public string AppSecret { get; set; }
    }
}
