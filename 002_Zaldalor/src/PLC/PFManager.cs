using System; using Zaldalor;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Zaldalor.QO;
using Zaldalor.PLC.Support;
using Zaldalor.Quartz;
using Zaldalor.PLC.Model;
using Zaldalor.PLC;
using Zaldalor.Utils;
using Zaldalor.Concurrent;
using Zaldalor.Dongle;
using Zaldalor.Logging;
using Zaldalor.Collections;


namespace Zaldalor.PLC {
    /// <summary>
    /// 설  명 : PLC, Board, I/O, HMI 와 통신한다.
    /// </summary>
    public abstract class PFManager
    {
        protected static Logger logger = Logger.GetLogger();

        public delegate void DelegateWriteComplete(Block block);
        public delegate void DelegateID(string id);                 // ID: PFMANAGER Configid
        public delegate void DelegateLog(string log);               // Log String
        public delegate void DelegateBitChanged(BitBlock block);
        public delegate void DelegateWordChanged(WordBlock block);

        public event DelegateWriteComplete OnWriteComplete;               // PFManager 상속시 구현
        public event DelegateID OnConnect;                          // PFManager 상속시 호출
        public event DelegateID OnDisconnect;                       // PFManager 상속시 호출
                                                                    
        public event DelegateLog OnLog;
        public event DelegateBitChanged OnBitChanged;
        public event DelegateWordChanged OnWordChanged;

        public event TAction<MapScan> OnCollected;
        public event TAction OnFirstColtd;

        public string IpAddr { get { return PFConfig.IpAddress; } }
        public abstract bool IsConnected { get; }
        
        #region Group

        private List<Group> addedGrpList = new List<Group>();
        private Dictionary<string, Group> mapGrp = new Dictionary<string, Group>();
        private Dictionary<string, Block> mapBit = new Dictionary<string, Block>();
        private Dictionary<string, Block> mapWord = new Dictionary<string, Block>();
        /// <summary>
        /// Last ON time of each bit in bit-type words, keyed "WordName.HexIndex".
        /// </summary>
        private Dictionary<string, DateTime> ddBitTypeWOnTime = new Dictionary<string, DateTime>(10240);

        internal abstract PFConfig PFConfig { get; }

        #endregion


        readonly object lock1 = new object();

        protected TsQueue<QueueObject> qq = new TsQueue<QueueObject>(512);
        CbTimer pollTimer = new CbTimer();
        HashMap<string, SyncObject> waitChgTable = new HashMap<string, SyncObject>(64);

        public PFManager()
        {
        }

        /// <summary>
        /// 추가한 그룹중에서 GroupName 으로 검색
        /// </summary>
        /// <param Name="GroupName">Group Name</param>
        /// <returns></returns>
        public Group this[string groupName]
        {
            get { return GetGroup(groupName); }
        }

        public Group GetGroup(string groupName)
        {
            Zaldalor.Utils.Assert.IsTrue(mapGrp.ContainsKey(groupName), "Unknown GroupName '{0}'", groupName);
            return mapGrp[groupName];
        }

        /// <summary>
        /// 등록된 그룹을 구한다
        /// </summary>
        /// <returns></returns>
        public ICollection<Group> AddedGroups { get { return addedGrpList; } }
        public virtual ICollection<Block> AddedBits { get { return mapBit.Values; } }
        public virtual ICollection<Block> AddedWords { get { return mapWord.Values; } }


        /// <summary>
        /// 동일한 이름의 그룹을 리로드한다
        /// </summary>
        public void ReloadGroup(Group grp)
        {
            List<Block> removes;

            lock (lock1)
            {
                logger.I("{0} Reload Group", grp);
                removes = new List<Block>(64);
                // 현재 맵에서 삭제할 자료 구조를 보관함
                if (grp.IsBit)
                {
                    foreach (var e in mapBit.Values)
                    {
                        // Blocks are matched by group name, so the reloaded group replaces the one
                        // registered under the same name.
                        if (e.Group.Name.Equals(grp.Name)) removes.Add(e);
                    }
                    foreach (var e in removes) mapBit.Remove(e.Name);
                    InitValueSetBitsInReload(grp, removes);
                }
                else
                {
                    foreach (var e in mapWord.Values)
                    {
                        if (e.Group.Name.Equals(grp.Name)) removes.Add(e);
                    }
                    foreach (var e in removes) mapWord.Remove(e.Name);
                    InitValueSetWordsInReload(grp, removes);
                }
                mapGrp.Remove(grp.Name);

                foreach (Group g in addedGrpList.ToArray())
                {
                    if (g.Name.Equals(grp.Name))
                    {
                        addedGrpList.Remove(g);
                        logger.I("{0} removed by ReloadGroup function", g);
                    }
                }
                AddGroup(grp);
            }
        }


