/*
 * Status codes stored in ResultMessage.ResponseId, where 0 means success. Chinese and English
 * aliases share each value.
 */
namespace NewMem.utility
{
    /// <summary>
    /// 返回状态(中英文名同值)
    /// </summary>
    public enum StatusEnum
    {
        成功 = 0, Success = 0, success = 0,
        错误 = 1,
        参数错误 = 2, ParaError = 2,
        缺少参数 = 3,
        查询条件错误 = 4,
        不存在 = 5, DataNotExists = 5,
        程序出错 = 6, Exception = 6,
        DbOptError = 7,
        添加失败 = 8,
        发送失败 = 9,
        提示信息 = 10
    }
}
