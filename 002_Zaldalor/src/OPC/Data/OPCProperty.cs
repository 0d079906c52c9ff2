using System;
using System.Runtime.InteropServices;
using Zaldalor.OPC.Common;

namespace Zaldalor.OPC.Data
{
    /// <summary>
    /// OPC属性定义
    /// </summary>
    /// <seealso cref="IOPCBrowseServerAddressSpace.GetItemProperties"/>
    public class OPCProperty
    {
        /// <summary>
        /// 属性id
        /// </summary>
        public int PropertyID;
        /// <summary>
        /// 属性描述
        /// </summary>
        public string Description;
        /// <summary>
        /// 属性数据类型
        /// </summary>
        public VarEnum DataType;

        /// <summary>
        /// Formats as "ID:{id} '{description}' T:{type}", with the type text taken from
        /// DummyVariant.VarEnumToString.
        /// </summary>
        public override string ToString()
        {
            return String.Format("ID:{0} '{1}' T:{2}",
                PropertyID, Description, DummyVariant.VarEnumToString(DataType));
        }
    }
}
