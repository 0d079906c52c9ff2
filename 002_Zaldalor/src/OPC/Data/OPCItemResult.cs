/*
 * Plain record of one OPC item's result: error code, server handle, canonical VarEnum type, access
 * rights and blob bytes.
 */
using System.Runtime.InteropServices;
using Zaldalor.OPC.Interface;

namespace Zaldalor.OPC.Data
{
    public class OPCItemResult
    {
        public int Error;
        public int HandleServer;
        public VarEnum CanonicalDataType;
        public OPCACCESSRIGHTS AccessRights;
        public byte[] Blob;
    }
}
