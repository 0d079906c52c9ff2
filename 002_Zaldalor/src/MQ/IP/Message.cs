/*
 * Wraps the raw bytes of a message and reads its header fields from them. DecodeNames keeps the
 * given array as BB, then reads a big-endian Code and three fixed-width name fields from its first
 * 0x188 bytes. KindV and ChgKind read and overwrite the kind byte directly in BB, so they need BB
 * set first.
 */
using System.Text;

using Zaldalor.Utils;

namespace Zaldalor.MQ.IP
{
  class Message : MessageKind
  {
    /// <summary>The same kinds, reached as Message.Kind.X.</summary>
    public class Kind : MessageKind { }


    public byte[] BB              { get; set; }
    public string FromName        { get; set; }
    public string ToName          { get; set; }
    public string ReqName         { get; set; }
    public int Code               { get; set; }
    public Node Node              { get; set; }

    /// <summary>
    /// Writes into BB itself, so anything that later reads BB sees the new kind.
    /// </summary>
    public void ChgKind(byte b)
    {
      BB[4]                       = b;
    }

    public byte KindV             { get { return BB[4]; } }

    /// <summary>
    /// Header layout is 4 bytes Code, 4 skipped bytes (index 4, the kind byte, among them), then
    /// three 0x80-byte names: 4+4+3*128 = 392 = 0x188.
    /// </summary>
    public void DecodeNames(byte[] bs)
    {
      BB                          = bs;
      var mb                      = new MemoryBuffer(0x188);
      mb.Append(BB, 0, 0x188);
      mb.ResetSeek();
      Code                        = mb.ReadBeInt();
      mb.ReadBytes(4);
      FromName                    = mb.ReadAscii(0x80, Encoding.UTF8).Trim();
      ToName                      = mb.ReadAscii(0x80, Encoding.UTF8).Trim();
      ReqName                     = mb.ReadAscii(0x80, Encoding.UTF8).Trim();
    }

    public override string ToString()
    {
      return string.Format("[{0}->{1}] ({2}) {3:d2}", FromName, ToName, BB.Length, KindV);
    }
  }
}
