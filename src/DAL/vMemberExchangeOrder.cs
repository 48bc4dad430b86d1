using NewMem.Model;

namespace NewMem.DAL
{
    /// <summary>
    /// 积分兑换及权益核销订单(视图)
    /// </summary>
    public class vMemberExchangeOrder : BaseDAL<vMemberExchangeOrderInfo>
    {
    }
}
