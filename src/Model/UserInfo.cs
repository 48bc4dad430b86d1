namespace NewMem.Model
{
    /// <summary>
    /// 登录的后台用户(店员)
    /// </summary>
    public class UserInfo
    {
        public int Id { get; set; }
        public string CompanyCode { get; set; }
        /// <summary>
        /// 真实姓名
        /// </summary>
        public string Real { get; set; }
        /// <summary>
        /// 1门店店员 0总部
        /// </summary>
        public int IsBranch { get; set; }
        public int BranchId { get; set; }
        public string BranchName { get; set; }
    }
}
