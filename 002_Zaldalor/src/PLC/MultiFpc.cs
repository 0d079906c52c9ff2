/*
 * Combines several PFManager instances behind a single PFManager. Connect maps every bit and word
 * name the added managers declared to its owning manager, forwards their events onto this
 * instance's queue, connects itself, and then connects each one. Writes, block lookups and name
 * checks go through those maps to the owner, so they only find names after Connect. Enqueue is not
 * supported here; forwarded events go straight onto qq.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zaldalor.LINQ;
using Zaldalor.PLC.Model;
using Zaldalor.QO;
using Zaldalor.Utils;

namespace Zaldalor.PLC {
	public class MultiFpc : PFManager {
		/// <summary>
		/// Maps a bit name to the manager that owns it; ddW does the same for words. Both are
		/// filled only by Connect.
		/// </summary>
		Dictionary<string, PFManager> ddB = new Dictionary<string, PFManager>(1024);
		Dictionary<string, PFManager> ddW = new Dictionary<string, PFManager>(1024);
		List<PFManager> ll = new List<PFManager>();
		/// <summary>
		/// Returned by the PFConfig override; the constructor sets its Id to MultiFpc.
		/// </summary>
		PFConfig cfg = new PFConfig();
		
		public MultiFpc() {
			this.PFConfig.Id = "MultiFpc";
		}
		
		public override void FakeBitChgd(BitBlock block) {
			// For a known name, the block is pointed at its owning manager and given that
			// manager's config Id and the registered block's KindE before the base handles the
			// change.
			if (HasBitName(block.Name)) {
				var single = ddB[block.Name];
				block.Owner = single;
				block.ConfigID = single.PFConfig.Id;
				block.KindE = GetBitBlock(block.Name).KindE;
			}
			base.FakeBitChgd(block);
		}
		
		public override void FakeWordChgd(WordBlock block) {
			if (HasWordName(block.Name)) {
				var single = ddW[block.Name];
				block.Owner = single;
				block.ConfigID = single.PFConfig.Id;
				block.KindE = GetWordBlock(block.Name).KindE;
			}
			base.FakeWordChgd(block);
		}
		
		public override void WriteBit(string name, bool on) {
			Assert.IsTrue(HasBitName(name), "[{0}] Not Exist", name);
			ddB[name].WriteBit(name, on);
		}
		
		public override void WriteWord(string name, string value) {
			Assert.IsTrue(HasWordName(name), "[{0}] Not Exist", name);
			ddW[name].WriteWord(name, value);
		}
		
		public void Add(PFManager single) {
			ll.Add(single);
		}
		
		public override ICollection<Block> AddedBits {
			// Builds a new list on each read.
			get { return ll.SelectMany(x => x.AddedBits).ToList(); }
		}
		public override ICollection<Block> AddedWords {
			get { return ll.SelectMany(x => x.AddedWords).ToList(); }
		}
		
		public override void Connect() {
			var bits = ll.SelectMany(x => x.AddedBits);
			var words = ll.SelectMany(x => x.AddedWords);
			
			// copy names on all PFManager instance
			foreach (var bit in bits) {
				// Names must be unique across all added managers; a repeated name fails the
				// assert.
				Assert.IsFalse(ddB.ContainsKey(bit.Name), "Duplicate name:{0}", bit);
				ddB.Add(bit.Name, bit.Owner);
			}
			foreach (var word in words) {
				Assert.IsFalse(ddW.ContainsKey(word.Name), "Duplicate name:{0}", word);
				ddW.Add(word.Name, word.Owner);
			}
			// Handlers are attached before any manager connects, so events raised while connecting
			// are already forwarded.
			ll.ForEach(x => x.OnBitChanged += _chgdBit);
			ll.ForEach(x => x.OnConnect += _contd);
			ll.ForEach(x => x.OnDisconnect += _discontd);
			ll.ForEach(x => x.OnLog += _OnLogEnque);
			ll.ForEach(x => x.OnWordChanged += _chgdWord);
			ll.ForEach(x => x.OnWriteComplete += _writed);
			base.Connect();
			ll.ForEach(x => x.Connect());
		}
		
		/// <summary>
		/// Disconnects every added manager, then this one.
		/// </summary>
		public override void Disconnect() {
			ll.ForEach(x => x.Disconnect());
			base.Disconnect();
		}
		
		void _discontd(string id) {
			qq.Enqueue(new QoNotComm(){Arg1 = id});
		}
		void _contd(string id) {
			qq.Enqueue(new QoComm(){Arg1 = id});
		}
		void _chgdBit(BitBlock block) {
			qq.Enqueue(new QoChgdBit(){Arg1 = block});
		}
		void _chgdWord(WordBlock block) {
			qq.Enqueue(new QoChgdWord(){Arg1 = block});
		}
		void _writed(Block block) {
			qq.Enqueue(new QoWrote(){Arg1 = block});
		}
		
		public override BitBlock GetBitBlock(string name) {
			Assert.IsTrue(HasBitName(name), "[{0}] Not Exist", name);
			return ddB[name].GetBitBlock(name);
		}
		public override WordBlock GetWordBlock(string name) {
			Assert.IsTrue(HasWordName(name), "[{0}] Not Exist", name);
			return ddW[name].GetWordBlock(name);
		}
		
		public override bool HasBitName(string name) {
			return ddB.ContainsKey(name);
		}
		public override bool HasWordName(string name) {
			return ddW.ContainsKey(name);
		}
		
		public override bool IsConnected {
			get {
				// With no added managers, 0 equals 0, so this reports connected.
				return ll.Count(x=> x.IsConnected) == ll.Count;
			}
		}
		
		public PFManager this[int idx] {
			get { return ll[idx]; }
		}
		
		public List<PFManager> AddedList {
			get { return ll; }
		}
		
		internal override PFConfig PFConfig {
			get { return cfg; }
		}
		
		protected override void Enqueue(object o) {
			throw new NotSupportedException();
		}
		
		public override string ToString() {
			var str = ll.FwFormat(x => x.PFConfig.Id);
			return string.Format("MultiFpc {0}", str);
		}
	}
}
