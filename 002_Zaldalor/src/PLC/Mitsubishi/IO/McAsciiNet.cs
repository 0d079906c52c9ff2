/*
 * Each operation builds a text request from a fixed header, a length field, a timer field,
 * command, subcommand, device code, address and point count, then sends it over h. It then reads
 * the reply length, the end code and the rest of the data. Bit and word polling send one request
 * per Peken in a group and place each result into one buffer, positioned from the group's start
 * address, before handing that buffer to the base completion method. Word data is converted
 * between hex text and bytes, with the bytes of each pair swapped. A nonzero end code fails an
 * assertion.
 */
namespace Zaldalor.PLC.Mitsubishi.IO
{
    using System;
    using System.Runtime.CompilerServices;

    using Zaldalor.PLC.Mitsubishi.Enums;
    using Zaldalor.Utils;
    using Zaldalor.PLC.Model;


    /// <summary>
    /// MC protocol in ASCII mode over TCP. Each reply starts with a 14-byte prefix that is skipped.
    /// Next comes a 4-character hex length that includes the 4-character end code, so the data
    /// after it is length - 4 bytes. Each exchange holds this object's lock, because callers write
    /// and read from their own threads while the polling thread runs.
    /// </summary>
    class McAsciiNet : McTcpNet
    {
        /// <summary> '0' ASCII </summary>
        const byte BIT_0x30 = 0x30;
        /// <summary> '1' ASCII </summary>
        const byte BIT_0x31 = 0x31;

        /// <summary>
        /// This text is sent unchanged at the start of every request built in this class.
        /// </summary>
        string AsciiHeader
        {
            get
            {
                return "500000FF03FF00";
            }
        }

        /// <summary>
        /// Reads each Peken's bits in turn. The reply has one '0' or '1' character per point, which
        /// is turned into a byte of 0 or 1, so the group buffer holds one byte per bit.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected override void _ioPollBits(Group grp)
        {
            long _t = SwUtils.T;
            var bufferGroup = new MemoryBuffer(4096);

            var device = grp.Device as MizDevice;

            foreach (var pk in grp.PekenList)
            {
                MemoryBuffer mb = new MemoryBuffer(64);

                mb.AppendAscii(AsciiHeader);

                // requset data length 은 64bit(monitoring timer) + command(2) + subcommand(2) + addr(6) + devcode(2) + point(2)
                // 16진수임(최대길이 4096)
                mb.AppendAscii("0018");

                mb.AppendAscii("0000");

                mb.Append(MizCommand.READ.AsciiCodes);
                mb.Append(MizSubCommand.BIT.AsciiCodes);
                mb.Append(device.AsciiCode);
                mb.Append(Address6Byte(pk.Address, device));
                // The point count is sent as four hex characters; for example, 16 points become
                // "0010".
                mb.AppendAscii(pk.Point.ToString("X4"));

                h.WriteFlush(mb.ToBytes);
                h.ReadBytes(14);

                string resp_len = h.ReadAscii(4);
                // For example, "0014" parses to 20, which leaves 16 data characters after the end
                // code.
                int lenbytes = Int32.Parse(resp_len, System.Globalization.NumberStyles.HexNumber);
                string end_code = h.ReadAscii(4);
                int ec = Int32.Parse(end_code, System.Globalization.NumberStyles.HexNumber);

                // The data is read before the end code is checked. This way a failed reply is
                // still fully consumed, and the next exchange starts at a frame boundary.
                byte[] recvd = h.ReadBytes(lenbytes - 4);
                Assert.IsTrue(ec.Equals(0), "{0} Read error:{1:X4}->{2}", grp, ec, MizErrorCode.GetErrorText(ec));

                for (int i = 0; i < recvd.Length; i++)
                {
                    byte b = recvd[i];
                    // Only '0' and '1' are mapped; any other byte is kept as it is.
                    if (b.Equals(BIT_0x30)) recvd[i] = 0;
                    if (b.Equals(BIT_0x31)) recvd[i] = 1;
                }
                // Pads with zeros from the current buffer end up to this Peken's offset from the
                // group start. For example, with the group starting at 100, a Peken at 132 and 16
                // bytes already buffered, 16 zeros are added. Pekens must arrive in ascending
                // address order without overlap; otherwise the gap is negative and creating the
                // array throws.
                int seek = (pk.Address - grp.FromAddress) - bufferGroup.Length;
                bufferGroup.Append(new byte[seek]);
                bufferGroup.Append(recvd);
            }

            base.CatchSlowIO(_t, grp, 1000);
            // The completion runs only after every Peken has been read, so it receives the whole
            // group at once.
            base._BitReadComp(grp, bufferGroup.ToBytes);
        }

