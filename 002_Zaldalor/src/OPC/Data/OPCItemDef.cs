using System.Runtime.InteropServices;

namespace Zaldalor.OPC.Data
{
    /// <summary>
    ///     This class contains data about an item required for AddItems and Validate calls.
    /// </summary>
    public class OPCItemDef
    {
        /// <summary>
        ///     Fully qualified name of the Item ID.
        /// </summary>
        public string ItemID;

        /// <summary>
        ///     客户端句柄.
        /// </summary>
        public int HandleClient;

        ///  <summary>
        /// OPC服务器定义的Blob.
        /// </summary>
        public byte[] Blob;

        /// <summary>
        /// 若Active为 true，连接的项点将对客户端激活和监听。
        /// </summary>
        public bool Active;

        /// <summary>
        /// 项目访问路径.
        /// </summary>
        public string AccessPath = string.Empty;

        /// <summary>
        /// 期望的数据类型.
        /// </summary>
        public VarEnum RequestedDataType;

        /// <summary>
        /// Leaves ItemID and Blob null, Active false, HandleClient 0 and AccessPath empty.
        /// </summary>
        public OPCItemDef()
        {
        }

        /// <summary>
        /// OPC 通讯项定义构造函数.
        /// </summary>
        /// <param name="id">要读取的完整项标识符.</param>
        /// <param name="activ">决定项访问的Active状态..</param>
        /// <param name="hclt">客户端句柄- 结构在客户端和服务器之间使用.</param>
        /// <param name="vt">请求的外部数据类型. 该类型应该是Automation兼容类型.</param>
        public OPCItemDef(string id, bool activ, int hclt, VarEnum vt)
        {
            // This constructor does not set Blob (it stays null) or AccessPath (it stays empty).
            ItemID = id; // 保存通讯项的名称
            Active = activ; // 保存要激活的通讯项状态
            HandleClient = hclt; // 保存通讯项的客户端句柄
            RequestedDataType = vt; // 保存通信项数据类型    
        }
    }
}
