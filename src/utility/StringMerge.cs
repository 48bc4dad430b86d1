/*
 * Fills a text template from JSON. Each element with class="loop" is repeated once per row of
 * loopRows with that row's {field} values, and the remaining {field} placeholders are then filled
 * from headValues.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace NewMem.utility
{
    /// <summary>
    /// 模板合并
    /// </summary>
    public static class StringMerge
    {
        /// <summary>
        /// 合并模板:class="loop"的元素按loopRows每行重复一次并填入该行的{字段},其余{字段}填入headValues的值
        /// </summary>
        public static string BuildStr(string template, JObject headValues, JArray loopRows)
        {
            // The lazy .*? stops at the first closing tag with the same name, so a nested element
            // of that tag ends the match early. A null loopRows removes loop elements, and
            // non-object rows are skipped.
            string result = Regex.Replace(template, @"<(\w+)[^>]*class=""loop""[^>]*>.*?</\1>",
                m => string.Concat((loopRows ?? new JArray()).OfType<JObject>().Select(row => Fill(m.Value, row))), RegexOptions.Singleline);
            // The head fill runs after the loop fill, so a placeholder a row lacks can still be
            // filled from headValues.
            return Fill(result, headValues);
        }

        /// <summary>
        /// 把{字段}换成对象中同名字段的值,对象中没有的字段不换
        /// </summary>
        private static string Fill(string text, JObject values)
        {
            return Regex.Replace(text, @"\{(\w+)\}", m =>
            {
                JToken token = values?[m.Groups[1].Value];
                // A missing field, or a null values object, leaves the {field} text in place.
                if (token == null)
                    return m.Value;
                // Scalars use Convert.ToString, so JSON null gives "". Objects and arrays are
                // inserted as JSON text.
                return token is JValue v ? Convert.ToString(v.Value) : token.ToString();
            });
        }
    }
}