        /// <summary>
        /// The address is sent as six characters, in decimal unless the device has the hex flag.
        /// For example, 1234 gives "001234" in decimal or "0004D2" in hex.
        /// </summary>
        private byte[] Address6Byte(int addr, MizDevice device)
        {
            // HexAddrType 는 WordBlock에서만 설정했으므로
            // PollBitsBlocks는 device에서 확인 해 보자..
            if (device.HexAddrType == false)
            {
                return addr.ToString("D6").Change();
            }
            return addr.ToString("X6").Change();
        }

        /// <summary>
        /// Writes a single point. The count is fixed at "0001" and the value is one '1' or '0'
        /// character. The reply data is read and discarded before the end code is checked.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override void WriteOneBit(BitBlock block)
        {
            var device = block.Device as MizDevice;

            MemoryBuffer mb = new MemoryBuffer(64);

            mb.AppendAscii(AsciiHeader);

            // requset data length 은 64bit(monitoring timer) + command(2) + subcommand(2) + addr(6) + devcode(2) + point(2) + datalength(2)
            // 16진수임(최대길이 4096)
            mb.AppendAscii("0019");

            mb.AppendAscii("0000");

            mb.Append(MizCommand.WRITE.AsciiCodes);
            mb.Append(MizSubCommand.BIT.AsciiCodes);
            mb.Append(device.AsciiCode);
            mb.Append(Address6Byte(block.Address, device));
            mb.AppendAscii("0001");
            mb.Append(block.IsBitOn ? BIT_0x31 : BIT_0x30);

            h.WriteFlush(mb.ToBytes);
            h.ReadBytes(14);

            string resp_len = h.ReadAscii(4);
            int lenbytes = Int32.Parse(resp_len, System.Globalization.NumberStyles.HexNumber);
            string end_code = h.ReadAscii(4);
            int ec = Int32.Parse(end_code, System.Globalization.NumberStyles.HexNumber);

            h.ReadBytes(lenbytes - 4);
            Assert.IsTrue(ec.Equals(0), "{0} Read error:{1:X4}->{2}", block, ec, MizErrorCode.GetErrorText(ec));

        }

        /// <summary>
        /// Works like bit polling, except that each point is a word and is decoded from hex text to
        /// two bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected override void _ioPollWords(Group grp)
        {
            long _t = SwUtils.T;
            var device = grp.Device as MizDevice;
            var bufferGroup = new MemoryBuffer(2048);

            foreach (var pk in grp.PekenList)
            {
                MemoryBuffer mb = new MemoryBuffer(256);

                mb.AppendAscii(AsciiHeader);

                // requset data length 은 64bit(monitoring timer) + command(2) + subcommand(2) + addr(6) + devcode(2) + point(2)
                // 16진수임(최대길이 4096)
                mb.AppendAscii("0018");

                mb.AppendAscii("0000");

                mb.Append(MizCommand.READ.AsciiCodes);
                mb.Append(MizSubCommand.WORD.AsciiCodes);
                mb.Append(device.AsciiCode);
                mb.Append(Address6Byte(pk.Address, device));
                mb.AppendAscii(pk.Point.ToString("X4"));

                h.WriteFlush(mb.ToBytes);
                h.ReadBytes(14);
                string resp_len = h.ReadAscii(4);	// resp data length
                int lenbytes = Int32.Parse(resp_len, System.Globalization.NumberStyles.HexNumber);
                resp_len = h.ReadAscii(4);	// end code
                int endcode = Int32.Parse(resp_len, System.Globalization.NumberStyles.HexNumber);

                byte[] recvd = h.ReadBytes(lenbytes - 4);
                Assert.IsTrue(endcode.Equals(0), "{0} Readword Error:{1:X4}->{2}", grp, endcode, MizErrorCode.GetErrorText(endcode));

                byte[] decoded = DecodeAsciiModeWord(recvd);
                // The offset is in bytes, at two per word. For example, with the group starting at
                // 200, a Peken at 210 lands at byte 20, minus whatever is already buffered.
                int gap = (pk.Address - grp.FromAddress) * 2 - bufferGroup.Length;
                bufferGroup.Append(new byte[gap]);
                bufferGroup.Append(decoded);
            }
            CatchSlowIO(_t, grp, 1000);
            _WordReadComp(grp, bufferGroup.ToBytes);
        }

