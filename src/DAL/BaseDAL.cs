/*
 * Provides generic table access for MySQL/MariaDB through MySqlConnector: each entity type maps to
 * a table named after its class with a trailing "Info" removed, keyed by "Id". Every statement
 * goes through Execute, which rewrites a few T-SQL functions, binds values as positional @p0, @p1…
 * parameters, and either opens its own connection or borrows the one held by a DALTransaction.
 * Inserts and updates collect name/value pairs from an entity's properties or a JSON object, then
 * keep only names that appear in the table's cached column list. Reads load rows into DataTables
 * and map them onto entities by property name or onto JSON arrays.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MySqlConnector;
using NewMem.Model;
using NewMem.utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NewMem.DAL
{
    /// <summary>
    /// DAL层统一基类,表名为实体类名去掉Info,主键为Id
    /// </summary>
    public class BaseDAL<T> where T : BaseModel, new()
    {
        /// <summary>
        /// This is a static field in a generic class, so each entity type gets its own cache, keyed
        /// by table name. Columns fills it once per table on first use and never refreshes it, so a
        /// column added later is ignored until the process restarts.
        /// </summary>
        private static readonly ConcurrentDictionary<string, HashSet<string>> tableColumns = new ConcurrentDictionary<string, HashSet<string>>();
        /// <summary>
        /// Maps property names without regard to case and is built once per entity type. Writes
        /// read values through it, and ToModel matches result columns against it, so a column named
        /// "id" still reaches property Id.
        /// </summary>
        private static readonly Dictionary<string, PropertyInfo> properties =
            typeof(T).GetProperties().ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);

        protected string tableName;
        protected string primaryKey = "Id";

        public BaseDAL()
        {
            // Only a trailing "Info" is removed: MemberInfo maps to table Member, and
            // WxResponseAuthorizerInfo maps to WxResponseAuthorizer.
            tableName = Regex.Replace(typeof(T).Name, "Info$", "");
        }

        #region 执行

        /// <summary>
        /// 所有语句都经此执行:T-SQL写法换成MariaDB写法,值作为参数,有事务时用事务的连接
        /// </summary>
        protected TResult Execute<TResult>(string sql, IList<object> paras, DbTransaction tran, Func<MySqlCommand, TResult> run, CommandType type = CommandType.Text)
        {
            // A non-null transaction must be a DALTransaction; any other DbTransaction makes this
            // cast throw.
            var dalTran = (DALTransaction)tran;
            var conn = dalTran != null ? (MySqlConnection)dalTran.Connection : new MySqlConnection(Commons.App("ConnectionString"));
            try
            {
                // A borrowed connection is already open and stays open. Only a connection created
                // here is opened, and it is disposed in finally.
                if (dalTran == null)
                    conn.Open();
                // This is plain, case-sensitive text replacement over the whole statement, so only
                // these exact spellings are translated. For example, "IsNull(a,0)" becomes
                // "IFNULL(a,0)", but "ISNULL(" is left unchanged.
                sql = sql.Replace("IsNull(", "IFNULL(").Replace("GETDATE()", "NOW()").Replace("DATEDIFF(HOUR,", "TIMESTAMPDIFF(HOUR,");
                // dalTran?.Inner attaches the command to the open transaction when there is one.
                using (var cmd = new MySqlCommand(sql, conn, dalTran?.Inner) { CommandType = type })
                {
                    // Values bind by position: paras[0] becomes @p0, paras[1] becomes @p1, so
                    // callers must number placeholders in list order. A null value is sent as
                    // DBNull.
                    for (int i = 0; paras != null && i < paras.Count; i++)
                        cmd.Parameters.AddWithValue("@p" + i, paras[i] ?? DBNull.Value);
                    // run executes while the connection is still open, so it must finish reading
                    // before it returns; the DataTable and DataSet loaders read everything first.
                    return run(cmd);
                }
            }
            finally
            {
                if (dalTran == null)
                    conn.Dispose();
            }
        }

        protected int ExecuteSql(string sql, IList<object> paras = null, DbTransaction tran = null)
        {
            return Execute(sql, paras, tran, cmd => cmd.ExecuteNonQuery());
        }

        /// <summary>
        /// This returns the first column of the first row, or null when no row comes back.
        /// InsertValues uses it to read LAST_INSERT_ID(), and Exist relies on the null.
        /// </summary>
        protected object ExecuteScalar(string sql, IList<object> paras = null, DbTransaction tran = null)
        {
            return Execute(sql, paras, tran, cmd => cmd.ExecuteScalar());
        }

        protected DataTable Query(string sql, IList<object> paras = null, DbTransaction tran = null)
        {
            return Execute(sql, paras, tran, cmd =>
            {
                var dt = new DataTable();
                using (var reader = cmd.ExecuteReader())
                    dt.Load(reader);
                return dt;
            });
        }

        protected DataSet QueryDataSet(string sql, IList<object> paras = null, DbTransaction tran = null)
        {
            return Execute(sql, paras, tran, LoadDataSet);
        }

        /// <summary>
        /// Reads each result set of a multi-statement batch into its own table. DataTable.Load
        /// moves the reader to the next result and closes it after the last one, which ends the
        /// loop. Tables keep statement order, so callers index them as Tables[0], Tables[1], and so
        /// on.
        /// </summary>
        private static DataSet LoadDataSet(MySqlCommand cmd)
        {
            var ds = new DataSet();
            using (var reader = cmd.ExecuteReader())
                while (!reader.IsClosed)
                {
                    var dt = new DataTable();
                    dt.Load(reader);
                    ds.Tables.Add(dt);
                }
            return ds;
        }

        #endregion

        #region 映射

        /// <summary>
        /// A blank condition gives no clause. Text already starting with "where", in any case, is
        /// used as is; anything else gets " WHERE " prepended, e.g. "Id=3" becomes " WHERE Id=3".
        /// </summary>
        protected static string Where(string condition)
        {
            if (string.IsNullOrWhiteSpace(condition))
                return "";
            return condition.TrimStart().StartsWith("where", StringComparison.OrdinalIgnoreCase) ? " " + condition : " WHERE " + condition;
        }

        /// <summary>
        /// 表的列名
        /// </summary>
        protected HashSet<string> Columns => tableColumns.GetOrAdd(tableName, t =>
            new HashSet<string>(Query("SELECT * FROM `" + t + "` LIMIT 0").Columns.Cast<DataColumn>().Select(c => c.ColumnName), StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// 取表中有的列的值,略去空值和未赋值的时间
        /// </summary>
        private List<KeyValuePair<string, object>> ColumnValues(IEnumerable<KeyValuePair<string, object>> values, bool withKey)
        {
            // A pair is kept only if its name is a table column, it is not the key (unless
            // withKey), its value is non-null, and it is not DateTime.MinValue. As a result, a
            // property left at its default date is skipped, and a write through here never sets a
            // column to NULL.
            return values.Where(kv => Columns.Contains(kv.Key) && (withKey || !kv.Key.Equals(primaryKey, StringComparison.OrdinalIgnoreCase))
                    && kv.Value != null && !(kv.Value is DateTime d && d == default(DateTime)))
                .ToList();
        }

        private static IEnumerable<KeyValuePair<string, object>> ObjValues(T obj)
        {
            // Reads every public property, including ones with no matching column; ColumnValues
            // filters those out afterwards.
            return properties.Values.Select(p => new KeyValuePair<string, object>(p.Name, p.GetValue(obj)));
        }

        private static IEnumerable<KeyValuePair<string, object>> JsonValues(string jsonPara)
        {
            // Scalar JSON values keep their .NET value, and JSON null becomes null, which
            // ColumnValues then drops. Nested objects or arrays are stored as compact JSON text,
            // e.g. {"Tags":[1,2]} gives Tags = "[1,2]".
            return JObject.Parse(jsonPara).Properties().Select(p => new KeyValuePair<string, object>(p.Name,
                p.Value is JValue v ? v.Value : p.Value.ToString(Formatting.None)));
        }

        /// <summary>
        /// Sets only properties whose name matches a result column and whose cell is not NULL;
        /// other properties keep the values new T() gave them. ChangeType targets the underlying
        /// type of a Nullable, so a BIGINT cell read into an int? property is converted to int. It
        /// throws when a value cannot convert.
        /// </summary>
        protected static T ToModel(DataRow row)
        {
            var obj = new T();
            foreach (DataColumn col in row.Table.Columns)
                if (properties.TryGetValue(col.ColumnName, out var p) && row[col] != DBNull.Value)
                    p.SetValue(obj, Convert.ChangeType(row[col], Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType));
            return obj;
        }

        /// <summary>
        /// Each row becomes an object keyed by column name, in column order, with NULL cells
        /// written as JSON null.
        /// </summary>
        protected static JArray ToJArray(DataTable dt)
        {
            var array = new JArray();
            foreach (DataRow row in dt.Rows)
            {
                var jo = new JObject();
                foreach (DataColumn col in dt.Columns)
                    jo[col.ColumnName] = row[col] == DBNull.Value ? JValue.CreateNull() : JToken.FromObject(row[col]);
                array.Add(jo);
            }
            return array;
        }

        private List<T> ToList(DataTable dt)
        {
            return dt.Rows.Cast<DataRow>().Select(ToModel).ToList();
        }

        #endregion

        #region 添加

        private object InsertValues(List<KeyValuePair<string, object>> values, DbTransaction tran)
        {
            string sql = "INSERT INTO `" + tableName + "` (" + string.Join(",", values.Select(kv => "`" + kv.Key + "`")) + ") VALUES ("
                + string.Join(",", values.Select((kv, i) => "@p" + i)) + "); SELECT LAST_INSERT_ID();";
            return ExecuteScalar(sql, values.Select(kv => kv.Value).ToList(), tran);
        }

        /// <summary>
        /// Returns true once the statement has run; database errors surface as exceptions instead.
        /// </summary>
        public bool Insert(T obj, DbTransaction tran = null)
        {
            InsertValues(ColumnValues(ObjValues(obj), false), tran);
            return true;
        }

        public bool Insert(string jsonPara, DbTransaction tran = null)
        {
            InsertValues(ColumnValues(JsonValues(jsonPara), false), tran);
            return true;
        }

        public object InsertRetIdentity(string jsonPara, DbTransaction tran = null)
        {
            return InsertValues(ColumnValues(JsonValues(jsonPara), false), tran);
        }

        /// <summary>
        /// The result is the raw scalar from LAST_INSERT_ID(), not converted to int.
        /// </summary>
        public object InsertRetIdentity(T obj, DbTransaction tran = null)
        {
            return InsertValues(ColumnValues(ObjValues(obj), false), tran);
        }

        /// <summary>
        /// 批量写入DataTable的行(只写表中有的列)
        /// </summary>
        public void SqlBulkCopyByDatatable(DataTable dt)
        {
            // One INSERT runs per row, all inside one transaction. If any insert throws, disposing
            // without Commit rolls back the rows already written.
            using (var tran = CreateTransaction())
            {
                foreach (DataRow row in dt.Rows)
                    InsertValues(ColumnValues(dt.Columns.Cast<DataColumn>().Select(c =>
                        new KeyValuePair<string, object>(c.ColumnName, row[c] == DBNull.Value ? null : row[c])), false), tran);
                tran.Commit();
            }
        }

        #endregion

        #region 修改

        private int UpdateValues(List<KeyValuePair<string, object>> values, string condition, DbTransaction tran, bool addValue = false)
        {
            if (values.Count == 0)
                return 0;
            string sql = "UPDATE `" + tableName + "` SET "
                + string.Join(",", values.Select((kv, i) => "`" + kv.Key + "`=" + (addValue ? "`" + kv.Key + "`+" : "") + "@p" + i)) + Where(condition);
            return ExecuteSql(sql, values.Select(kv => kv.Value).ToList(), tran);
        }

        /// <summary>
        /// The key is passed to SearchCondition as a string; Convert.ToString turns a null key into
        /// an empty string.
        /// </summary>
        private string KeyCondition(object keyValue)
        {
            return new SearchCondition().AddCondition(primaryKey, Convert.ToString(keyValue)).ConditionStr;
        }

        public bool Update(T obj, DbTransaction tran = null)
        {
            // The key comes from the entity's Id property, and the SET list leaves the key out.
            // Returns true when the affected-row count is above zero.
            return UpdateValues(ColumnValues(ObjValues(obj), false), KeyCondition(properties[primaryKey].GetValue(obj)), tran) > 0;
        }

        /// <summary>
        /// 按json中的主键更新json中的其它字段
        /// </summary>
        public bool Update(string jsonPara, DbTransaction tran = null)
        {
            // The JSON must carry the key. It is read a second time for the condition because
            // ColumnValues removes it from the SET list.
            return UpdateValues(ColumnValues(JsonValues(jsonPara), false), KeyCondition(JObject.Parse(jsonPara).GetValueExt(primaryKey)), tran) > 0;
        }

        public int UpdateByCondition(string jsonPara, string condition, DbTransaction tran = null)
        {
            return UpdateValues(ColumnValues(JsonValues(jsonPara), false), condition, tran);
        }

        /// <summary>
        /// 字段增加json中的值
        /// </summary>
        public int UpdateFieldAddValue(string jsonPara, string condition, DbTransaction tran = null)
        {
            return UpdateValues(ColumnValues(JsonValues(jsonPara), false), condition, tran, true);
        }

        #endregion

        #region 删除

        public bool Delete(string primaryKeyValue, DbTransaction tran = null)
        {
            return DeleteByCondition(KeyCondition(primaryKeyValue), tran) > 0;
        }

        public int DeleteByCondition(string condition, DbTransaction tran = null)
        {
            // An empty condition deletes every row in the table.
            return ExecuteSql("DELETE FROM `" + tableName + "`" + Where(condition), null, tran);
        }

        #endregion

        #region 查询

        public T FindByPrimaryKey(string primaryKeyValue, DbTransaction tran = null)
        {
            return FindByCondition(KeyCondition(primaryKeyValue), tran);
        }

        /// <summary>
        /// 取第一条,isContrary为true时按主键倒序取
        /// </summary>
        public T FindByCondition(string condition, DbTransaction tran = null, bool isContrary = false)
        {
            // Sorts by the key, ascending or descending when isContrary, with LIMIT 1. The result
            // is the matching row with the lowest or highest Id, or null when nothing matches.
            return List("*", condition, primaryKey, isContrary ? 1 : 0, tran, " LIMIT 1").FirstOrDefault();
        }

        public List<T> List(DbTransaction tran = null)
        {
            return List("", tran);
        }

        public List<T> List(string condition, DbTransaction tran = null)
        {
            return List("*", condition, primaryKey, 0, tran);
        }

        /// <summary>
        /// sortType为1时倒序
        /// </summary>
        public List<T> List(string fileds, string condition, string sortFileds, int sortType, DbTransaction tran = null)
        {
            return List(fileds, condition, sortFileds, sortType, tran, "");
        }

        private List<T> List(string fileds, string condition, string sortFileds, int sortType, DbTransaction tran, string limit)
        {
            // fileds and sortFileds are inserted verbatim. sortType 1 appends DESC, and any other
            // value sorts ascending. When fileds lists only some columns, the unselected
            // properties keep their defaults in ToModel.
            string sql = "SELECT " + (string.IsNullOrEmpty(fileds) ? "*" : fileds) + " FROM `" + tableName + "`" + Where(condition)
                + (string.IsNullOrEmpty(sortFileds) ? "" : " ORDER BY " + sortFileds + (sortType == 1 ? " DESC" : "")) + limit;
            return ToList(Query(sql, null, tran));
        }

        /// <summary>
        /// 分页查询(按主键倒序),填写总行数和总页数
        /// </summary>
        public List<T> List(string condition, PageInfo page)
        {
            // A PageIndex of 0 or less counts as page 1. For example, PageIndex 3 with PageSize 20
            // gives LIMIT 40,20, sorted by key descending.
            page.SetTotalRows(Count(condition));
            int offset = Math.Max(page.PageIndex - 1, 0) * page.PageSize;
            return List("*", condition, primaryKey, 1, null, " LIMIT " + offset + "," + page.PageSize);
        }

        /// <summary>
        /// 分页查询,返回分页信息和Data;页码页数取para的pageIndex,pageSize(不区分大小写)
        /// </summary>
        protected JObject PageQuery(string sql, string countSql, string orderBy, List<object> paras, JObject para)
        {
            // countSql must use the same parameters as sql. The result holds the PageInfo fields
            // serialized by JObject.FromObject, plus Data.
            var page = new PageInfo { PageIndex = para.GetValueExt("pageIndex", 1), PageSize = para.GetValueExt("pageSize", 15) };
            page.SetTotalRows(Convert.ToInt32(ExecuteScalar(countSql, paras)));
            // Copies the caller's list, then adds offset and size as the next two parameters. With
            // three caller values, the query ends "LIMIT @p3,@p4".
            var pageParas = new List<object>(paras) { Math.Max(page.PageIndex - 1, 0) * page.PageSize, page.PageSize };
            JArray data = ToJArray(Query(sql + orderBy + " LIMIT @p" + paras.Count + ",@p" + (paras.Count + 1), pageParas));
            JObject result = JObject.FromObject(page);
            result.Add("Data", data);
            return result;
        }

        public JArray List(string fields, string condition, DbTransaction tran = null)
        {
            return ToJArray(Query("SELECT " + fields + " FROM `" + tableName + "`" + Where(condition), null, tran));
        }

        /// <summary>
        /// 取主键两侧最近的一条(Id和Code)
        /// </summary>
        public JArray GetNextAndPre(int id, SearchCondition condition)
        {
            // The key comparison is appended to the caller's condition, e.g. " WHERE X=1" becomes
            // " WHERE X=1 AND `Id` < @p0"; with no condition, the WHERE is started here.
            string where = Where(condition.ConditionStr);
            where = (where == "" ? " WHERE " : where + " AND ") + "`" + primaryKey + "`";
            // Returns at most two rows, the nearest smaller key first and then the nearest larger.
            // A missing neighbour drops its row, so a single returned row could be either one.
            string sql = "(SELECT * FROM `" + tableName + "`" + where + " < @p0 ORDER BY `" + primaryKey + "` DESC LIMIT 1) UNION ALL "
                + "(SELECT * FROM `" + tableName + "`" + where + " > @p0 ORDER BY `" + primaryKey + "` LIMIT 1)";
            return ToJArray(Query(sql, new object[] { id }));
        }

        public JArray GroupList(string fields, List<GroupInfo> lstGroup, string condition, DbTransaction tran = null)
        {
            return Group(fields, lstGroup, condition, tran, g => g.FiledName);
        }

        public JArray GroupAliasList(string fields, List<GroupInfo> lstGroup, string condition, DbTransaction tran = null)
        {
            return Group(fields, lstGroup, condition, tran, g => g.FileAliasName);
        }

        /// <summary>
        /// fields serves as both the select list and the GROUP BY list, with one COUNT per
        /// GroupInfo appended. The two public wrappers differ only in naming each count by
        /// FiledName or by FileAliasName.
        /// </summary>
        private JArray Group(string fields, List<GroupInfo> lstGroup, string condition, DbTransaction tran, Func<GroupInfo, string> alias)
        {
            string sql = "SELECT " + fields + string.Concat(lstGroup.Select(g => ",COUNT(" + g.FiledName + ") AS " + alias(g)))
                + " FROM `" + tableName + "`" + Where(condition) + " GROUP BY " + fields;
            return ToJArray(Query(sql, null, tran));
        }

        public bool Exist(string condition, DbTransaction tran = null)
        {
            // SELECT 1 with LIMIT 1 returns no row when nothing matches, so the scalar is null and
            // the result is false.
            return ExecuteScalar("SELECT 1 FROM `" + tableName + "`" + Where(condition) + " LIMIT 1", null, tran) != null;
        }

        public object Scalar(string condition, string field, DbTransaction tran = null)
        {
            return ExecuteScalar("SELECT " + field + " FROM `" + tableName + "`" + Where(condition) + " LIMIT 1", null, tran);
        }

        public int Count(string condition, DbTransaction tran = null)
        {
            return Convert.ToInt32(ExecuteScalar("SELECT COUNT(1) FROM `" + tableName + "`" + Where(condition), null, tran));
        }

        #endregion

        #region 其它

        /// <summary>
        /// 创建事务(参数为连接名,只有一个库时不用)
        /// </summary>
        public DbTransaction CreateTransaction(string tran = null)
        {
            // Each call opens a new connection from ConnectionString and begins a transaction on
            // it. Pass the result to the other methods so they run on that connection;
            // DALTransaction closes it on Commit, Rollback or Dispose.
            var conn = new MySqlConnection(Commons.App("ConnectionString"));
            conn.Open();
            return new DALTransaction(conn);
        }

        private static string ProcName(string spName)
        {
            // Strips a leading dbo schema and all square brackets, e.g. "[dbo].[GetList]" becomes
            // "GetList".
            return Regex.Replace(spName, @"^\[?dbo\]?\.", "").Replace("[", "").Replace("]", "");
        }

        private DataSet ExecuteProc(IEnumerable<KeyValuePair<string, object>> para, string spName, DbTransaction tran = null)
        {
            // Procedure parameters are bound by name, as "@" plus each JSON key, rather than by
            // position. Every result set comes back in the DataSet.
            return Execute(ProcName(spName), null, tran, cmd =>
            {
                foreach (var kv in para)
                    cmd.Parameters.AddWithValue("@" + kv.Key, kv.Value ?? DBNull.Value);
                return LoadDataSet(cmd);
            }, CommandType.StoredProcedure);
        }

        /// <summary>
        /// 执行存储过程返回数据集,出错时错误信息由iErrorMsg输出
        /// </summary>
        public DataSet ExecuteDataset(Dictionary<string, string> iPara, string spName, out string iErrorMsg)
        {
            // JObject.FromObject turns the dictionary into one string property per key.
            return ExecuteDataset(JObject.FromObject(iPara), spName, out iErrorMsg);
        }

        /// <summary>
        /// On success iErrorMsg is empty. Any exception is caught, and its message is returned
        /// through iErrorMsg along with a null DataSet.
        /// </summary>
        public DataSet ExecuteDataset(JObject jsonPara, string spName, out string iErrorMsg)
        {
            iErrorMsg = "";
            try
            {
                return ExecuteDataset(jsonPara, spName);
            }
            catch (Exception ex)
            {
                iErrorMsg = ex.Message;
                return null;
            }
        }

        public DataSet ExecuteDataset(JObject jsonPara, string spName)
        {
            // Values pass through JsonValues, so nested JSON arrives as text.
            return ExecuteProc(JsonValues(jsonPara.ToString()), spName);
        }

        public void ExecuteNonQuery(JObject jsonPara, string spName, DbTransaction tran = null)
        {
            // Any result sets the procedure returns are read and discarded.
            ExecuteProc(JsonValues(jsonPara.ToString()), spName, tran);
        }

        /// <summary>
        /// Returns false with the exception message instead of throwing.
        /// </summary>
        public bool ExecuteNonQuery(Dictionary<string, string> iPara, string spName, out string iErrorMsg, DbTransaction tran = null)
        {
            iErrorMsg = "";
            try
            {
                ExecuteNonQuery(JObject.FromObject(iPara), spName, tran);
                return true;
            }
            catch (Exception ex)
            {
                iErrorMsg = ex.Message;
                return false;
            }
        }

        #endregion
    }
}
