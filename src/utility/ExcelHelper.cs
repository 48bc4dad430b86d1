/*
 * Reads the first sheet of an .xlsx file into a DataTable of strings, and writes JSON rows to
 * .xlsx files in the FileFolder/excel directory. Export1 and Export take the column map in two
 * array layouts and turn it into the same sequence of {column name, field} pairs. Save then builds
 * a DataTable from those pairs and writes it with MiniExcel.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using MiniExcelLibs;
using Newtonsoft.Json.Linq;

namespace NewMem.utility
{
    /// <summary>
    /// Excel导入导出(.xlsx)
    /// </summary>
    public static class ExcelHelper
    {
        /// <summary>
        /// One HttpClient is shared by all downloads.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// 读取第一个工作表,首行为列名;值都读成字符串,日期读成OLE日期数值,略去空行.path为网址或文件路径(相对路径从程序目录起)
        /// </summary>
        public static DataTable ReadXlsxToDataTable(string path)
        {
            var dt = new DataTable();
            // The "http" prefix also matches "https". A download blocks on .Result and holds the
            // whole file in memory. An absolute local path replaces the program directory in
            // Path.Combine.
            using (Stream stream = path.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? new MemoryStream(client.GetByteArrayAsync(path).Result)
                : File.OpenRead(Path.Combine(AppContext.BaseDirectory, path)))
            {
                // With useHeaderRow, each row is a dictionary keyed by the first row's cell text.
                foreach (IDictionary<string, object> row in stream.Query(useHeaderRow: true))
                {
                    // Columns are created from the first data row's keys, and later rows are added
                    // by position in that same key order.
                    if (dt.Columns.Count == 0)
                        foreach (string name in row.Keys)
                            dt.Columns.Add(name);
                    string[] cells = row.Values.Select(CellText).ToArray();
                    // Rows whose cells are all "" are skipped; null cells were already turned into
                    // "" by CellText.
                    if (cells.Any(c => c != ""))
                        dt.Rows.Add(cells);
                }
            }
            return dt;
        }

        private static string CellText(object value)
        {
            // Dates become OLE day numbers in invariant culture, so a date with a 06:00 time ends
            // in ".25".
            if (value is DateTime date)
                return date.ToOADate().ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// 导出,header每行为{列名,字段};返回文件的相对路径
        /// </summary>
        public static string Export1(JArray rows, string[,] header, string title)
        {
            // header has one row per column, {column name, field}; for example
            // {{"姓名","name"},{"电话","phone"}}.
            var columns = Enumerable.Range(0, header.GetLength(0)).Select(i => new[] { header[i, 0], header[i, 1] });
            return Save(rows, columns, title);
        }

        /// <summary>
        /// 导出,header首行为列名,次行为字段;返回文件的相对路径
        /// </summary>
        public static string Export(JArray rows, string[,] header, string title)
        {
            // header has one column per output column: row 0 holds the column names and row 1 the
            // fields.
            var columns = Enumerable.Range(0, header.GetLength(1)).Select(i => new[] { header[0, i], header[1, i] });
            return Save(rows, columns, title);
        }

        /// <summary>
        /// 写入配置FileFolder下excel目录,文件名为标题加时间
        /// </summary>
        private static string Save(JArray rows, IEnumerable<string[]> columns, string title)
        {
            var dt = new DataTable();
            var fields = new List<string>();
            foreach (string[] column in columns)
            {
                // Object-typed columns keep numbers and strings as their JSON types in the sheet.
                dt.Columns.Add(column[0], typeof(object));
                fields.Add(column[1]);
            }
            // Every element of rows must be a JObject, or the cast throws.
            foreach (JObject row in rows)
                dt.Rows.Add(fields.Select(f => (row[f] as JValue)?.Value ?? "").ToArray());
            // The file name is the title, a millisecond timestamp and 4 GUID hex characters; the
            // title is also used as the sheet name.
            string fileName = title + DateTime.Now.ToString("yyyyMMddHHmmssfff") + Guid.NewGuid().ToString("N").Substring(0, 4) + ".xlsx";
            MiniExcel.SaveAs(Path.Combine(Commons.FileFolder("excel"), fileName), dt, sheetName: title);
            // This returns a forward-slash path relative to the configured folder setting, not the
            // disk path.
            return Commons.App("FileFolder") + "/excel/" + fileName;
        }
    }
}
