using System.CodeDom.Compiler;

namespace Velravo.Sync.Client
{
    /// <summary>
    /// 同步操作实体
    /// </summary>
    [GeneratedCode("Gluon", "2.0")]
    public class SyncOperation
    {
        /// <summary>
        /// ID
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 同步记录唯一标识
        /// </summary>
        public string OperationKey { get; set; }

        /// <summary>
        /// 客户端的同步ID版本号
        /// </summary>
        public long ClientSyncVersion { get; set; }

        /// <summary>
        /// 服务端的同步ID版本号
        /// </summary>
        public long ServerSyncVersion { get; set; }

        /// <summary>
        /// 是否来自服务端
        /// </summary>
        public bool IsFromServer { get; set; }

        /// <summary>
        /// 客户端请求数据
        /// </summary>
        public string ClientPayload { get; set; }

        /// <summary>
        /// 服务端返回数据
        /// </summary>
        public string ServerPayload { get; set; }

        /// <summary>
        /// 时间戳
        /// </summary>
        public string Stamp { get; set; }

        /// <summary>
        /// 同步状态
        /// </summary>
        public string Status { get; set; }
    
    }
}
