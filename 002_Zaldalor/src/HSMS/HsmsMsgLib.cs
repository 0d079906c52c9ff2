/*
 * Keeps a library of SFMessage definitions loaded from XML and indexes them four ways: by name, by
 * stream number, by SxFx key to every definition with that key, and by SxFx to one auto-reply
 * definition. ReadMsgContent parses each child of the root element, and ClassifyMsgs replaces all
 * four indexes with new collections. AddNew extends the same indexes in place at runtime. The
 * indexer, GetAutoRep and FindWellKnownMsg hand out clones, so callers can change them without
 * altering the library. lock0 guards loading, Clear, AddNew, the indexer and FindWellKnownMsg; the
 * Has helpers and GetAutoRep take no lock themselves.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Zaldalor.Collections;
using Zaldalor.Logging;
using Zaldalor.SECSFlow.Core.Object;
using Zaldalor.Utils;

namespace Zaldalor.HSMS {
	public class HsmsMsgLib {
		internal Zaldalor.Collections.ISet<int> streams = new Set<int>();
		internal IDictionary<string, SFMessage> loadedMsgs = new Dictionary<string, SFMessage>();
		internal IDictionary<string, SFMessage> autoRepMsgs = new Dictionary<string, SFMessage>();
		IDictionary<string, List<SFMessage>> sxFyMsgs = new Dictionary<string, List<SFMessage>>();
		readonly object lock0 = new object();
		static Logger logger = Logger.GetLogger();
		
		internal void Clear() {
			lock (lock0) {
				streams.Clear();
				loadedMsgs.Clear();
				autoRepMsgs.Clear();
				sxFyMsgs.Clear();
			}
		}
		
		/// <param name="content">string of messages to read</param>
		public void ReadMsgContent(string content) {
			var li = new List<SFMessage>();
			var xmld = XmlUtils.LoadText(content);
			lock (lock0) {
				var root = xmld.DocumentElement;
				foreach (XmlNode node in root.ChildNodes) {
					var msg = new SFMessage();
					msg.ReadNode(node);
					li.Add(msg);
				}
				ClassifyMsgs(li);
			}
		}
		
		/// path to read msg lib
		public void ReadMsgLib(string path) {
			Assert.IsTrue(File.Exists(path), "{0} not exist", path);
			logger.I("Read sfm path:{0}", path);
			ReadMsgContent(File.ReadAllText(path));
		}
		
		/// Add at runtime. Not NAKed message
		public void AddNew(SFMessage msg) {
			lock (lock0) {
				bool has = HasMsg(msg.Name);
				Assert.IsFalse(has, "{0} duplicate name", msg.Name);
				loadedMsgs.Add(msg.Name, msg);
				streams.Add(msg.Stream);
				if (!sxFyMsgs.ContainsKey(msg.SxFx))
					sxFyMsgs.Add(msg.SxFx, new List<SFMessage>());
				sxFyMsgs[msg.SxFx].Add(msg);
				
				// The message is indexed by name, stream and SxFx before these checks. It also
				// becomes the auto-reply template only if it is an auto-reply, not primary, and
				// the first for its SxFx.
				if (!msg.IsAutoReply) return;
				if(msg.IsPrimary) return;
				if(autoRepMsgs.ContainsKey(msg.SxFx)) return;
				autoRepMsgs.Add(msg.SxFx, msg);
			}
		}
		
		void ClassifyMsgs(List<SFMessage> msgList) {
			// Each index is built in a fresh collection and only then assigned, so a new load
			// replaces the previous one instead of merging into it.
			var li = new Dictionary<string, SFMessage>(256);
			foreach (var msg in msgList) {
				var has = li.ContainsKey(msg.Name);
				Assert.IsFalse(has, "{0} duplicate name", msg.Name);
				li.Add(msg.Name, msg);
			}
			this.loadedMsgs = li;
			
			var streamSet = new Set<int>();
			foreach (var msg in msgList)
				streamSet.Add(msg.Stream);
			this.streams = streamSet;
			
			var ls = new Dictionary<string, List<SFMessage>>(128);
			foreach (var msg in msgList) {
				if (!ls.ContainsKey(msg.SxFx))
					ls.Add(msg.SxFx, new List<SFMessage>());
				ls[msg.SxFx].Add(msg);
			}
			sxFyMsgs = ls;
			
			var autodic = new Dictionary<string, SFMessage>();
			foreach (var msg in msgList) {
				// Only the first non-primary auto-reply definition for each SxFx is kept; later
				// ones with the same key are skipped, matching AddNew.
				if (!msg.IsAutoReply || msg.IsPrimary || autodic.ContainsKey(msg.SxFx)) 
					continue;
				autodic.Add(msg.SxFx, msg);
			}
			this.autoRepMsgs = autodic;
		}
		
		/// Not use nested key
		public bool HasMsg(string name) {
			return loadedMsgs.ContainsKey(name);
		}
		
		internal bool HasStream(int stream) {
			return streams.HasValue(stream);
		}
		
		internal bool HasSxFy(string sxfy) {
			return sxFyMsgs.ContainsKey(sxfy);
		}
		
		internal bool HasAutoRep(string sxfy) {
			return autoRepMsgs.ContainsKey(sxfy);
		}
		
		internal SFMessage GetAutoRep(string sxfy) {
			// The dictionary indexer throws KeyNotFoundException when sxfy has no auto-reply, so
			// check HasAutoRep first.
			return autoRepMsgs[sxfy].Clone() as SFMessage;
		}
		
		public SFMessage this[string name] {
			get {
				SFMessage msg; SFMessage ret;
				lock (lock0) {
					// Both asserts must pass: the library must be loaded and must hold the name.
					Assert.IsTrue(loadedMsgs.Count>0, "SFM not loaded");
					Assert.IsTrue(HasMsg(name), "{0} not exist in loaded messages", name);
					msg = loadedMsgs[name];
					ret = msg.Clone() as SFMessage; 
				}
				return ret;
			}  
		}
		
		/// First: found well-knownSFs including Models and Names;
		/// Second: not found well-knownSF, so copy matched SxFx SFMessage as is;
		/// Third: not found matched SxFx SFMessage so it error need for HsmsMsgLib.FindWellKnownMsg() NOK;
		internal void FindWellKnownMsg(SFMessage org, out List<SFMessage> compared) {
			// guarnteed 'org' is consistant in this routine.
			compared = new List<SFMessage>(8);
			lock (lock0) {
				// An unknown stream gives UnsupportedStream and an unknown SxFx gives
				// UnsupportedFunction; in both cases compared stays empty.
				if (!HasStream(org.Stream)) {
					org.UnkCode = (int)ReasonCode.UnsupportedStream;
					return;
				}
				string sxfy = org.SxFx;
				if (!sxFyMsgs.ContainsKey(sxfy)) {
					org.UnkCode = (int)ReasonCode.UnsupportedFunction;
					return;
				}
				var li = sxFyMsgs[sxfy];
				// Definitions are tried in list order, and org.UseLongIdx is set from each one
				// before the test. The first match calls CopyNames with org and sets UnkCode to
				// No. Clones that don't match are collected in compared.
				foreach (var msg in li) {
					var clone = msg.Clone() as SFMessage;
					org.UseLongIdx = msg.UseLongIdx;
					if (clone.IsWellKnown(org)) {
						clone.CopyNames(org);
						org.UnkCode = (int)ReasonCode.No;
						return;
					}
					compared.Add(clone);
				}
				// When nothing matched, PresentError is set only if UnkCode was still No; any
				// other code already on org is kept.
				if(org.UnkCode == (int)ReasonCode.No) org.UnkCode = (int)ReasonCode.PresentError;
			}
		} // eo FindWellKnownMsg
	} // c
} // ns
