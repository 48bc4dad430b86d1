/*
 * Builds the text of a SQL condition from field, value and operator triples. Values are quoted
 * with Quote, plain field names are backtick-quoted, and any other field text is inserted as
 * written. AddCondition appends to an AND list, or for OrLike to an OR list, and ConditionStr
 * joins both each time it is read, so conditions can be chained in any order first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NewMem.utility
{
    /// <summary>
    /// 查询条件,ConditionStr为不带where的SQL条件语句,值都写成转义后的字符串
    /// </summary>
    public class SearchCondition
    {
        private readonly List<string> andList = new List<string>();
        private readonly List<string> orList = new List<string>();

        /// <summary>
        /// 添加条件,字段可为"A|B"(任一字段匹配)或SQL表达式
        /// </summary>
        public SearchCondition AddCondition(string field, string value, OperateType op = OperateType.等于)
        {
            value = value ?? "";
            // Only 模糊匹配 and OrLike use the split fields; the other operators pass the whole field
            // string to Col.
            string[] fields = field.Split('|');
            // LIKE中反斜杠是转义符,再转义一次
            string like = Quote("%" + value.Replace("\\", "\\\\") + "%");
            switch (op)
            {
                case OperateType.不等于: andList.Add(Col(field) + " <> " + Quote(value)); break;
                case OperateType.大于: andList.Add(Col(field) + " > " + Quote(value)); break;
                case OperateType.小于: andList.Add(Col(field) + " < " + Quote(value)); break;
                case OperateType.GreaterOrEqualThan: andList.Add(Col(field) + " >= " + Quote(value)); break;
                case OperateType.包含:
                case OperateType.不包含:
                    // "1,2" becomes ('1','2'), and an empty value becomes ('').
                    string list = string.Join(",", value.Split(',').Select(Quote));
                    andList.Add(Col(field) + (op == OperateType.包含 ? " IN (" : " NOT IN (") + list + ")");
                    break;
                case OperateType.模糊匹配:
                    // For fields "A|B" and value x this gives (`A` LIKE '%x%' OR `B` LIKE '%x%').
                    andList.Add("(" + string.Join(" OR ", fields.Select(f => Col(f) + " LIKE " + like)) + ")");
                    break;
                case OperateType.OrLike:
                    // OrLike terms from every call collect into one shared OR group.
                    orList.AddRange(fields.Select(f => Col(f) + " LIKE " + like));
                    break;
                case OperateType.介于:
                    string[] range = value.Split('|');
                    // "start|" sets only a lower bound, "|end" only an upper bound, and "" sets
                    // neither.
                    if (range[0] != "")
                        andList.Add(Col(field) + " >= " + Quote(range[0]));
                    if (range.Length > 1 && range[1] != "")
                        andList.Add(Col(field) + " <= " + Quote(range[1].Length == 10 ? range[1] + " 23:59:59" : range[1]));
                    break;
                // 等于 and any undefined operator value fall through to equality.
                default: andList.Add(Col(field) + " = " + Quote(value)); break;
            }
            return this;
        }

        /// <summary>
        /// SQL条件语句(各OrLike条件之间为或)
        /// </summary>
        public string ConditionStr
        {
            get
            {
                // The AND list is copied so reading the property never changes the stored
                // conditions.
                var all = new List<string>(andList);
                if (orList.Count > 0)
                    all.Add("(" + string.Join(" OR ", orList) + ")");
                // With no conditions this returns "", so the caller must not append it after a
                // bare WHERE.
                return string.Join(" AND ", all);
            }
        }

        private static string Col(string field)
        {
            // A single word such as name becomes `name`. Text such as t.name or DATE(t) is left as
            // is.
            return Regex.IsMatch(field, @"^\w+$") ? "`" + field + "`" : field;
        }

        /// <summary>
        /// 写成SQL字符串,转义引号和反斜杠
        /// </summary>
        public static string Quote(string value)
        {
            // Backslashes are doubled first, then single quotes, so O'Brien becomes 'O''Brien'.
            return "'" + value.Replace("\\", "\\\\").Replace("'", "''") + "'";
        }
    }
}
