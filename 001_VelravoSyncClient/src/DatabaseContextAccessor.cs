using System;
using Gluon;

namespace Velravo.Sync.Client
{
    /// <summary>
    /// 数据库上下文访问器
    /// </summary>
    public class DatabaseContextAccessor : IDisposable
    {
        /// <summary>
        /// 当前上下文
        /// </summary>
        public DatabaseContext Db { get; set; }

        /// <summary>
        /// 构造注入
        /// </summary>
        /// <param name="db">数据库上下文</param>
        public DatabaseContextAccessor(DatabaseContext db)
        {
            // A null context is rejected at construction.
            this.Db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Disposing the accessor also disposes the context it was given, so code outside the
            // scope must not keep using Db.
            this.Db.Dispose();
        }
    }
}
