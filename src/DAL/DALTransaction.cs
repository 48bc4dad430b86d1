/*
 * Wraps a MySqlTransaction together with the connection it was begun on, so BaseDAL can run every
 * statement of the transaction on that open connection. Commit, Rollback and Dispose each end the
 * inner transaction and close the connection.
 */
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace NewMem.DAL
{
    /// <summary>
    /// 事务,提交、回滚或释放时关闭它自己的连接
    /// </summary>
    public class DALTransaction : DbTransaction
    {
        private readonly MySqlConnection conn;
        internal MySqlTransaction Inner { get; }

        public DALTransaction(MySqlConnection conn)
        {
            this.conn = conn;
            Inner = conn.BeginTransaction();
        }

        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
        protected override DbConnection DbConnection => conn;

        public override void Commit()
        {
            Inner.Commit();
            conn.Close();
        }

        public override void Rollback()
        {
            Inner.Rollback();
            conn.Close();
        }

        protected override void Dispose(bool disposing)
        {
            Inner.Dispose();
            conn.Close();
            base.Dispose(disposing);
        }
    }
}
