/*
 * Runs a TCP transport by default and switches to MbCommNet when TcpMode is false at Connect. The
 * transport's request loop runs on a thread that Disconnect kills. Writes to input devices fail an
 * assertion before reaching the base class, and queueing and connection state are delegated to the
 * current transport.
 */
using System;

using Zaldalor.PLC.Modbus;
using Zaldalor.PLC.Model;
using Zaldalor.Utils;
using Zaldalor.Concurrent;

namespace Zaldalor.PLC.Modbus
{
	/// <summary>
	/// Modbus Manager
	/// </summary>
	public class MbManager : PFManager
	{
		private MbNet mbNet = new MbTcpNet();

		public MbManager() : base()
		{
			Config = new MbConfig();
			// The transport needs this back-reference before its thread starts.
			mbNet.mgr = this;
		}

		public MbConfig Config { get; set; }

		override public void Connect()
		{
			base.Connect();

			// The transport is chosen when Connect runs, so TcpMode must be set before calling it.
			if (!Config.TcpMode)
			{
				mbNet = new MbCommNet();
				mbNet.mgr = this;
			}

			_TIO = ThreadUtils.Invoke(mbNet._ThPekenReq); //Communation thread
		}

		override public void WriteBit(string name, bool on)
		{
			Block block = GetBitBlock(name);
			Assert.AreNotEqual(MbDevice.B_INPUT, block.Device, "INPUT can't write bit");
			base.WriteBit(name, on);
		}

		override public void WriteWord(string name, string value)
		{
			Block block = GetWordBlock(name);
			Assert.AreNotEqual(MbDevice.W_INPUT, block.Device, "INPUT can't write bit");
			base.WriteWord(name, value);
		}

		#region

		override public bool IsConnected
		{
			get
			{
				return mbNet.Connected;
			}
		}

		override protected void Enqueue(object o)
		{
			mbNet.Enqueue(o);
		}

		internal void _OnDisconnect(Exception e)
		{
			_OnLogEnque(e.ToString());
		}

		#endregion

		internal override PFConfig PFConfig
		{
			get { return Config; }
		}

		public override void Disconnect()
		{
            // The communication thread is stopped before the base class disconnects.
            ThreadUtils.Kill(_TIO);
			base.Disconnect();
		}

		public override string ToString()
		{
			return string.Format("MODBUS {0}", Config);
		}
	}
}
