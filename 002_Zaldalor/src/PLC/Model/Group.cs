/*
 * Holds the bit or word block definitions for one PLC memory group and turns them into address
 * ranges for reading. Blocks come from an INI file (sections "B" and "W", via ReadDefinedMessages)
 * or one at a time through the AddBitBlock and AddWordBlock overloads used for spreadsheet rows.
 * Device must be set before either path. ArrangeBlock then sorts the blocks, gives each one its
 * Device and Group, indexes them by name and fills PekenList with merged ranges. It is meant to
 * run once, after all blocks are added. Subclasses supply the concrete block types, and GroupV2
 * replaces the range building.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Zaldalor.Utils;
using Zaldalor.Logging;
using Zaldalor.Utils.Win32;
using Zaldalor.PLC.Support;
using Zaldalor.PLC.XLS;
using Zaldalor.LINQ;

namespace Zaldalor.PLC.Model
{
	[Serializable]
    public abstract class Group
    {
        protected static Logger logger = Logger.GetLogger();

		/// <summary>
		/// Blocks in load order until ArrangeBlock sorts them by address. After that, write-only
		/// blocks are removed from this list.
		/// </summary>
		private List<Block> blockList  = new List<Block>(256);
        /// <summary>
        /// Holds the same blocks as BlockList. ArrangeBlock sorts this copy by descending
        /// CallbackOrder, with ties broken by address.
        /// </summary>
        private List<Block> callbackOrderList = new List<Block>(256);
        private string path;
        /// <summary>
        /// Address ranges built by ArrangeBlock. Each Peken has a start Address and a Point count.
        /// The list is never cleared here, only in ClearBlocks.
        /// </summary>
        internal List<Peken> PekenList { get; private set; } //2011-07-02

        public bool SwapChar { get; set; }

        internal BitBlock NewInstBitType()
        {
            return NewBitInstance;
        }

        private Dictionary<String, Block> mapBlock = new Dictionary<String, Block>();
        /// <summary>
        /// Each group starts with a unique GUID name until Name is assigned.
        /// </summary>
        private string name = Guid.NewGuid().ToString();

        /// <summary>
        /// Each access yields the block object used for the next parsed or added entry. The INI
        /// readers and the Add overloads call it once per block.
        /// </summary>
        protected abstract WordBlock NewWordInstance { get; }
        protected abstract BitBlock  NewBitInstance { get; }

        /// <summary>
        /// Largest Point a single Peken may cover. MakePekenList divides longer ranges by this
        /// value.
        /// </summary>
        internal virtual int MaxPointSize { get; set; }

        internal bool FirstChgd { get; set; }

        /// <summary>
        /// Defaults: range gap of 480 points, first-scan and first-change flags set.
        /// </summary>
        public Group()
        {
            FirstChgd = true;
            IsFirstScanInvoke = true;
            SplitGapPointSize = 480;
            PekenList = new List<Peken>(16);
        }

        /// <summary>
        /// The setter asserts that the file exists, so an unknown path fails here and not later
        /// during INI reading.
        /// </summary>
        public string Path
        {
            get
            {
                return path;
            }
            set
            {
                Assert.IsTrue(File.Exists(value), "{0} File Not Exist", value);
                path = value;
            }
        }

        public int DbNo { get; set; }

        public bool IsFirstScanInvoke { get; set; }

        public virtual int SplitGapPointSize { get; set; }

        /// <summary>
        /// The setter trims the value. A null value throws when Trim is called.
        /// </summary>
        public string Name {
            get {
                return name;
            }
            set {
                name = value.Trim();
            }
        }

        /// <summary>
        /// string을 int로 변환해서 쓰기위한 프로퍼티.
        /// </summary>
        public int IntName { get { return NumUtils.IntV(Name); } }

        public List<Block> BlockList {
            get {
                return blockList;
            }
            internal set {
                blockList = value;
            }
        }

        /// <summary>
        /// Same block objects as BlockList, kept in callback order.
        /// </summary>
        internal List<Block> CallbackOrderList
        {
            get
            {
                return callbackOrderList;
            }
            set
            {
                callbackOrderList = value;
            }
        }

        /// <summary>
        /// 블록이름으로 검색해줌.
        /// </summary>
        public Dictionary<String, Block> BlockDictionary
        {
            get
            {
                return mapBlock;
            }
        }

        /// <summary>
        /// Chooses which INI section is read. Bit groups read only "B" and word groups read only
        /// "W".
        /// </summary>
        public virtual bool IsBit { get; set; }
        public bool IsWord { get { return !IsBit; } }

        /// <summary>
        /// Do not use : 첫번째 offset.
        /// </summary>
        [Obsolete("Deprecated")]
        public int ToAddress { get; private set; }
        
        /// <summary>
        /// 첫번째 offset.
        /// </summary>
        public int FromAddress
        {
            get;
            internal set;
        }

        public virtual Device Device { get; set; }

        [Obsolete("Deprecated")]
        public int Point { get; private set; }

        //path에 file이 존재하는지 Assert됨.
        public Group ReadDefinedMessages(bool isBit, Device device, string path)
        {
            // Reuses the current Name. The other properties are replaced by the arguments.
            return ReadDefinedMessages(this.Name, isBit, device, path);
        }

        /// <summary>
        /// Group:Path, Group:Device 가 할당된 기준으로 Ini File 을 읽음.
        /// </summary>
        public virtual void ReadDefinedMessages()
        {
            // Both asserts must pass before any INI access. The readers below then add blocks to
            // the existing lists without clearing them first.
            Assert.IsFalse(string.IsNullOrEmpty(this.Path), "{0} Path Not Set", this);
            Assert.NotNull(this.Device, "{0} Device Not Set", this);

            Win32IniUtils ini = new Win32IniUtils();
            ini.FileName = this.Path;

            // Only one of these calls does any work, because each returns at once for the other
            // group kind.
            ReadBitIniMapFile(ini);
            ReadWordIniMapFile(ini);
        }


        /// <summary>
        /// Peken 구축
        ///     - IsNeedNewPeken -> SplitInterval
        ///     - MaxPointSize 적용
        /// </summary>
        public virtual void ArrangeBlock()
        {
            Assert.IsTrue(BlockList.Count > 0, "Block Size Is 0");

            // Bits sort by Address and then by BitIndex. Words sort by Address only.
            BlockList.Sort(new AddressCompare());
            CallbackOrderList.Sort(new CbOrderCompare());
            
            foreach(Block b in BlockList) {
                b.Device = this.Device;
                b.Group = this;
                // Names must be unique across the group. Calling this twice without ClearBlocks
                // trips this assert. Write-only blocks are indexed here before they are removed
                // below, so they can still be found by name.
                bool dup = BlockDictionary.ContainsKey(b.Name);
                Assert.IsFalse(dup, "Duplicate Block {0}", b);
                BlockDictionary.Add(b.Name, b);
            }

			// Write-only blocks are kept out of the read ranges. If every block was write-only,
			// the next assert fails.
			RemoveWriteOnlyBlocks();
			Assert.IsTrue(BlockList.Count > 0, "'{0}' group's block size 0", Name);
			
			MakePekenList();

			// PekenList is filled in address order, so its first entry gives the group's lowest
			// read address.
			FromAddress = PekenList[0].Address;
			logger.I("{0} Added", this);
			for(int i = 0, cnt=PekenList.Count; i<cnt; i++) {
				Peken k = PekenList[i];
				logger.I("[---- {0:d}/{1:d}] {2}", i, cnt, k);
			}
        }

        private void MakePekenList()
        {
            List<Block> sortedBlocks = new List<Block>();
            int shareStartAddress = 0;
            for (int i = 0 ; i < BlockList.Count; i++)
            {
                Block cur = BlockList[i];
                // Links neighbours in sorted order. The first block's Pre and the last block's
                // Next point back to the block itself.
                cur.Pre  = i.Equals(0) ? cur : BlockList[i-1];
                cur.Next = i.Equals(BlockList.Count - 1) ? (cur) : BlockList[i + 1];
                // Start address of the range currently being built.
                if (i.Equals(0)) shareStartAddress = cur.Address;
                sortedBlocks.Add(cur);
            }
            sortedBlocks.Sort(new AddressCompare());
            List<Peken> temp = new List<Peken>();
            foreach (Block cur in sortedBlocks)
            {
                // The block decides from the gap size whether a range ends with it.
                bool isNeedNewPeken = cur.IsNeedNewPeken(SplitGapPointSize);
                if (isNeedNewPeken)
                {
                    Peken newP = new Peken();
                    newP.HexAddrType = this.Device.HexAddrType;
                    newP.Address = shareStartAddress;
                    // The range runs from its start to the end of this block. For example, with a
                    // start of 100 and a block at 150 with Point 10, the Point is 60.
                    newP.Point = cur.Address + cur.Point - shareStartAddress;
                    temp.Add(newP);
                    // The next range starts at the following block. For the last block this is the
                    // block itself.
                    shareStartAddress = cur.Next.Address;
                }
            }
            foreach (Peken cur in temp)
            {
                //array of pekkens - 1
                if (cur.Point <= MaxPointSize)
                {
                    PekenList.Add(cur);
                }
                else
                {
                    // Cuts an oversized range into full chunks plus a remainder. With Point 1000
                    // and MaxPointSize 480, m is 2 and n is 40, giving ranges at +0 and +480 (480
                    // each) and at +960 (40).
                    int m = cur.Point / MaxPointSize;
                    int n = cur.Point % MaxPointSize;
                    for (int i = 0; i < m; i++)
                    {
                        Peken newP = new Peken();
                        newP.HexAddrType = this.Device.HexAddrType;
                        newP.Address = cur.Address + (i * MaxPointSize);
                        newP.Point = MaxPointSize;
                        PekenList.Add(newP);
                    }
                    if (n > 0)
                    {
                        Peken newP = new Peken();
                        newP.HexAddrType = this.Device.HexAddrType;
                        newP.Address = cur.Address + (m * MaxPointSize);
                        newP.Point = n;
                        PekenList.Add(newP);
                    }
                }
            }
        }

        /// <summary>
        /// path에 file이 존재하는지 Assert됨.
        /// </summary>
        public Group ReadDefinedMessages(string name, bool bit, Device device, string path)
        {
            // The Path setter asserts that the file exists before any other property is changed.
            this.Path = path;
            this.Name = name;
            this.IsBit = bit;
            this.Device = device;
            ReadDefinedMessages();
            return this;
        }

		#region
		// Ini로 읽어낸 Block중 IsWriteOnly 인 블럭을 제거(since 2011.09.22)
		private void RemoveWriteOnlyBlocks()
		{
			// Matches are collected first and removed afterwards, because removing from BlockList
			// while the foreach runs over it would throw.
			List<Block> willRemovedBlocks = new List<Block>();
			foreach(Block block in BlockList) {
				if(block.IsWriteOnly) {
					willRemovedBlocks.Add(block);
				}
			}
			foreach(Block willRemovedBlock in willRemovedBlocks) {
				BlockList.Remove(willRemovedBlock);
			}
		}
		#endregion

		protected virtual void ReadBitIniMapFile(Win32IniUtils iniUtils)
		{
			// Word groups have no "B" section to read.
			if (IsWord) return;

			string[] names = iniUtils.GetKeyNames("B");
			Assert.IsTrue(names.Length > 0, "{0} Map Size 0", this);

			foreach(string name in names) {
				// Keys made only of whitespace are skipped.
				if(name.Trim().Length < 1) continue; //ignore emptyline
				
				BitBlock bit = NewBitInstance;
				string iniV = iniUtils.GetString("B", name, string.Empty).Trim();
				// Drops any "/option" suffix before the address is parsed.
				iniV = ReadAutoOffOption(bit, iniV);

				//20035C.1 OR 200AF.01 ... 
				string address = iniV.Split('.')[0];
				// The value has the form address.bitIndex, for example "20035C.1".
				string bitIndex = iniV.Split('.')[1];

				Assert.IsTrue(1 == bitIndex.Length,
					"BitIndex fail, Hexa value 0-9, A-F");
				
				bit.Address = NumUtils.IntV(address);
				// The bit index is a single hex digit, so "C" gives 12.
				bit.BitIndex = int.Parse(bitIndex, System.Globalization.NumberStyles.HexNumber);
				bit.Name = name;
				bit.Device = this.Device;
				bit.Point = 1;
				BlockList.Add(bit);
				// INI bits skip AddBitBlock's checks. Their Group is assigned later by
				// ArrangeBlock.
				CallbackOrderList.Add(bit);
			}
			
			Assert.IsTrue(BlockList.Count > 0, "Block Size Is 0");
		}

		protected virtual string ReadAutoOffOption(BitBlock bit, string value)
		{
			int optIdx = value.Trim().IndexOf('/');

			// With no '/', or a '/' at the very start, the value is returned unchanged. The caller
			// has already trimmed the value, so the index also holds for the untrimmed string.
			if(optIdx < 1) return value;

            string iniAutoOffOptVal = StringUtils.SubstringAfter(value, "/").Trim();
            // Only "R" after the slash sets auto-off. For example, "200AF.3/R" sets IsAutoOff and
            // returns "200AF.3".
            bit.IsAutoOff = iniAutoOffOptVal.Equals("R");
			
			return value.Substring(0, optIdx);
		}

		/// <summary>
		/// Ini File Format : "CM130 = /10/A/*", "D4000 = /52/N", "D5001 = /1/F"
		/// </summary>
		private void ReadWordIniMapFile(Win32IniUtils iniUtils)
		{
			// Bit groups have no "W" section to read.
			if (IsBit) return;

			string[] names = iniUtils.GetKeyNames("W");
			Assert.IsTrue(names.Length > 0, "{0} Map Size 0", this);

			foreach(string name in names)
			{
				if(name.Length < 1) continue; //Ignore empty line...

				WordBlock word = NewWordInstance;
				
				// The value is split on '/' into address, point, format and optional flag. The
				// default "/0/" is used when the key has no value.
				string iniV = iniUtils.GetString("W", name, "/0/");
				
				string address = iniV.Split('/')[0].Trim(); //CM130, D4000, D5001			
				// Overridable, so subclasses can decide how the address text becomes a number.
				word.Address = ReadAddress(address); //130, 4000, 5001
				
				word.Point = NumUtils.IntV(iniV.Split('/')[1]);
				word.Format = iniV.Split('/')[2].Trim(); //"A", "SI", "N", "F"
				
				// The fourth field marks a watched block with "*" or a write-only block with "-".
				word.IsWatch = ReadWatchOption(iniV);
				word.IsWriteOnly = ReadWriteOnlyOption(iniV);
				word.Name = name;

				word.Device = this.Device;

				// Sends the block through the shared validation and defaulting steps.
				AddWordBlock(word);
			}

			Assert.IsTrue(BlockList.Count > 0, "Block Size Is 0");
		}

		protected virtual int ReadAddress (string address)
		{
			return NumUtils.IntV(address);
		}

		protected bool ReadWatchOption (string iniV)
		{
			// Values with only three fields, such as "D4000/52/N", have no option and return
			// false.
			if(iniV.Split('/').Length < 4) return false;
			return iniV.Split('/')[3].Trim().Equals("*");
		}

		protected bool ReadWriteOnlyOption (string iniV)
		{
			if(iniV.Split('/').Length < 4) return false;
			return iniV.Split('/')[3].Trim().Equals("-");
		}

		/// <summary>
		/// Excel Data(XlsBitBlock 등)를 읽어들이기 위한 함수
		/// </summary>
		public void AddBitBlock(BitBlock block)
		{
			Assert.NotNull(this.Device, "Device Not Set");
			Assert.IsFalse(string.IsNullOrEmpty(block.Name), "block name is null");
			Assert.IsTrue(block.Name.Trim().Length > 0, "Block name length 0");
			Assert.IsTrue(block.Address >= 0, "{0} invalid address '{1}'", block.Name, block.Address);

            // Bits always take one point. SubText is normalised so that it is never null.
            if (block.SubText == null) block.SubText = string.Empty;
            block.Device = this.Device;
			block.Point = 1;
			block.Group = this;
			
			this.BlockList.Add(block);
			this.CallbackOrderList.Add(block);
		}

		/// <summary>
		/// Excel Data(XlsWordBlock)를 읽어들이기 위한 함수
		/// </summary>
		public void AddWordBlock (string name, int address, int point, string format, bool watch)
		{
			WordBlock word = NewWordInstance;
			word.Name = name;
			word.Address = address;
			word.Point = point;
			word.Format = format;
			word.IsWatch = watch;

			AddWordBlock(word);
		}

		/// <summary>
		/// Excel Data(XlsWordBlock)를 읽어들이기 위한 함수
		/// </summary>
		public void AddWordBlock (WordBlock block)
		{
			Assert.NotNull(this.Device, "Device Not Set");
			Assert.IsFalse(string.IsNullOrEmpty(block.Name), "block name is null");
			Assert.IsTrue(block.Name.Trim().Length > 0, "Block name length 0");
			Assert.IsTrue(block.Address >= 0, "{0} invalid address '{1}'", block.Name, block.Address);
			// A bit-type word must span exactly one point.
			Assert.IsFalse(block.BitType && !(block.Point == 1), "{0} BitType support 1 word only", block.Name);

            string format = block.Format;
			// Only formats A, SI, N and F are accepted. The comparison is case-sensitive and does
			// not trim.
			Assert.IsTrue(format.Equals("A") ||
                format.Equals("SI") ||
                format.Equals("N") ||
                format.Equals("F"),
                    "Formats A,N,F,SI Only '{0}'", format);

			block.Group = this;

			// A Multiple of 0 becomes 1. A missing formatter defaults to "F2".
			if(block.Multiple == 0) {
				block.Multiple = 1;
			}
			if(string.IsNullOrEmpty(block.MultipleFormatter)) {
				block.MultipleFormatter = "F2"; //default
			}

            if (block.SubText == null) block.SubText = string.Empty;

			// Point 0 becomes 1, so a stored Point of 0 still gives one read point.
			if (block.Point == 0) block.Point = 1; // CEYON Device : 기존 데이터와 호환성 문제(Block Point 가 0 이었음)

			this.BlockList.Add(block);
            this.CallbackOrderList.Add(block);
		}

        /// <summary>
        /// Excel Data(XlsBitBlock)를 읽어들이기 위한 함수, BLock의 Kind를 지정
        /// </summary>
        public BitBlock AddBitBlock (XlsBitBlock xlsB, Enum e)
        {
            // Builds and validates the block first, then tags it with the kind value.
            BitBlock block = AddBitBlock(xlsB);
			block.KindE = e;

			return block;
        }

        public BitBlock AddBitBlock (XlsBitBlock xlsB) {
            BitBlock bit = NewBitInstance;
            bit.Name = xlsB.TagName;
            bit.IsAutoOff = xlsB.AutoOff;
            bit.Address = xlsB.Addr;
            bit.BitIndex = xlsB.BitIndex;
            bit.SubNo = xlsB.SubNo;
            bit.SubText = xlsB.SubText;
            bit.CallbackOrder = xlsB.CallbackOrder;
            // Runs the shared checks, which also force Point to 1 and attach this group.
            AddBitBlock(bit);
            return bit;
		}

        /// <summary>
        /// Excel Data(XlsWordBlock)를 읽어들이기 위한 함수, Block의 Kind를 지정
        /// </summary>
        public WordBlock AddWordBlock (XlsWordBlock xlsW, Enum e)
        {
            // Builds and validates the block first, then tags it with the kind value.
            WordBlock block = AddWordBlock(xlsW);
			block.KindE = e;

			return block;
        }

        public WordBlock AddWordBlock (XlsWordBlock xlsW) {
            WordBlock word = NewWordInstance;
            word.Name = xlsW.TagName;
            word.Format = xlsW.Format;
            word.Address = xlsW.Addr;
            word.IsWatch = xlsW.Watch;
            word.Multiple = xlsW.MultipleV;
            word.MultipleFormatter = xlsW.MultipleFormat;
            word.Point = xlsW.Point;
            word.SubNo = xlsW.SubNo;
            word.SubText = xlsW.SubText;
            word.CallbackOrder = xlsW.CallbackOrder;
            // The spreadsheet's Point, Multiple and format still pass through the defaulting rules
            // above.
            AddWordBlock(word);
            return word;
        }

        /// <summary>
        /// 대용량 Block 처리를 위한 Clone임, Point가 큰 Block은 처리하지 못함.
        /// </summary>
        public Group Clone ()
        {
            // MemberwiseClone copies references, so the clone shares Device with the original;
            // it gets its own PekenList.
            Group clone = this.MemberwiseClone() as Group;
            // The clone gets fresh lists, so adding blocks to it leaves the original unchanged.
            clone.PekenList = new List<Peken>(16);

			clone.blockList = new List<Block>(BlockList.Count);
            clone.callbackOrderList = new List<Block>(BlockList.Count);
			foreach(Block block in BlockList)
			{
                if (block.IsBit)
                {
                    // Each cloned block goes back through the Add checks, which set its Group to
                    // the clone.
                    clone.AddBitBlock(block.Clone<BitBlock>());
                }
                else
                {
                    clone.AddWordBlock(block.Clone<WordBlock>());
                }
			}

            // The name index starts empty, so ArrangeBlock must run on the clone before lookups by
            // name work.
            clone.mapBlock = new Dictionary<string, Block>();

			return clone;
        }

        public void ClearBlocks()
        {
            // Empties all four collections, so ArrangeBlock can run again without duplicate-name
            // asserts.
            BlockDictionary.Clear();
            BlockList.Clear();
            CallbackOrderList.Clear();
            PekenList.Clear();
        }

        public override string ToString ()
        {
            // Pads Name to 8 characters and tags the group as B or W.
            return string.Format("[{0}] [{1}][{2}:{3}] Gap[{4}] MaxPoint[{5}]",
                Name.PadRight(8), (IsBit ? "B" : "W"), Device, FromAddress, SplitGapPointSize, MaxPointSize);
        }
	}

    /// <summary>
    /// Uses a different range builder. Blocks are ordered with LINQ, and a new range starts
    /// wherever the address jump to the next block is larger than SplitGapPointSize. This version
    /// does not remove write-only blocks or split ranges by MaxPointSize.
    /// </summary>
    public abstract class GroupV2 : Group
    {
        public override void ArrangeBlock()
        {
            // OrderBy is stable, so each later sort keeps earlier ties. The result orders by
            // Address, then Point, then BitIndex.
            BlockList = BlockList.OrderBy(x => x.BitIndex).OrderBy(y=>y.Point).OrderBy(z => z.Address).ToList();
            // The last descending sort is the primary key, so higher CallbackOrder comes first and
            // ties fall back to address order.
            CallbackOrderList = CallbackOrderList.OrderBy(x => x.BitIndex).OrderBy(y => y.Point).OrderBy(z => z.Address)
                .OrderByDescending(b=>b.CallbackOrder).ToList();
            BlockList.FwEach(x => {
                x.Device = this.Device;
                x.Group = this;
                Assert.IsFalse(BlockDictionary.ContainsKey(x.Name), "Duplicate Block {0}", x);
                BlockDictionary.Add(x.Name, x);
            });
            // An empty BlockList makes First() throw.
            BlockList.First().Pre = BlockList.First();
            BlockList.Last().Next = BlockList.Last();
            for (int i = 0 ; i < BlockList.Count - 1 ; i++)
                BlockList[i].Next = BlockList[i + 1];
            for (int i = 1 ; i < BlockList.Count; i++)
                BlockList[i].Pre = BlockList[i - 1];
            // The last block's Next is itself, which gives a gap of 0, so it never ends a split
            // here.
            List<Block> Split = BlockList.Where(x => x.Next.Address - x.Address > SplitGapPointSize).ToList();
            List<Block> TempList = new List<Block>();
            foreach (Block s in Split)
            {
                TempList.Add(s);
                TempList.Add(s.Next);
            }
            // The list is arranged as start/end pairs: first with split 1, then each split's Next
            // with the following split, and the last pair ends at the last block.
            TempList.Insert(0, BlockList.First());
            TempList.Add(BlockList.Last());
            for (int i = 0 ; i < TempList.Count ; i += 2)
            {
                Block Start = TempList[i];
                Block End = TempList[i + 1];
                // A range ends at the end block's address plus its Point. With blocks at 0 (Point
                // 2), 10 (Point 4) and 1000 (Point 1) and a gap of 480, the ranges are 0 with
                // Point 14 and 1000 with Point 1.
                PekenList.Add(new Peken() { Address = Start.Address, Point = End.Address - Start.Address + (IsBit ? End.Point : End.Point) });
            }
            logger.I(this);
            int idx = 0;
            PekenList.FwEach(x => logger.I("[---- {0}/{1:d}] {2}", ++idx, this.PekenList.Count, x));
        }

        public override string ToString ()
        {
            return string.Format("[{0,-10}] [{1}][{2}] Token[{3}]",
                Name, (IsBit ? "B" : "W"), Device, SplitGapPointSize);
        }
    }
}
