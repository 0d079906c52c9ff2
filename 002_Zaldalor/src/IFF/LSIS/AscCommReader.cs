/*
 * Reads a value from an LSIS reader through a port opened and closed around each call. It builds a
 * binary request with a checksum and sends it as hex text framed by ENQ and CR LF. It then reads a
 * reply with a fixed layout. Any failure sets ErrCode to -1 and ErrText to the exception message.
 */
using System;
using Zaldalor.Utils;
using Zaldalor.IFF;
namespace Zaldalor.IFF.LSIS
{
	public class AscCommReader : LsRF
	{
		public override void Read(IffObject iff)
		{
			long _t = SwUtils.T;
			try
			{
				Assert.IsTrue (iff.Size > 0, "IffObject Size not set");
				Assert.IsTrue (iff.Size.IsMultiple (4), "IffObject Size is not 4 multiple, size:{0}", iff.Size);
				// Size must be a positive multiple of 4. For example, Size 8 gives a count field
				// of 1, which is one less than Size/4.
				int var_counts = (iff.Size / 4) - 1;
				base.Open ();
				MemoryBuffer sensor_pkt = new MemoryBuffer (16);
				sensor_pkt.Append (0xf0);
				sensor_pkt.Append (0);
				sensor_pkt.Append (9);
				sensor_pkt.Append (3);
				sensor_pkt.Append (3);
				sensor_pkt.Append (0x23);
				sensor_pkt.Append (iff.Addr);	// addr
				sensor_pkt.Append (var_counts);
				MakeChecksum (sensor_pkt);
				MemoryBuffer mb = new MemoryBuffer (32);
				mb.Append (ENQ);
				mb.AppendAscii (HexaUtils.ToFF(sensor_pkt.ToBytes));
				mb.Append (new byte[] { 13, 10 });
				iff.Req = mb;
				IffComm.logger.I ("->RF {0} [{1}]", SwUtils.F(_t), mb.ToHex);
				base.Write (mb.ToBytes );
				MemoryBuffer rsp = iff.Rsp = new MemoryBuffer (32);
				// The reply is read in three parts: 11 header bytes, Size data bytes and 4
				// trailing bytes. PosChange(11) then skips the header so that ReadV gets only the
				// data, as text.
				rsp.Append (this.ReadBytes (11));
				rsp.Append (this.ReadBytes (iff.Size));
				rsp.Append (this.ReadBytes (4));
				rsp.PosChange (11);
				iff.ReadV = rsp.ReadAscii (iff.Size);
				iff.ErrCode = 0;
				IffComm.logger.I ("<-RF {0} [{1}]", SwUtils.F(_t), rsp.ToHex );
			}
			catch (Exception e)
			{
				iff.ErrText = e.Message;
				iff.ErrCode = -1;
				IffComm.logger.E (e);
			}
			finally
			{
				base.Close ();
			}
		}
		public override string ToString ()
		{
			return "LSIS AscCommReader " + base.H.PortName;
		}
	}
}