        /// <summary>
        /// Bit Block 을 신규 그룹과 병합하고 값을 바인드
        /// </summary>
        private void InitValueSetBitsInReload(Group grp_new, List<Block> removes)
        {
            Dictionary<string, BitBlock> dd = new Dictionary<string, BitBlock>(removes.Count);
            foreach (BitBlock b in removes)
            {
                dd.Add(b.Name, b);
            }

            // Bits present before the reload keep their state. New bits are marked changed so they
            // fire on the next collection. Values are set on the caller's group, which AddGroup
            // then clones.
            foreach (BitBlock b in grp_new.BlockList)
            {
                bool contains = dd.ContainsKey(b.Name);
                if (contains)
                {
                    b.IsBitOn = dd[b.Name].IsBitOn;
                }
                else
                {
                    b.IsChanged = true;
                }
            }
        }

        
        /// <summary>
        /// Word Block 을 신규 그룹과 병합하고 값을 바인드
        /// </summary>
        private void InitValueSetWordsInReload(Group grp_new, List<Block> removes)
        {
            Dictionary<string, Block> dd = new Dictionary<string, Block>(removes.Count);
            foreach (Block b in removes)
            {
                dd.Add(b.Name, b);
            }

            // Words keep their old value. New words are not marked changed.
            foreach (Block b in grp_new.BlockList)
            {
                bool contains = dd.ContainsKey(b.Name);
                if (contains)
                {
                    b.Value = dd[b.Name].Value;
                }
            }
        }

        /// <summary>
        /// multiple must be non-zero. A name that is not registered only logs a warning. Ascii and
        /// float words are rejected.
        /// </summary>
        public void AutoMultipleNumWordBlock(string name, int multiple, string formatter)
        {
            Assert.IsFalse(multiple.Equals(0), "Multiple value is 0");

            bool exist = this.HasWordName(name);
            if (!exist)
            {
                logger.W("[{0}] Req AutoMultiple but not exist word", name);
                return;
            }

            WordBlock wb = this.GetWordBlock(name);
            Assert.IsFalse(wb.IsAscii, "MultipleValue only support numeric block:{0}", wb);
            Assert.IsFalse(wb.IsFloat, "MultipleValue only support numeric block:{0}", wb);
            
            wb.Multiple = multiple;
            wb.MultipleFormatter = formatter;
        }


        /// <summary>
        /// 그룹을 등록한다
        /// </summary>
        /// <param name="grp"></param>
        public virtual void AddGroup(Group grp)
        {
            Assert.IsTrue(grp.BlockList.Count > 0, "'{0}' group's block size 0", grp.Name);
            Assert.NotNull(grp.Device, "Device not set");
            Assert.IsFalse(mapGrp.ContainsKey(grp.Name), "{0} duplicated group name", grp);

            // The registered copy is a clone, so later changes to the caller's Group object do not
            // affect what is polled.
            Group clone = grp.Clone();
            clone.ArrangeBlock();

            mapGrp.Add(clone.Name, clone);
            addedGrpList.Add(clone);

            // 블럭 맵에 등록
            foreach (Block b in clone.BlockDictionary.Values)
            {
                // ConfigID, ConfigType 설정
                b.ConfigID = PFConfig.Id;
                b.Owner = this;

                if (clone.IsBit)
                {
                    Assert.IsFalse(mapBit.ContainsKey(b.Name), "{0} duplicate bit name", b);
                    mapBit.Add(b.Name, b);
                }
                else
                {
                    Assert.IsFalse(mapWord.ContainsKey(b.Name), "{0} duplicate word name", b);
                    Assert.IsTrue(b.Point > 0, "{0} 's word point < 1", b);
                    mapWord.Add(b.Name, b);

                    // A word block must keep BitIndex 0. A non-zero index here means bit
                    // definitions were put in a word group.
                    Assert.IsTrue(b.BitIndex.Equals(0), "{0} BitIndex is '0' in word block, may be add code Group.IsBit=true", b.Name);
                }
            }

            // Runs over every registered bit, so a handshake partner must be registered in this
            // group or an earlier one.
            CheckExistPairHandshakeName();
        }

