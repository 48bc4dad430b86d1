/*
 * Per-company table that maps each ServiceType to a number of service points.
 */
namespace NewMem.Model
{
    /// <summary>
    /// 服务积分配置
    /// </summary>
    public class MemberServicePointsConfigInfo : BaseModel
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        public string ServiceType { get; set; }
        public int ServicePoints { get; set; }
    }
}
