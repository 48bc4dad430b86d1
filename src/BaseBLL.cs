/*
 * Generic base for business classes over a BaseModel type: every method forwards to a BaseDAL<T>
 * created once in the constructor, so subclasses inherit insert, update, delete, query,
 * transaction and stored-procedure calls and may override the virtual ones. The DAL is found by
 * name, either the name passed in or, by default, the runtime class name of the subclass, together
 * with the NewMem.DAL namespace. The optional transaction argument on most methods is passed
 * straight to the DAL, so several calls can share one transaction obtained from CreateTransaction.
 * Only GetNextAndPre adds logic of its own, reducing the DAL's rows to a pair of codes.
 */
using NewMem.DAL;
using NewMem.Model;
using NewMem.utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Data;
using SqlTransaction = System.Data.Common.DbTransaction;
using System.Linq;


namespace NewMem.BLL
{
    /// <summary>
    /// BLL层统一基类，所有的BLL都调用
    /// </summary>
    public class BaseBLL<T>
        where T : BaseModel, new()
    {
        #region 构造函数

        /// <summary>
        /// The parameterless constructor passes an empty name, which the other constructor replaces
        /// with the subclass's own type name.
        /// </summary>
        public BaseBLL()
            : this("") { }

        /// <summary>
        /// Name used to locate the DAL class; after construction it is never empty.
        /// </summary>
        private string dalName = "";
        /// <summary>
        /// Set once by the constructor and used by every method; subclasses can also reach it
        /// directly because it is protected.
        /// </summary>
        protected BaseDAL<T> baseDal = null;

        public BaseBLL(string dalName)
        {
            this.dalName = dalName;
            if (string.IsNullOrEmpty(dalName))
            {
                // GetType returns the runtime subclass, so a subclass named Member resolves a DAL
                // named Member rather than one named after the base class.
                this.dalName = this.GetType().Name;
            }

            // The fixed namespace string NewMem.DAL is passed along with the name, so the DAL
            // class is looked up there.
            baseDal = Reflect<BaseDAL<T>>.Create(this.dalName, "NewMem.DAL");
        }

        #endregion

        #region 基础方法

        #region 添加
        /// <summary>
        /// 将泛型类的对象插入到数据库中(此处已定义，以后BLL由此类继承，子类可覆盖此方法)
        /// </summary>
        public virtual bool Insert(T obj, SqlTransaction tran = null)
        {
            // tran defaults to null; callers that need several writes to commit together pass the
            // transaction returned by CreateTransaction.
            return baseDal.Insert(obj, tran);
        }

        /// <summary>
        /// 将字符串的对象插入到数据库中(此处已定义，以后BLL由此类继承，子类可覆盖此方法)
        /// </summary>
        public virtual bool Insert(string jsonPara, SqlTransaction tran = null)
        {
            // This overload takes the model as a JSON string and forwards it unparsed.
            return baseDal.Insert(jsonPara, tran);
        }

        /// <summary>
        /// 将字符串的对象插入到数据库中(此处已定义，以后BLL由此类继承，子类可覆盖此方法)
        /// 返回标识列的值
        /// </summary>
        public virtual object InsertRetIdentity(string jsonPara, SqlTransaction tran = null)
        {
            // The identity comes back as object, so callers must convert it to the numeric type
            // they need.
            return baseDal.InsertRetIdentity(jsonPara, tran);
        }

        /// <summary>
        /// 将泛型类的对象插入到数据库中(此处已定义，以后BLL由此类继承，子类可覆盖此方法)
        /// 返回标识列的值
        /// </summary>
        public virtual object InsertRetIdentity(T obj, SqlTransaction tran = null)
        {
            return baseDal.InsertRetIdentity(obj, tran);
        }

        #endregion

        #region 修改

        /// <summary>
        /// 更新对象属性（此处已定义，以后BLL由此类继承，子类可覆盖此方法）
        /// </summary>
        /// <param name="obj">泛型类对象</param>
        public virtual bool Update(T obj, SqlTransaction tran = null)
        {
            return baseDal.Update(obj, tran);
        }

        /// <summary>
        /// 更新对象属性（此处已定义，以后BLL由此类继承，子类可覆盖此方法）
        /// </summary>
        public virtual bool Update(string jsonPara, SqlTransaction tran = null)
        {
            return baseDal.Update(jsonPara, tran);
        }

        /// <summary>
        /// 按条件更新(此处已定义，以后BLL由此类继承，子类可覆盖此方法）
        /// </summary>
        public virtual int UpdateByCondition(string jsonPara, string condition, SqlTransaction tran = null)
        {
            // Unlike Update, this returns an int from the DAL, and the condition string is passed
            // through exactly as given.
            return baseDal.UpdateByCondition(jsonPara, condition, tran);
        }

        /// <summary>
        /// 字段增加一个特定的值
        /// </summary>
        public virtual int UpdateFieldAddValue(string jsonPara, string condition, SqlTransaction tran = null)
        {
            return baseDal.UpdateFieldAddValue(jsonPara, condition, tran);
        }

        #endregion

        #region 删除

        /// <summary>
        /// 根据对象主键ID删除对象（此处已定义，以后BLL由此类继承，子类可覆盖此方法）
        /// </summary>
        public virtual bool Delete(string primaryKeyValue, SqlTransaction tran = null)
        {
            // The key is passed as a string whatever the column type of the primary key.
            return baseDal.Delete(primaryKeyValue, tran);
        }

        /// <summary>
        /// 按条件删除对象（此处已定义，以后BLL由此类继承，子类可覆盖此方法）
        /// </summary>
        /// <param name="condition">SQL条件语句如:where [BillID]=1,[BillName]='测试'</param>
        public int DeleteByCondition(string condition, SqlTransaction tran = null)
        {
            // DeleteByCondition is not virtual, so unlike Delete it cannot be overridden by a
            // subclass.
            return baseDal.DeleteByCondition(condition, tran);
        }

        #endregion

        #region 查询

        /// <summary>
        /// 根据主键获取Model（此处已定义，以后BLL由此类继承，子类可覆盖此方法）
        /// </summary>
        public T FindByPrimaryKey(string primaryKeyValue, SqlTransaction tran = null)
        {
            // FindByPrimaryKey, FindByCondition, GroupList, GroupAliasList and Scalar are not
            // virtual, so a subclass can only hide them, not override them.
            return baseDal.FindByPrimaryKey(primaryKeyValue, tran);
        }
        /// <summary>
        /// 根据条件取得一个对象
        /// </summary>
        public T FindByCondition(string condition, SqlTransaction tran = null,bool isContrary = false)
        {
            return baseDal.FindByCondition(condition, tran, isContrary);
        }
        /// <summary>
        /// 获取所有对象List（此处已定义，以后BLL由此类继承，子类可覆盖此方法）
        /// </summary>
        public virtual List<T> List(SqlTransaction tran = null)
        {
            return baseDal.List(tran);
        }

        /// <summary>
        /// 按条件获取对象List（此处已定义，以后BLL由此类继承，子类可覆盖此方法）
        /// </summary>
        public virtual List<T> List(string condition, SqlTransaction tran = null)
        {
            return baseDal.List(condition, tran);
        }

        /// <summary>
        /// 按条件获取对象List（此处已定义，以后BLL由此类继承，子类可覆盖此方法）
        /// </summary>
        public virtual List<T> List(string fileds, string condition, string sortFileds, int sortType, SqlTransaction tran = null)
        {
            return baseDal.List(fileds, condition, sortFileds, sortType, tran);
        }

        /// <summary>
        /// 按条件获取对象List（此处已定义，以后BLL由此类继承，子类可覆盖此方法）
        /// </summary>
        public virtual List<T> List(string condition, PageInfo page)
        {
            // This paging overload takes no transaction parameter.
            return baseDal.List( condition, page);
        }

        /// <summary>
        /// 按条件获取对象List（此处已定义，以后BLL由此类继承，子类可覆盖此方法）
        /// </summary>
        public virtual JArray List(string fields, string condition, SqlTransaction tran = null)
        {
            // Unlike the other List overloads, this one returns a JArray instead of List<T>.
            return baseDal.List(fields, condition, tran);
        }

        public virtual JArray GetNextAndPre(int id, SearchCondition condition)
        {
            // Each row the DAL returns for this id and search is read for an Id and a Code.
            var result = baseDal.GetNextAndPre(id, condition);
            var preCode = "";
            var nextCode = "";
            // Takes the first row whose Id is below id, in the order the DAL returns the rows, so
            // which neighbour is picked depends on that order.
            var pre = result.FirstOrDefault(ld => ld.Value<int>("Id") < id) as JObject;
            if (pre != null)
                preCode = pre.GetValueExt("Code");
            var next = result.FirstOrDefault(ld => ld.Value<int>("Id") > id) as JObject;
            if (next != null)
                nextCode = next.GetValueExt("Code");

            // The result always has two entries, previous then next, with an empty string for a
            // missing side; for id 10 with rows Id 9 code A and Id 11 code B it is A then B, and
            // with only the Id 11 row it is an empty string then B.
            return new JArray() { preCode, nextCode };
        }

        public JArray GroupList(string fields, List<GroupInfo> lstGroup, string condition, SqlTransaction tran = null)
        {
            return baseDal.GroupList(fields, lstGroup, condition, tran);
        }
        public JArray GroupAliasList(string fields, List<GroupInfo> lstGroup, string condition, SqlTransaction tran = null)
        {
            return baseDal.GroupAliasList(fields, lstGroup, condition, tran);
        }
        /// <summary>
        /// 是否存在
        /// </summary>
        public virtual bool Exist(string condition, SqlTransaction tran = null)
        {
            return baseDal.Exist(condition, tran);
        }

        /// <summary>
        /// 获取单个字段的值
        /// </summary>
        public object Scalar(string condition, string field, SqlTransaction tran = null)
        {
            // The raw value is returned as object, and the caller converts it.
            return baseDal.Scalar(condition, field, tran);
        }



        #endregion

        #region 其它

        /// <summary>
        /// 创建事务(此处已定义，以后BLL由此类继承，子类可覆盖此方法)
        /// </summary>
        public virtual SqlTransaction CreateTransaction(string tran = null)
        {
            // The string argument is forwarded to the DAL, and the returned transaction is what
            // the tran parameters of the other methods accept.
            return baseDal.CreateTransaction(tran);
        }

        /// <summary>
        /// 执行统一的view_dataset,不能修改的请用此类执行
        /// </summary>
        /// <param name="iPara">String的集合</param>
        /// <param name="spName">spName的形式是procedure[SchemaName].[procedureName]。例如[dbo].[pr_BillSearch]。[dbo]可以省略 </param>
        /// <returns>返回(数据集、错误码、错误信息)。错误码为1,没有异常</returns>
        public DataSet ExecuteDataset(Dictionary<string, string> iPara, string spName, out string iErrorMsg)
        {
            // The error message comes back through iErrorMsg as the DAL sets it; this layer does
            // not inspect it.
            return baseDal.ExecuteDataset(iPara, spName, out iErrorMsg);
        }

        /// <summary>
        /// 执行统一的view_dataset,不能修改的请用此类执行
        /// </summary>
        /// <param name="jsonPara">参数集合</param>
        /// <param name="spName">spName的形式是procedure[SchemaName].[procedureName]。例如[dbo].[pr_BillSearch]。[dbo]可以省略 </param>
        /// <returns>返回(数据集、错误码、错误信息)。错误码为1,没有异常</returns>
        public DataSet ExecuteDataset(JObject jsonPara, string spName, out string iErrorMsg)
        {
            return baseDal.ExecuteDataset(jsonPara, spName, out iErrorMsg);
        }
        /// <summary>
        /// 执行统一的view_dataset,不能修改的请用此类执行
        /// </summary>
        /// <param name="jsonPara">参数集合</param>
        /// <param name="spName">spName的形式是procedure[SchemaName].[procedureName]。例如[dbo].[pr_BillSearch]。[dbo]可以省略 </param>
        /// <returns>返回数据集</returns>
        public DataSet ExecuteDataset(JObject jsonPara, string spName)
        {
            // Unlike the two overloads above, this one has no iErrorMsg output.
            return baseDal.ExecuteDataset(jsonPara, spName);
        }

        public  void SqlBulkCopyByDatatable(DataTable dt)
            {
            // Hands the whole DataTable to the DAL in one call, with no transaction parameter.
            baseDal.SqlBulkCopyByDatatable(dt);
        }

        /// <summary>
        /// 执行NonQuery
        /// </summary>
        /// <param name="jsonPara">参数集合</param>
        /// <param name="spName">spName的形式是procedure[SchemaName].[procedureName]。例如[dbo].[pr_BillSearch]。[dbo]可以省略 </param>
        public void ExecuteNonQuery(JObject jsonPara, string spName, SqlTransaction tran = null)
        {
            // This overload returns void, unlike the dictionary overload below, which returns a
            // bool and an error message.
            baseDal.ExecuteNonQuery(jsonPara, spName, tran);
        }
        /// <summary>
        /// 执行NonQuery
        /// </summary>
        /// <param name="iPara">String的集合</param>
        /// <param name="spName">spName的形式是procedure[SchemaName].[procedureName]。例如[dbo].[pr_BillSearch]。[dbo]可以省略 </param>
        /// <returns>返回是否成功，错误信息由iErrorMsg输出</returns>
        public bool ExecuteNonQuery(Dictionary<string, string> iPara, string spName, out string iErrorMsg, SqlTransaction tran = null)
        {
            return baseDal.ExecuteNonQuery(iPara, spName, out iErrorMsg, tran);
        }
        #endregion

        #endregion


    }
}