        /// <summary>
        /// 핸드쉐이킹 명칭 점검
        /// </summary>
        private void CheckExistPairHandshakeName()
        {
            foreach (BitBlock b in mapBit.Values)
            {
                if (b.IsAutoHandshake)
                {
                    bool exist = mapBit.ContainsKey(b.HandshakeName);
                    Assert.IsTrue(exist, "Can not find bit {0}'s handshake '{1}'", b.Name, b.HandshakeName);
                }
            }
        }

        /// <summary>
        /// 인스턴스의 비트블럭을 구함
        /// </summary>
        /// <param Name="name"></param>
        /// <returns></returns>
        public virtual BitBlock GetBitBlock(string name)
        {
            Assert.IsTrue(HasBitName(name), "Bit [{0}] not exist", name);
            return mapBit[name] as BitBlock;
        }

        /// <summary>
        /// 인스턴스의 비트블럭을 구함
        /// </summary>
        /// <param Name="name"></param>
        /// <returns></returns>
        public BitBlock ReadBit(string name)
        {
            return GetBitBlock(name.Trim()).Clone<BitBlock>();
        }

        /// <summary>
        /// 인스턴스의 워드블럭을 구함
        /// </summary>
        /// <param Name="name"></param>
        /// <returns></returns>
        public WordBlock ReadWord(string name)
        {
            return GetWordBlock(name.Trim()).Clone<WordBlock>();
        }

        /// <summary>
        /// 워드 WB, WW, ZR 에 Word 쓰기, ASCII, NUMERIC 모두 지원
        /// </summary>
        public void WriteWord(string name, int value)
        {
            WriteWord(name, value.ToString());
        }

        /// <summary>
        /// 워드 WB, WW, ZR 에 Word 쓰기, ASCII, NUMERIC 모두 지원
        /// </summary>
        public void WriteWord(string name, float value)
        {
            // float.ToString() uses the current culture, so the decimal separator follows the
            // thread's culture.
            WriteWord(name, value.ToString());
        }

        /// <summary>
        /// int32 로 쓰기(word2, RW)
        /// </summary>
        public void WriteWord(string name, int value, int after)
        {
            WriteWord(name, value.ToString(), after);
        }

        /// <summary>
        /// 일정 시간이 지난 후 쓰기(ms)
        /// </summary>
        public void WriteWord(string name, string value, int after)
        {
            // The delayed write captures name and value now. The connection check happens when the
            // timer fires.
            if (0 < after)
            {
                TimerUtils.Once(after, WriteWord, name, value);
                return;
            }

            WriteWord(name, value);
        }


        /// <summary>
        /// 원격 Device Code 와 Address 로 지정해서 쓰기
        /// </summary>
        /// <param name="dcode">PLC Memory Type</param>
        /// <param name="addr">Address, 128번지 이면 0x80 값 전달</param>
        /// <param name="mb">RawData</param>
        public virtual void WriteWord(int dcode, int addr, MemoryBuffer mb)
        {
        }

        /// <summary>
        /// 워드 WB, WW, ZR 에 Word 쓰기, ASCII, NUMERIC 모두 지원
        /// </summary>
        public virtual void WriteWord(string name, string value)
        {
            WordBlock _WB = GetWordBlock(name.Trim());

            // Writes while disconnected are dropped with a warning, not queued.
            if (!IsConnected)
            {
                logger.W("{0} write fail, not connected", _WB);
                return;
            }

            // The write goes out as a clone carrying OrgValue. The registered block keeps its
            // polled value until a poll reads it back.
            WordBlock _WBSet = _WB.Clone<WordBlock>();
            _WBSet.OrgValue = value;

            Enqueue(_WBSet);
        }

        public virtual WordBlock GetWordBlock(string name)
        {
            Assert.IsTrue(HasWordName(name), "Word [{0}] Not Exist", name);
            return mapWord[name] as WordBlock;
        }

