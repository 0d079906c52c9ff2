/*
 * Drives a network board through the mdfunc32.dll driver from one worker thread. That thread opens
 * the board, then takes queued groups to poll and blocks to write. A poll reads each group's
 * ranges into one buffer and then updates its blocks: bit blocks by comparing one byte per bit,
 * word blocks by decoding their slice. Reads and writes take lock0, so the poll thread and outside
 * callers of the public read and write methods do not interleave on the path. Nonzero driver codes
 * go through CheckError, which raises or only warns.
 */
using System;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;
using Zaldalor.PLC.Mitsubishi.Model;
using Zaldalor.PLC.Mitsubishi.Enums;
using System.Runtime.InteropServices;
using System.Threading;
using Zaldalor.PLC.Support;

namespace Zaldalor.PLC.Mitsubishi.IO
{
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal class MnetBoard : McTcpNet
    {
        /// <summary>
        /// Every call takes the path handle from mdOpen; buffers go in as a ref to their first
        /// element, so the driver reads or fills the managed array in place, and size is passed by
        /// ref.
        /// </summary>
        [DllImport("mdfunc32.dll", CharSet = CharSet.Auto)]
        static extern short mdOpen(short channel, short mode, ref int path);
        [DllImport("mdfunc32.dll", CharSet = CharSet.Auto)]
        static extern short mdClose(int path);
        [DllImport("mdfunc32.dll", CharSet = CharSet.Auto)]
        static extern int mdSendEx(int path, int network, int station, int deviceType, int address, ref int size, ref byte buffer);
        [DllImport("mdfunc32.dll", CharSet = CharSet.Auto)]
        static extern int mdReceiveEx(int path, int network, int station, int deviceType, int address, ref int size, ref byte buffer);
        [DllImport("mdfunc32.dll", CharSet = CharSet.Auto)]
        static extern int mdDevSetEx(int path, int network, int station, int deviceType, int address);
        [DllImport("mdfunc32.dll", CharSet = CharSet.Auto)]
        static extern int mdDevRstEx(int path, int network, int station, int deviceType, int address);
        [DllImport("mdfunc32.dll", CharSet = CharSet.Auto)]
        static extern int mdBdLedRead(int path, ref short buf);
        
        //device codes *from Mitsubishi document*
        const short DevX = 1;
        const short DevY = 2;
        const short DevL = 3;
        const short DevM = 4;
        const short DevD = 13;
        const short DevB = 23;
        const short DevW = 24;

        /// <summary>
        /// Handle set by mdOpen; IsConnected treats any positive value as an open board.
        /// </summary>
        int connPath;
        /// <summary>
        /// Serializes driver calls from the polling thread and from outside callers of WriteOneBit,
        /// WriteOneWord, ReadArray, WriteArray and ReadLedState.
        /// </summary>
        readonly object lock0 = new object();

        /// <summary>
        /// These are defaults only: Open replaces Channel with the configured one, and Mode stays 1
        /// unless a caller sets it.
        /// </summary>
        public MnetBoard() {
            Channel = 51;
            Mode = 1;
        }

        public override bool IsConnected
        {
            get { return connPath > 0; }
        }

        public int Mode { get; set; }
        private int Channel { get; set; }

        void Open()
        {
            // Every added bit and word block gets the configured channel before the open; the
            // foreach casts expect Miz blocks and throw on any other type.
            Channel = Mgr.Config.Channel;
            foreach (MizBitBlock b in Mgr.AddedBits) b.Channel = Channel;
            foreach (MizWordBlock b in Mgr.AddedWords) b.Channel = Channel;

            int code = mdOpen((short)Channel, (short)Mode, ref connPath);
            CheckError(code);
            // Reached only when CheckError accepted the open code.
            Mgr._OnContd();
        }

        void Close()
        {
            try
            {
                // A missing path or failed close ends up only in the log; a nonzero close code is
                // just a warning, so _OnDiscontd still runs after it.
                Assert.IsTrue(connPath > 0, "Not opened MnetBoard");
                int code = mdClose(connPath);
                CheckError(code, false);
                Mgr._OnDiscontd();
            }
            catch (Exception e) { logger.E(e); }
        }
        
        private void WriteWord(Block block) {
            lock (lock0)
            {
                Assert.IsTrue(connPath > 0, "Not connected");
                int dev = GetDeviceType(block.Device);
                // bs[0] is taken by ref, so the encoding must hold at least one byte; network and
                // station come from the block's group, which must be a MizGroup.
                byte[] bs = block.Encode;

                MizGroup grp = block.Group as MizGroup;
                int size = bs.Length;
                int code = mdSendEx(connPath, grp.NetNo, grp.StNo, dev, block.Address, ref size, ref bs[0]);
                CheckError(code);
            }
        }

        private void WriteBit(BitBlock block) {
            lock (lock0)
            {
                int code = 0;
                MizGroup grp = block.Group as MizGroup;
                // A bit write is a single set or reset of one device address, not a buffer send.
                if (block.IsBitOn)
                    code = mdDevSetEx(connPath, grp.NetNo, grp.StNo, GetDeviceType(block.Device), block.Address);
                else
                    code = mdDevRstEx(connPath, grp.NetNo, grp.StNo, GetDeviceType(block.Device), block.Address);
                CheckError(code);
            }
        }

        /// <summary>
        /// Maps the device's Code to the driver's type constant, e.g. Code 0xA8 gives DevD, 13;
        /// polls, writes and the array methods all resolve their type here.
        /// </summary>
        int GetDeviceType(Device device) {
            switch (device.Code) {
                case 0x9C: return DevX;
                case 0x9D: return DevY;
                case 0x90: return DevM;
                case 0x92: return DevL;
                case 0xA8: return DevD;
                case 0xA0: return DevB;
                case 0xB4: return DevW;
            }
            Assert.Fail("Not support device '{0}'", device);
            return 0;//not reachable
        }

        /// <summary>
        /// Open runs once on this thread. Where it fails (no board, or no mdfunc32.dll as on Linux)
        /// the failure is logged and the board stays disconnected, with the thread left waiting.
        /// The loop ends only on ThreadAbortException. Every other exception is logged and passed
        /// on, and the next queue item is served.
        /// </summary>
        public override void _ThPekenReq()
        {
			try
			{
				Open();
			}
			catch (Exception e)
			{
				logger.E(e);
				Mgr._OnLogEnque(e.Message);
				Mgr._OnDiscontd();
			}
			while (true)
			{
				try
				{
					// Items are dispatched by type; an unknown object fails and is logged by the
					// general catch, and the loop goes on.
					object data = qqW.Dequeue();
					if (data is Group)
						ReadGroup(data as Group);
					else if (data is Block)
						WriteOneBlock(data as Block);
					else if (data is DoInvokeChgdBlockNow)
						Mgr._InvokeChgdWordsAndBits();
					else
						Assert.Fail("Unknown queue object");
				}
				catch (ThreadAbortException e)
				{
					// The path is closed before the thread ends; in .NET Framework the abort is
					// raised again when this catch block finishes.
					logger.W("MnetBoard {0}", e.Message);
					Close();
					break;
				}
				catch (Exception e)
				{
					logger.E(e);
					Mgr._OnLogEnque(e.Message);
				}
			}
        }

        public override void WriteOneBit(BitBlock block)
        {
            WriteBit(block);
        }

        public override void WriteOneWord(WordBlock block)
        {
            WriteWord(block);
        }

        void ReadGroup(Group grp)
        {
            // The measured time includes waiting for lock0, so long writes on other threads also
            // show up as a slow read.
            long start = SwUtils.T;
            if (grp.IsBit)
                _pollBits(grp);
            else
                _pollWords(grp);
            CatchSlowIO(start, grp, 1000);
        }

        private void _pollWords(Group grp)
        {
            lock (lock0)
            {
                Assert.IsTrue(connPath > 0, "Not connected");
                MizGroup mg = grp as MizGroup;
                MemoryBuffer buff = new MemoryBuffer(32768);
				
                foreach (Peken pk in grp.PekenList)
                {
                    // Each range is read as Point words, Point*2 bytes, from its own address, e.g.
                    // Point 10 gives a 20-byte read, and the reads are appended in order after
                    // FillSpace1Word, building the group's bytes before any block changes.
                    FillSpace1Word(buff, grp, pk);
					
					int size = pk.Point * 2;
					byte[] tmp = new byte[size];
					int code = mdReceiveEx(connPath, mg.NetNo, mg.StNo, GetDeviceType(grp.Device), pk.Address, ref size, ref tmp[0]);
					CheckError(code);
					
					buff.Append(tmp);
                }
                // Decoding runs inside the lock, so no other driver call comes between the reads
                // and the block update.
                _pollWordsComp(grp, buff.ToBytes);
            }
        }

        public override byte[] ReadArray(MizDevice device, int address, int bsize)
        {
            Assert.IsTrue(connPath > 0, "Not connected");
            // Unlike polls and block writes, the array methods address the configured network and
            // station rather than a group's.
            int net = Mgr.Config.NetworkNumber;
            int st = Mgr.Config.StationNo;
            lock (lock0)
            {
                byte[] bs = new byte[bsize];
                // The returned array keeps the requested length whatever the driver reports back
                // through size.
                int code = mdReceiveEx(connPath, net, st, GetDeviceType(device), address, ref bsize, ref bs[0]);
                CheckError(code);
                return bs;
            }
        }

        public override int WriteArray(MizDevice device, int address, byte[] bs)
        {
            Assert.IsTrue(connPath > 0, "Not connected");
            int net = Mgr.Config.NetworkNumber;
            int st = Mgr.Config.StationNo;
            lock (lock0)
            {
                int typ = GetDeviceType(device);
                int size = bs.Length;
                int code = mdSendEx(connPath, net, st, typ, address, ref size, ref bs[0]);
                // Errors here are only logged as warnings and the raw code is returned, so the
                // caller has to check for nonzero itself.
                CheckError(code, false);
                return code;
            }
        }

        public override short[] ReadLedState()
        {
            lock (lock0)
            {
                short[] states = new short[2];
                // Both shorts are filled through a ref to the first element, and the array is
                // returned as the driver left it.
                mdBdLedRead(connPath, ref states[0]);
                return states;
            }
        }

        private void _pollBits(Group grp) {
            Assert.IsTrue(connPath > 0, "Not connected");
            MizGroup mg = grp as MizGroup;
            
            lock (lock0)
            {
                MemoryBuffer buff = new MemoryBuffer(16384);

                foreach (Peken pk in grp.PekenList)
                {                    
                    FillSpace1Byte(buff, grp, pk);

                    // Reads are aligned down to a 16-bit word and sized as Point/16 + 2 words:
                    // e.g. Address 37 and Point 20 give addr 32 and 6 bytes, 48 bits covering 32
                    // to 79, enough for 37 to 56 even across word edges.
                    int addr = pk.Address / 16 * 16;
                    int size = (pk.Point / 16 + 2) * 2;
                    byte[] tmp = new byte[size];
                    int code = mdReceiveEx(connPath, mg.NetNo, mg.StNo, GetDeviceType(grp.Device), addr, ref size, ref tmp[0]);
                    CheckError(code);
                    byte[] enlarged = BitUtils.Enlarge8(tmp);
                    // Point entries are taken from offset Address - addr, 5 in that example, so
                    // the buffer starts at the range's first bit.
                    buff.Append(enlarged, pk.Address - addr, pk.Point);
                }
                _pollBitsComp(grp, buff.ToBytes);
            }
        }//end _pollBits

        void _pollBitsComp(Group grp, byte[] bs_all) {
            foreach (BitBlock block in grp.BlockList)
            {
                // One byte per bit from the group's first address: e.g. FromAddress 32 and block
                // Address 40 give index 8; only a differing byte marks the block changed.
                int idx = block.Address - grp.FromAddress;
                if (block.Byte.Equals(bs_all[idx]) == false) {
                    block.IsChanged = true;
                    block.Byte = bs_all[idx];
                }
            }
            // On the first scan every block is marked changed, so listeners get each bit once even
            // when it equals the block's starting byte; the flag is then cleared.
            if (grp.IsFirstScanInvoke)
            {
                foreach (BitBlock block in grp.BlockList) block.IsChanged = true;
                grp.IsFirstScanInvoke = false;
            }

        }//end _pollBitsComp

        void _pollWordsComp(Group grp, byte[] bs_all) {
            foreach (WordBlock block in grp.BlockList)
            {
                // Two bytes per word from FromAddress: e.g. FromAddress 100, block Address 104 and
                // Point 2 copy bytes 8 to 11; each block stores its raw bytes and then decodes
                // them, with no changed flag set here.
                int idx = (block.Address - grp.FromAddress) * 2;
                byte[] bs_i = new byte[block.Point * 2];
                Array.Copy(bs_all, idx, bs_i, 0, bs_i.Length);
                block.SetRawBytes(bs_i);
                block.Decode(bs_i);
            }
        }

        /// <summary>
        /// A nonzero code fails with its text, so a failed open, poll or write is not taken as done;
        /// with raise false it is only logged as a warning and the caller goes on.
        /// </summary>
        void CheckError(int code, bool raise = true) {
            if (code.Equals(0)) return;
			
            string msg = string.Empty;
            // Codes -16 and -2303 share one message, and any unlisted code becomes "unknown
            // error".
            switch (code)
            {
                case 1: msg = string.Format("Code:'{0}' The driver has not been started.", code); break;
                case 2: msg = string.Format("Code:'{0}' Board response error.", code); break;
                case 68:
                    msg = string.Format("Code:'{0}' Specify the number with an open path.", code); break;
                case 70:
                    msg = string.Format("Code:'{0}' Correct the specification of the station number in the user program.", code); break;
                case -1: msg = string.Format("Code:'{0}' path error", code); break;
                case -2: msg = string.Format("Code:'{0}' device number error >> Check the head device number for the specified device.", code); break;
                case -3: msg = string.Format("Code:'{0}' device type error >> Check if the device type used is in the device list.", code); break;
                case -5: msg = string.Format("Code:'{0}' size error >> Check the device number and size.", code); break;
                case -6: msg = string.Format("Code:'{0}' number of block error >> Check the number of blocks specified in dev[0].", code); break;
                case -8: msg = string.Format("Code:'{0}' channel number error", code); break;
                case -13: msg = string.Format("Code:'{0}' write protection error", code); break;
                case -16: msg = string.Format("Code:'{0}' network or station number error >> set right network, station number.", code); break;
                case -2303: msg = string.Format("Code:'{0}' network or station number error >> set right network, station number.", code); break;
                case 101: msg = string.Format("Code:'{0}' Correct the routing parameter.", code); break;
                case 129: msg = string.Format("Code:'{0}' Check the device type.", code); break;
                case 130: msg = string.Format("Code:'{0}' Check the device number.", code); break;
                case 131: msg = string.Format("Code:'{0}' Check the size.", code); break;
                default: msg = string.Format("Code:'{0}' unknown error", code); break;
            }
            Assert.IsFalse(raise, "{0}", msg);
            logger.W(msg);
        }

    }//end class
}//end namespace
