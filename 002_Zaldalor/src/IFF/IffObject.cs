/*
 * Holds one request/response exchange: an address and size, a value to write padded to Size, the
 * value read back, request and response buffers, an error code and a connection-keeping flag.
 */
using System;
using Zaldalor.Utils;

namespace Zaldalor.IFF
{
  [Serializable]
  public class IffObject : Foco
  {
    public int Addr { get; set; }

    public int Size { get; set; }

    private String wV = String.Empty;

    public String WriteV
    {
      get { return wV.PadRight(Size); }
      set { wV = value; }
    }

    public String ReadV { get; set; }

    public MemoryBuffer Req { get; set; }

    public MemoryBuffer Rsp { get; set; }

    public int ErrCode { get; set; }

    public String ErrText { get; set; }

    public bool? KeepTcp { get; set; }

    internal bool IsClose { 
      get
      { 
        // A null KeepTcp counts as close; only an explicit true keeps the connection.
        return (KeepTcp.HasValue) ? (KeepTcp.Value == false) : true;
      } 
    }

    public IffObject()
    {
      ChgNullValue();
      Req = new MemoryBuffer(16);
      Rsp = new MemoryBuffer(16);      
      ErrCode = -1;
    }

    public bool NoError { get { return (0 == ErrCode); } }
    
    internal IffObject Copy()
    {
      // The copy is shallow, so it shares the same Req and Rsp buffer instances.
      return this.MemberwiseClone() as IffObject;
    }
  }
}
