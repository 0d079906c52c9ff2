/*
 * Base for PLC transports. Subclasses supply the polling loop, and the helpers time an I/O call
 * and pad a read buffer so each block's bytes land at their offset from the group start.
 */
using Zaldalor.Concurrent;
using Zaldalor.Logging;
using Zaldalor.TCP;
using Zaldalor.Utils;
using Zaldalor.PLC.Model;
using Zaldalor.IO;

namespace Zaldalor.PLC {
    internal abstract class PLCNet {
        protected static Logger logger = Logger.GetLogger();
        public abstract void _ThPekenReq();
        private long ElapsedTime(long prev) {
            return SwUtils.T - prev;
        }
        /// <summary>
        /// prevMills is a SwUtils.T reading taken before the I/O; the elapsed time is logged at
        /// debug level, and a warning is added when it exceeds limit.
        /// </summary>
        protected void CatchSlowIO(long prevMills, Group group, int limit) {
            long elapsed = ElapsedTime(prevMills);
            if (logger.IsDE) {
                logger.D("IO [{0:d3}ms] {1}", elapsed, group);
            }
            if (elapsed > limit) {
                logger.W("PLC overheat slow caught [{0:d3}ms] {1}",
                    elapsed, group);
            }
        }
        protected void FillSpace1Word(MemoryBuffer mb_all, Group grp, Peken iter) {
            // Two bytes per address: a Peken at 110 in a group from 100 needs mb_all to be 20
            // bytes long, so 20 minus the current length zeros are appended.
            int readablePointSize = (iter.Address - grp.FromAddress) * 2;
            int diffSize = readablePointSize - mb_all.Length;
            // A Peken that starts before data already read gives a negative gap and fails here, so
            // Pekens must come in rising address order without overlap.
            Assert.IsTrue(diffSize >= 0,
                "Invalid space size, Peken [{0}] Group [{1}] mb_all size [{2}]",
                iter, grp, mb_all.Length);
            mb_all.Append(new byte[diffSize]);
        }
        protected void FillSpace1Byte(MemoryBuffer mb_all, Group grp, Peken item) {
            // Same as FillSpace1Word with one byte per address, e.g. 110 from 100 pads to 10
            // bytes.
            int diffSize = item.Address - grp.FromAddress - mb_all.Length;
            Assert.IsTrue(diffSize >= 0,
                "Invalid space size, Peken [{0}] Group [{1}] mb_all size [{2}]",
                item, grp, mb_all.Length);
            mb_all.Append(new byte[diffSize]);
        }
        protected PLCNet() {
        }
    }
}