        /// <summary>
        /// 그룹명이 등록되어 있는지 체크
        /// </summary>
        public bool HasGroupName(string grpName)
        {
            foreach (Group g in this.AddedGroups)
            {
                if (g.Name.Equals(grpName)) return true;
            }
            return false;
        }

        public virtual bool HasBitName(string name)
        {
            return mapBit.ContainsKey(name);
        }

        public virtual bool HasWordName(string name)
        {
            return mapWord.ContainsKey(name);
        }

        public void WriteOff(BitBlock block)
        {
            WriteBit(block.Name, false);
        }

        /// <summary>
        /// 쓰기가 완료되면 호출
        /// </summary>
        internal virtual void _OnWrited(Block block)
        {
            // Writes to the heartbeat block raise no events. Only the most recent HeartBeat name
            // is skipped, because hbName holds a single name.
            if (block.Name.Equals(hbName)) return;  // skip heartbeat

            qq.Enqueue(new QoWrote { Arg1 = block });

            if (block.IsBit)
            {
                BitBlock bb = block as BitBlock;
                // A bit written OFF is set OFF locally and its change event is queued at once,
                // without waiting for the next poll. Bits written ON are only reported by polling.
                if (!bb.IsBitOn)
                {
                    // 값 변경 발생
                    ChangeBit(bb.Name, false);
                    qq.Enqueue(new QoChgdBit { Arg1 = block });
                }
            }
        }

        public virtual void Connect()
        {
            // Precondition: not already connected through this instance.
            Assert.IsFalse(Alive, "{0} Already Connecting", PFConfig);
            if (0 == AddedGroups.Count)
            {
                logger.W("'{0}' added group is 0 check it", PFConfig.Id);
            }            

            
            Defender.IsLicensed(Disconnect);
            // BitType Block Initialize
            foreach (Block b in AddedWords)
            {
                WordBlock wb = b as WordBlock;
                if (wb.BitType)
                {
                    // Creates the 16 keys "Name.0" to "Name.F" used by _FireWordGroup. For a word
                    // named W they run W.0, W.1 … W.F, matching the "{0}.{1:X}" format used there.
                    for (int i = 0x0; i < 0x10; i++)
                    {
                        string key = string.Format("{0}.{1:X}", b.Name, i);
                        ddBitTypeWOnTime[key] = DateTime.Now;
                    }
                }
            }
            Alive = true;
            // Starts the single thread that raises all events in queue order.
            _TPQ = ThreadUtils.Invoke(_ThPullQueue);

            logger.I("{0} Connect Req.", this);
        }

        /// <summary>
        /// Disconnects network channel
        /// </summary>
        public virtual void Disconnect()
        {
            // Clears Alive and waits 200 ms, then stops the queue thread. The thread leaves its
            // loop on ThreadAbortException.
            Alive = false;
            LockUtils.Wait(200);
            ThreadUtils.Kill(_TPQ);
        }

        /// <summary>
        /// 등록한 모든 Block 을 삭제한다.
        /// </summary>
        public void RemoveAllBlocks()
        {
            lock (lock1)
            {
                mapBit.Clear();
                mapWord.Clear();
                AddedGroups.Clear();
                mapGrp.Clear();
            }

            logger.I("All registered groups, blocks remove completed.");
        }


        internal void _OnLogEnque(string log)
        {
            qq.Enqueue(new QoLog {Arg1 = log});
        }

        internal void _OnContd()
        {
            // A non-zero collectNo means collections already ran before this connection, so the
            // connect event is raised here. On the first connection it is raised from
            // _InvokeChgdWordsAndBits instead.
            if (0L != collectNo)
            {
                // Q1 콜렉 도중 리스타트되는 경우 증상 방어
                qq.Enqueue(new QoComm() { Arg1 = PFConfig.Id });
            }

            _OnTimePoll();
        }

        internal void _OnDiscontd()
        {
            qq.Enqueue(new QoNotComm() { Arg1 = PFConfig.Id });
        }