        /// <summary>
        /// word 단위로 읽는다.
        /// </summary>
        /// <param name="device"> device </param>
        /// <param name="address"> start address </param>
        /// <param name="size"> byte size, must be even </param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override byte[] ReadArray(MizDevice device,
            int address, int size)
        {
            // size counts bytes, so it must be even. For example, a size of 10 requests 5 points,
            // sent as "0005".
            Assert.IsTrue(size.IsMultiple(2), "Ascii ReadArray must even, but arg:{0}", size);
            int point = size / 2;

            MemoryBuffer mb = new MemoryBuffer(64);

            mb.AppendAscii(AsciiHeader);

            // requset data length 은 64bit(monitoring timer) + command(2) + subcommand(2) + addr(6) + devcode(2) + point(2)
            // 16진수임(최대길이 4096)
            mb.AppendAscii("0018");

            mb.AppendAscii("0000");

            mb.Append(MizCommand.READ.AsciiCodes);
            mb.Append(MizSubCommand.WORD.AsciiCodes);
            mb.Append(device.AsciiCode);
            mb.Append(Address6Byte(address, device));
            mb.AppendAscii(point.ToString("X4"));

            h.WriteFlush(mb.ToBytes);
            h.ReadBytes(14);
            string resp_len = h.ReadAscii(4);	// resp data length
            int lenbytes = Int32.Parse(resp_len, System.Globalization.NumberStyles.HexNumber);
            resp_len = h.ReadAscii(4);	// end code
            int endcode = Int32.Parse(resp_len, System.Globalization.NumberStyles.HexNumber);

            byte[] recvd = h.ReadBytes(lenbytes - 4);
            Assert.IsTrue(endcode.Equals(0), "{0} Miz Ascii ReadArray Error:{1:X4}->{2}", device, endcode, MizErrorCode.GetErrorText(endcode));
            // The decoded bytes are returned directly, without any placement inside a group.
            return DecodeAsciiModeWord(recvd);
        }

        /// <summary>
        /// 20bytes -> 10bytes , 0x45 0x41 -> 0xAE
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private byte[] DecodeAsciiModeWord(byte[] data)
        {
            // Every two hex characters become one byte; for example, "12AB" gives 0x12, 0xAB, and
            // the swap below turns that into 0xAB, 0x12. An odd trailing character is dropped.
            int length = data.Length / 2;
            var registers = new byte[length];
            for (int i = 0; i < registers.Length; i++)
            {
                byte[] twobytes = new byte[2];
                Array.Copy(data, i * 2, twobytes, 0, 2);
                string fourstring = twobytes.Change();
                // A character that is not hex makes Int32.Parse throw, and the exception reaches
                // the caller.
                registers[i] = (byte)Int32.Parse(fourstring, System.Globalization.NumberStyles.HexNumber);
            }

            //32bit 혹은 16바이트 단위로 바뀜으로 4바이트 단위로 다시 바꾼다.
            for (int i = 0; i < registers.Length / 2; i++)
            {
                // The bytes of each pair are swapped, so each word ends up low byte first; an odd
                // final byte stays where it is.
                Array.Reverse(registers, i * 2, 2);
            }

            return registers;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public override void WriteOneWord(WordBlock block)
        {
            // The length field counts 24 fixed characters plus four per point. For example, Point
            // 2 gives 32, which is sent as "0020".
            int length = 24 + (block.Point * 4);

            var device = block.Device as MizDevice;

            MemoryBuffer mb = new MemoryBuffer(128);

            mb.AppendAscii(AsciiHeader);

            // requset data length 은 64bit(monitoring timer) + command(2) + subcommand(2) + addr(6) + devcode(2) + point(2) + datalength(2)
            // 16진수임(최대길이 4096)
            mb.AppendAscii(length.ToString("X4"));

            mb.AppendAscii("0000");

            mb.Append(MizCommand.WRITE.AsciiCodes);
            mb.Append(MizSubCommand.WORD.AsciiCodes);
            mb.Append(device.AsciiCode);
            mb.Append(Address6Byte(block.Address, device));
            mb.AppendAscii(block.Point.ToString("X4"));
            // The length field above assumes that Encode yields two bytes per point, which become
            // four hex characters each.
            mb.Append(EncodeAsciiModeWord(block.Encode));

            h.WriteFlush(mb.ToBytes);
            h.ReadBytes(14);
            string resp_len = h.ReadAscii(4);	// resp data length
            int lenbytes = Int32.Parse(resp_len, System.Globalization.NumberStyles.HexNumber);
            resp_len = h.ReadAscii(4);	// end code
            int endcode = Int32.Parse(resp_len, System.Globalization.NumberStyles.HexNumber);
            h.ReadBytes(lenbytes - 4);
            Assert.IsTrue(endcode.Equals(0), "{0} WriteWord Error:{1:X4}->{2}", block, endcode, MizErrorCode.GetErrorText(endcode));
        }

        /// <summary>
        /// The reverse of decoding: it swaps each byte pair, then writes each byte as two uppercase
        /// hex characters, so 0xAB, 0x12 becomes "12AB". The swap happens on the passed array
        /// itself, so the caller's array is changed.
        /// </summary>
        private byte[] EncodeAsciiModeWord(byte[] data)
        {
            //32bit packing
            byte[] ext = new byte[data.Length * 2];

            //port가 다름으로 reverse 처리함, 16비트 단위로 데이터를 돌린다. 
            for (int i = 0; i < data.Length / 2; i++)
            {
                Array.Reverse(data, i * 2, 2);
            }
            for (int i = 0; i < data.Length; i++)
            {
                byte b = data[i];
                string text = b.ToString("X2");
                byte[] two = CharsetUtils.Change(text);
                ext[i * 2] = two[0];
                ext[i * 2 + 1] = two[1];
            }

            return ext;
        }
    }
}
