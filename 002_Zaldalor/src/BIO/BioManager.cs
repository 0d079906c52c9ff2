/*
 * Keeps the latest value of named bits and words, and reports each change through OnBitChgd or
 * OnWordChgd from a background loop rather than on the caller's thread. NewValue compares the
 * incoming value with the stored entry. It then updates that entry or adds the name when it is
 * seen for the first time, and queues a change object. _ThPullQueue, started by Init, takes those
 * objects off qq and raises the matching event, so Init must run before any queued change is
 * delivered.
 */
using System;
using System.Runtime.CompilerServices;
using Zaldalor.Utils;
using Zaldalor.Concurrent;
using Zaldalor.Collections;
using Zaldalor.QO;
using Zaldalor.Logging;
using System.Collections.Generic;
using System.IO.Ports;
using Zaldalor;
using System.Windows.Forms;

namespace Zaldalor.BIO
{
	public class BioManager
	{
		private TsQueue<QueueObject> qq = new TsQueue<QueueObject>();

		private static Logger logger = Logger.GetLogger();

		public event TAction<BioBit> OnBitChgd;	public event TAction<BioWord> OnWordChgd;


		private Dictionary<string, BioBit> bits = new Dictionary<string, BioBit>();
		private Dictionary<string, BioWord> words = new Dictionary<string, BioWord>();


		public void Init()
		{
			ThreadUtils.Invoke(new TAction(_ThPullQueue));
			logger.I("BioManager Inited");
		}

		public void NewValue(BioBit bit)
		{
			// A repeated value returns early with no event; only a new name or a changed value is
			// queued.
			if (bits.ContainsKey(bit.Name))
			{
				BioBit b = bits[bit.Name];

				bool eq = b.IsBitOn.Equals(bit.IsBitOn);
				if (eq) return;

				// The stored instance is updated in place and kept, while the object queued below
				// is the incoming bit.
				b.IsBitOn = bit.IsBitOn;
			}
			else
			{
				bits.Add(bit.Name, bit);
			}
			FakeBitChgd(bit);
		}

		/// <summary>
		/// Queues a change notice without touching stored state, so callers can re-announce a value
		/// that did not change.
		/// </summary>
		public void FakeBitChgd(BioBit bit)
		{
			qq.Enqueue(new QoChgdBit { Arg1 = bit });
		}

		public void NewValue(BioWord word)
		{
			Assert.NotNull(word.Value, "BioWord Value Is Null");
			if (words.ContainsKey(word.Name))
			{
				BioWord b = words[word.Name];
				bool eq = b.Value.Equals(word.Value);
				if (eq) return;
				b.Value = word.Value;
			}
			else
			{
				words.Add(word.Name, word);
			}
			FakeWordChgd(word);
		}




		public void FakeWordChgd(BioWord word)
		{
			qq.Enqueue(new QoChgdWord { Arg1 = word });
		}

		public BioBit GetBit(string name)
		{
			// An unknown name yields a fresh off bit that is not stored, so later lookups of that
			// name still miss.
			if (!bits.ContainsKey(name)) return new BioBit { Name = name, IsBitOn = false };

			return bits[name];
		}

		public BioWord GetWord(string name)
		{
			if (!words.ContainsKey(name)) return new BioWord { Name = name, Value = string.Empty };

			return words[name];
		}

		private void _ThPullQueue()
		{
			while (true)
			{
				try
				{
					QueueObject qo = qq.Dequeue();
					if (qo is QoChgdBit)
					{
						DlgUtils.Invoke(OnBitChgd, new object[] { qo.Arg1 });
					}
					else if (qo is QoChgdWord)
					{
						DlgUtils.Invoke(OnWordChgd, new object[] { qo.Arg1 });
					}
					else
					{
						Assert.Fail("Unk Object {0}", qo);
					}
				}
				catch (Exception e)
				{
					// A failing handler or an unknown queue object is logged, and the loop carries
					// on with the next object.
					logger.E(e);
				}
			}
		}
	}
}