        /// <summary>
        /// Client 에서는 동작 시키지 마세요( ( boolean)true 는 주어지면 일찍 리턴됨 )
        /// 지정된 블럭(비트) 값이 지정한 값과 같으면 리턴함(리턴 값은 부울)
        /// </summary>
        public bool WaitChgBit(string name, bool exp, int timeout)
        {
            // Only one waiter per block name at a time; checked before the try, so a refused
            // second waiter leaves the first one's entry in place.
            Assert.IsFalse(waitChgTable.ContainsKey(name), "WaitChgBit Already Waiting:{0}", name);
            try
            {
                BitBlock _BB = ReadBit(name);
                if (_BB.IsBitOn == exp) return true;

                SyncObject o = new SyncObject();
                waitChgTable.Add(name, o);
                o.Lock();
                // Returns the result of Await: true when signalled within timeout ms.
                return o.Await(timeout);
            }
            finally
            {
                waitChgTable.Remove(name);
            }
        }

        /// <summary>
        /// Client 에서는 동작 시키지 마세요
        /// 지정된 블럭(워드) 값이 지정한 값과 같으면 리턴함
        /// </summary>
        public bool WaitChgWord(string name, int exp, int timeout)
        {
            return WaitChgWord(name, exp.ToString(), timeout);
        }

        /// <summary>
        /// 지정된 블럭(워드) 값이 지정한 값과 같으면 리턴함
        /// </summary>
        public bool WaitChgWord(string name, string exp, int timeout)
        {
            Assert.IsFalse(waitChgTable.ContainsKey(name), "WaitChgWord Already Waiting:{0}", name);
            try
            {
                WordBlock _WB = ReadWord(name);
                // Only watched words pass the change filter in _FireWordGroup, so an unwatched
                // word would never signal.
                Assert.IsTrue(_WB.IsWatch, "WaitChgWord Only Support Watch On");
                if (_WB.Value.Equals(exp)) return true;

                SyncObject o = new SyncObject();
                o.Expect = exp;
                waitChgTable.Add(name, o);
                o.Lock();
                return o.Await(timeout);
            }
            finally
            {
                waitChgTable.Remove(name);
            }
        }

        public void WriteBit(string name, bool on, int after)
        {
            if (0 < after)
            {
                TimerUtils.Once(after, WriteBit, name, on);
                return;
            }

            WriteBit(name, on);
        }

        public virtual void WriteBit(string name, bool on)
        {
            BitBlock _BB = GetBitBlock(name.Trim());

            // Connection fail write skip
            if (!IsConnected)
            {
                logger.W("{0} write fail, not connected", _BB);
                return;
            }

            // Write
            BitBlock _BBSet = _BB.Clone<BitBlock>();
            _BBSet.IsBitOn = on;

            Enqueue(_BBSet);
        }

        /// <summary>
        /// 비트블럭의 상태값을 강제 변경, 전송 하지 않음
        /// </summary>
        public virtual void ChangeBit(string name, bool value)
        {
            // Changes only the local state. Nothing is sent to the device and no change event is
            // raised.
            GetBitBlock(name).IsBitOn = value;
        }

        /// <summary>
        /// 워드블럭의 상태값을 강제 변경, 전송 하지 않음
        /// </summary>
        public virtual void ChangeWord(string name, string value)
        {
            // Sets OrgValue on the registered block only. Nothing is sent.
            GetWordBlock(name).OrgValue = value;
        }


        /// <summary>
        /// PollTimer
        /// </summary>
        private void _OnTimePoll()
        {
            bool lockTaken = false;
            try
            {
                // Held while enqueuing so ReloadGroup cannot change the group list mid-iteration.
                // Bit groups are queued before word groups, and the marker object comes last.
                Monitor.Enter(lock1, ref lockTaken);

                // 워드 블록, 비트 블록
                collectStart = SwUtils.T;

                // 블럭 그룹 통신을 수행
                foreach(var e in AddedGroups){
                    if (e.IsBit) Enqueue(e);
                }
                foreach(var e in AddedGroups){
                    if (e.IsWord) Enqueue(e);
                }

                // DoInvokeChgdBlockNow
                Enqueue(new DoInvokeChgdBlockNow());
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lock1);
            }
        }

