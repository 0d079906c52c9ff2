/*
 * Group for the S7 DB device with MaxPointSize 400 and a split gap of 200 addresses. ArrangeBlock
 * sorts the blocks, links each to its neighbours, registers them by name and turns them into Peken
 * read ranges.
 */
using System;
using System.Collections.Generic;
using Zaldalor.LINQ;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Support;
using ST = System.UInt16;
using Zaldalor.Utils;
using System.Linq;

namespace Zaldalor.PLC.S7
{
    [Serializable]
    public class S7Group : GroupV2
    {
        private const int MAX_POINT = 400;

        public S7Group()
        {
            Device = S7Device.DB;
            SplitGapPointSize = 200;
        }

        internal override int MaxPointSize
        {
            get
            {
                return MAX_POINT;
            }
        }

        protected override WordBlock NewWordInstance
        {
            get
            {
                return new S7WordBlock();
            }
        }

        protected override BitBlock NewBitInstance
        {
            get
            {
                return new S7BitBlock();
            }
        }

        public override void ArrangeBlock()
        { 
            // Each OrderBy re-sorts the whole list stably, so the last key wins: blocks end up
            // ordered by Address, then Point, then BitIndex; the callback list is ordered by
            // CallbackOrder descending first.
            BlockList = BlockList.OrderBy(x => x.BitIndex).OrderBy(x => x.Point).OrderBy(x => x.Address).ToList();
            CallbackOrderList = CallbackOrderList.OrderBy(x => x.BitIndex).OrderBy(x => x.Point).OrderBy(x => x.Address).OrderByDescending(x => x.CallbackOrder).ToList();
            BlockList.FwEach(x =>
            {
                x.Device = Device;
                x.Group = this;
                Assert.IsFalse(BlockDictionary.ContainsKey(x.Name),
                    "Duplicate Block {0}", x);
                BlockDictionary.Add(x.Name, x);
            });
            // The ends point to themselves, so the last block shows a gap of 0; First throws on an
            // empty list.
            BlockList.First().Pre = BlockList.First();
            BlockList.Last().Next = BlockList.Last();
            for (int i = 0; i < BlockList.Count - 1; i++)
            {
                BlockList[i].Next = BlockList[i + 1];
            }
            for (int i = 1; i < BlockList.Count; i++)
            {
                BlockList[i].Pre = BlockList[i - 1];
            }

            // Each gap pair closes one range and opens the next, and with the first and last
            // blocks added, split holds head and tail pairs. Example with gap 200 and word blocks
            // at 0, 10 (Point 4), 300, 310 (Point 4): ranges start at 0 with 10 - 0 + 8 = 18 and
            // at 300 with 18.
            var gap = BlockList.Where(x => x.Next.Address - x.Address > SplitGapPointSize).ToList();
            var split = new List<Block>();
            foreach (var item in gap)
            {
                split.Add(item);
                split.Add(item.Next);
            }
            split.Insert(0, BlockList.First());
            split.Add(BlockList.Last());
            {
                for (int i = 0; i < split.Count; i+=2)
                {
                    var head = split[i];
                    var tail = split[i + 1];
                    PekenList.Add(new Peken()
                    {
                        Address = head.Address,
                        Point = tail.Address - head.Address +
                            (IsBit? tail.Point : tail.Point * 2)
                    });
                }
                logger.I(this);
                int idx = 0;
                PekenList.FwEach(x => logger.I("[---- {0}/{1:d}] {2}"
                    , idx++, PekenList.Count, x));
            }
        }
    }
}
