/*
 * Shared base for Omron transports. It holds the queue of pending work that the polling thread
 * drains, and turns the raw bytes of a group read into block values. Word reads are sliced per
 * block from one buffer. Bit reads are byte-swapped per word, expanded, and compared with each
 * block's last value to flag changes.
 */
using System;
using Zaldalor.Concurrent;
using Zaldalor.TCP;
using Zaldalor.Logging;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;
using Zaldalor.PLC.Omron.Model;
using Zaldalor.IO;
using System.IO.Ports;
using Zaldalor.PLC.Support;

namespace Zaldalor.PLC.Omron {
    internal abstract class CxNet : PLCNet {
        //////////////////////////////////////////
        public abstract bool Connected { get; }
        public OmManager ommgr { get; set; }
        /// <summary>
        /// Filled by callers through Enqueue and drained by the subclass polling loop.
        /// </summary>
        protected TsQueue<object> qqW = new TsQueue<object>(256);
        public void Enqueue(object o) {
            qqW.Enqueue(o);
        }
        protected void _WordReadComp(Group grp, byte[] all) {
            foreach (WordBlock item in grp.BlockList) {
                // Each word is two bytes, so a block at address 105 in a group from 100 starts at
                // byte 10 and takes Point * 2 bytes.
                int start = (item.Address - grp.FromAddress) * 2;
                byte[] bs = new byte[item.Point * 2];
                Array.Copy(all, start, bs, 0, bs.Length);
                item.SetRawBytes(bs);
                item.Decode(bs);
            }
        }
        protected void _BitReadComp(Group grp, byte[] org) {
            int i;
            // Swaps each two-byte pair in place, changing the caller's buffer; an odd last byte is
            // left as is.
            for (i = 0; i < org.Length / 2; i++) {
                Array.Reverse(org, i * 2, 2);
            }
            byte[] enlarged = BitUtils.Enlarge8(org);
            foreach (BitBlock bit in grp.BlockList) {
                int word = bit.Address - grp.FromAddress;
                word *= 16;//Num Of Words in one Device Code.
                // The index treats the expanded array as 16 entries per word, e.g. address 102 bit
                // 3 in a group from 100 gives 2 * 16 + 3 = 35.
                int idx = word + bit.BitIndex;
                Assert.IsTrue(idx < enlarged.Length,
                    "{0}'s index[{1}] IndexOutOfRangeException",
                    bit, idx);
                byte prev = enlarged[idx];
                bool same = bit.Byte.Equals(prev);
                // Only a different value updates Byte and sets IsChanged; nothing here clears
                // IsChanged.
                if (!same) {
                    bit.IsChanged = true;
                    bit.Byte = enlarged[word + bit.BitIndex];
                }
            }
            // On the first scan every bit is reported changed once, even if its value matched, and
            // the flag is then cleared so later scans report real changes only.
            if (grp.IsFirstScanInvoke) {
                foreach (BitBlock bit in grp.BlockList) {
                    bit.IsChanged = true;
                }
                grp.IsFirstScanInvoke = false;
            }
        }
    }
}