        /// <summary>
        /// 변경된 사항에 대하여 콜백 수행
        /// </summary>
        internal void _InvokeChgdWordsAndBits()
        {
            // FirstColtd
            if (0L == collectNo)
            {
                // FPC 설정된 모니터마다 최초 콜백
                qq.Enqueue(new QoComm { Arg1 = this.PFConfig.Id });
                DlgUtils.Invoke(OnFirstColtd);
            }

            MapScan ms = new MapScan
            {
                CollectNo = ++collectNo,
                CollectTime = (int)SwUtils.Elapsed(collectStart)
            };
            DlgUtils.Invoke(OnCollected, ms);

            // Word groups fire before bit groups, so bits derived from bit-type words are queued
            // ahead of plain bit changes of the same scan. Held so ReloadGroup cannot change the
            // group list mid-iteration.
            lock (lock1)
            {
                foreach (Group grp in AddedGroups)
                {
                    if (grp.IsWord) _FireWordGroup(grp);
                }

                foreach (Group grp in AddedGroups)
                {
                    if (grp.IsBit) _FireBitGroup(grp);
                }
            }


            // FPC monitoring interval
            int t_interval = PFConfig.MonitorInterval;
            Assert.IsTrue(0 <= t_interval, "FPC monitor interval is < 0 ({0})", t_interval);

            // 캡쳐 후 시간 측정
            bool r = pollTimer.Once(_OnTimePoll, t_interval);
            Assert.IsTrue(r, "FPC interval change fail");
        }

        internal void _FireWordGroup(Group grp)
        {
            foreach (WordBlock w in grp.CallbackOrderList)
            {
                if (w.IsWatch && w.IsChanged && !w.Name.Equals(hbName))
                { // 값이 변경된 워드 블록???
                    w.IsChanged = false;
                    w.ChgdCount++;


                    WordBlock w2 = w.Clone<WordBlock>();
                    w2.FirstChgd = grp.FirstChgd;

                    // Word 변경의 콜백을 수행, 블럭 콜백
                    qq.Enqueue(new QoChgdWord { Arg1 = w2 });

                    // Bit 변경 이벤트 발생
                    // Device.Codes, DeviceMap 에 D, B 등으로 정의 되어
                    if (w.BitType)
                    {
                        System.Collections.BitArray bits = BitUtils.ChgBitArray(w.IntValue);
                        System.Collections.BitArray preBits = BitUtils.ChgBitArray(w.PreIntValue);

                        for (int i = 0x0; i < 0x10; i++)
                        {
                            bool b = bits[i];
                            bool b_pre = preBits[i];

                            // On the group's first collection all 16 bits are reported whatever
                            // their previous state; after that only bits that differ from the
                            // previous value are. For example, previous 0x0004 and new 0x0005
                            // report only bit 0, as "W.0" ON for a word named W.
                            if (grp.FirstChgd || b != b_pre)
                            {
                                BitBlock bb = grp.NewInstBitType();
                                bb.Device = w.Device;
                                bb.Name = string.Format("{0}.{1:X}", w.Name, i);
                                bb.Address = w.Address;
                                bb.BitIndex = i;
                                bb.SubText = w.SubText;
                                bb.SubNo = w.SubNo;
                                bb.IsBitOn = b;
                                bb.KindE = w.KindE;
                                bb.ConfigID = this.PFConfig.Id;
                                bb.FirstChgd = grp.FirstChgd;

                                if (bb.IsBitOn)
                                {
                                    ddBitTypeWOnTime[bb.Name] = DateTime.Now;
                                }
                                else
                                {
                                    // Keys for every bit of a bit-type word are pre-filled in
                                    // Connect, so an OFF seen before any ON still finds an entry
                                    // and reports the time of connection as its ON time. A word
                                    // added after Connect has no entry yet and reports now.
                                    DateTime onTime;
                                    bb.BitOnTime = ddBitTypeWOnTime.TryGetValue(bb.Name, out onTime) ? onTime : DateTime.Now;
                                }

                                // 비트 Blk 의 값을 출력
                                qq.Enqueue(new QoChgdBit { Arg1 = bb });
                            }
                        }
                    }

                    // Word 변경 이벤트 발생 (polling)
                    NotifySyncWord(w2);
                }
            }
            // Cleared only after every block in the group has been processed, so all changes from
            // the first scan carry FirstChgd.
            grp.FirstChgd = false;
        }

