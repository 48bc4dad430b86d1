/*
 * Describes one field in a grouped statistic: its name, its alias and how it is aggregated.
 */
namespace NewMem.utility
{
    /// <summary>
    /// 分组统计字段
    /// </summary>
    public class GroupInfo
    {
        public string FiledName { get; set; }
        public string FileAliasName { get; set; }
        public GroupType GType { get; set; }
    }
}