        internal void _FireBitGroup(Group grp)
        {
            foreach (BitBlock b in grp.CallbackOrderList)
            {
                // 값이 변경된 비트 블록???
                if (b.IsChanged && !b.Name.Equals(hbName))
                {
                    b.IsChanged = false;
                    // ChgdCount and BitOnTime change only on transitions to ON.
                    if (b.IsBitOn)
                    {
                        b.ChgdCount++;
                        b.BitOnTime = DateTime.Now;
                    }

                    // Listeners receive a clone, so later polls do not alter the block they hold.
                    BitBlock bb = b.Clone<BitBlock>();
                    bb.FirstChgd = grp.FirstChgd;

                    // 비트 블럭 변경 콜백 수행
                    qq.Enqueue(new QoChgdBit { Arg1 = bb });

                    // DelayAutoOff 후 비트 자동 OFF 처리
                    AutoBitOff(bb);

                    // Handshake 처리
                    AutoHandshake(bb);


                    // 비트 변경 이벤트 발생 (polling)
                    NotifySyncBit(bb);
                }
            }
            grp.FirstChgd = false;
        }

        private void NotifySyncBit(BitBlock block)
        {
            if (waitChgTable.ContainsKey(block.Name))
            {
                SyncObject o = waitChgTable[block.Name];
                // The signal fires on any change with no comparison. A bit has only two values,
                // and the waiter started only when it differed from the expected value.
                o.Signal();
            }
        }

        private void NotifySyncWord(WordBlock block)
        {
            if (waitChgTable.ContainsKey(block.Name))
            {
                SyncObject o = waitChgTable[block.Name];
                // Word waiters wake only when the new value equals the expected string exactly.
                if (block.Value.Equals(o.Expect))
                {
                    o.Signal();
                }
            }
        }

        /// <summary>
        /// Auto Handshake
        /// </summary>
        private void AutoHandshake(BitBlock clone)
        {
            if (!clone.IsAutoHandshake) return;

            bool bitOn = false;

            // In reply mode, an ON input writes the partner OFF and an OFF input writes nothing.
            // Otherwise the partner mirrors the input.
            if (clone.IsHandshakeReply)
            {
                // 입력이 ON 되면 핸드쉐이크 OFF 응답
                if (!clone.IsBitOn) return;
                bitOn = false;
            }
            else
            {
                // 입력이 ON 되면 핸드쉐이크 ON 응답
                bitOn = clone.IsBitOn;
            }

            WriteBit(clone.HandshakeName, bitOn);
        }

        /// <summary>
        /// DelayAutoOff(ms) 후 Off 지정된 블록에 대한 오토 OFF
        /// </summary>
        private void AutoBitOff(BitBlock clone)
        {
            if (clone.IsAutoOff)
            {
                // Only an ON transition schedules the OFF write. With DelayAutoOff at 0 or below,
                // WriteBit writes at once.
                if (clone.IsBitOn) WriteBit(clone.Name, false, DelayAutoOff);
            }
        }

        /// <summary>
        /// 동기 큐 처리
        /// </summary>
        private void _ThPullQueue()
        {
            // Every event handler runs on this one thread. A handler exception is logged and the
            // loop continues. An unknown queue object fails the assert, which is caught and logged
            // the same way.
            while (true)
            {
                try
                {
                    QueueObject qo = qq.Dequeue();

                    if (qo is QoChgdBit)
                    {
                        DlgUtils.Invoke(OnBitChanged, qo.Arg1);
                    }
                    else if (qo is QoChgdWord)
                    {
                        DlgUtils.Invoke(OnWordChanged, qo.Arg1);
                    }
                    else if (qo is QoLog)
                    {
                        DlgUtils.Invoke(OnLog, qo.Arg1);
                    }
                    else if (qo is QoWrote)
                    {
                        DlgUtils.Invoke(OnWriteComplete, qo.Arg1);
                    }
                    else if (qo is QoComm)
                    {
                        DlgUtils.Invoke(OnConnect, qo.Arg1);
                    }
                    else if (qo is QoNotComm)
                    {
                        DlgUtils.Invoke(OnDisconnect, qo.Arg1);
                    }
                    else
                    {
                        Assert.Fail("Unk Object {0}", qo);
                    }
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (Exception e)
                {
                    logger.E(e);
                }
            }
        }

        /// <summary>
        /// 블럭값을 로깅한다. 
        /// </summary>
        public string LogBlocks(params string[] names)
        {
            StringBuilder sb = new StringBuilder(1024);
            Block block;

            foreach (string name in names)
            {
                block = null;
                // A name registered as both bit and word is logged as the word.
                if (HasBitName(name)) block = this.ReadBit(name);
                if (HasWordName(name)) block = this.ReadWord(name);
                Assert.NotNull(block, "Not exist block name [{0}]", name);

                sb.AppendFormat("{0} {1}{2}", "                    ", block, Environment.NewLine);
            }

            return sb.ToString();
        }

        #region Fake

        /// <summary>
        /// 실제 신호 없이 강제로 비트블럭 변경 이벤트를 던지는 용도 ( 버튼 효과의 시뮬레이션 )
        /// </summary>
        public virtual void FakeBitChgd(BitBlock block)
        {
            // The passed block itself is queued, not a clone. Listeners see later changes the
            // caller makes to it.
            if (block.Owner == null) block.Owner = this;
            qq.Enqueue(new QoChgdBit { Arg1 = block });
        }

        /// <summary>
        /// after ms후 실제 신호 없이 강제로 비트블럭 변경 이벤트를 던지는 용도 ( 버튼 효과의 시뮬레이션 )
        /// </summary>
        public void FakeBitChgd(BitBlock block, int after)
        {
            if (0 < after)
            {
                TimerUtils.Once(after, FakeBitChgd, block);
                return;
            }

            FakeBitChgd(block);
        }

        /// <summary>
        /// 실제 신호 없이 강제로 워드 변경 이벤트를 던지는 용도의 프로시져 ( 버튼 효과의 시뮬레이션 )
        /// </summary>
        public virtual void FakeWordChgd(WordBlock block)
        {
            if (block.Owner == null) block.Owner = this;
            qq.Enqueue(new QoChgdWord { Arg1 = block });
        }

        public void FakeWordChgd(WordBlock block, int after)
        {
            if (0 < after)
            {
                TimerUtils.Once(after, FakeWordChgd, block);
                return;
            }

            FakeWordChgd(block);
        }

        #endregion

        #region HeartBeat

        private string hbName = string.Empty;

        /// <summary>
        /// 최소 비트 블록이 설정되어 있어야 작동, ( boolean)true, false 값이 교번 출력되고, 연결 해제후에도 음수
        /// 쓰레드 레벨 하트비트
        /// </summary>
        public void HeartBeat(string bitName, int interval)
        {
            hbName = bitName;
            ThreadUtils.InvokeEx(_ThHeartBeatBit, bitName, interval);
        }

        private void _ThHeartBeatBit(string bitName, int ms)
        {
            // Alternates starting with true, and writes only while connected. The loop never exits
            // on its own, and Disconnect does not stop it.
            bool v = true;
            while (true)
            {
                LockUtils.Wait(ms);
                if (IsConnected)
                {
                    WriteBit(bitName, v);
                    v = !v;
                }
            }
        }

        /// <summary>
        /// 최소 비트 블록이 설정되어 있어야 작동, ( boolean)true, false 값이 교번 출력되고, 연결 해제후에도 음수
        /// 쓰레드 레벨 하트비트
        /// </summary>
        public void HeartBeat(string wordName, int interval, int min, int max)
        {
            hbName = wordName;
            ThreadUtils.InvokeEx(_ThHeartBeatWord, wordName, interval, min, max);
        }

        private void _ThHeartBeatWord(string wordName, int ms, int min, int max)
        {
            int v = min;
            while (true)
            {
                LockUtils.Wait(ms);
                if (IsConnected)
                {
                    // Cycles min to max inclusive. For example, min 1 and max 3 write 1, 2, 3, 1,
                    // 2 …
                    WriteWord(wordName, v++);
                    if (v > max) v = min;
                }
            }
        }

        #endregion


        #region GroupCollect

        protected abstract void Enqueue(object o);

        /// <summary>
        /// Count of finished collections; 0 means none has completed yet.
        /// </summary>
        long collectNo;
        long collectStart;

        #endregion


        Thread _TPQ; // Thread for pull queue
        public int DelayAutoOff { get; set; }

        protected bool Alive { get; set; }

        internal Thread _TIO { get; set; }


    }
}
