using System;
using System.IO;
using System.Threading;
using Zaldalor.Concurrent;
using Zaldalor.IO;
using Zaldalor.PLC.Model;
using Zaldalor.PLC.Omron.Model;
using Zaldalor.PLC.Support;
using Zaldalor.Utils;

namespace Zaldalor.PLC.Omron {
    /// <summary>
    /// Hostlink (C-mode) over the serial port COM{Config.Port}. A frame is "@", the unit number
    /// (2 digits), the header code and its text, the FCS (XOR of every character before it, 2 hex
    /// digits), "*" and CR. A reply repeats unit and header code, then a 2-digit end code ("00" is
    /// normal) and its data. Addresses are 4 decimal digits, words 4 hex digits.
    /// </summary>
    internal class CxCommNet : CxNet {
        private SerialComm h = new SerialComm();

        public override bool Connected {
            get { return h.IsOpen; }
        }

        /// <summary>
        /// Runs until aborted. While the port is closed it only reopens it. An IO error or a
        /// reply timeout closes the port, so the next pass reopens it.
        /// </summary>
        public override void _ThPekenReq() {
            while (true) {
                try {
                    if (!h.IsOpen) {
                        TryToConnect();
                        continue;
                    }
                    object o = qqW.Dequeue();
                    if (o is Group) {
                        ReadGroup(o as Group);
                    } else if (o is Block) {
                        WriteOneBlock(o as Block);
                    } else if (o is OpModeChg) {
                        // SC: 00 program, 02 monitor, 03 run.
                        Command("SC" + (o as OpModeChg).Mode.ToString("X2"));
                    } else if (o is DoInvokeChgdBlockNow) {
                        ommgr._InvokeChgdWordsAndBits();
                    } else {
                        Assert.Fail("Unknown queue object");
                    }
                } catch (ThreadAbortException e) {
                    logger.I("CxCommNet {0}", e.Message);
                    h.QuietClose();
                    break;
                } catch (IOException e) {
                    CommError(e);
                } catch (TimeoutException e) {
                    CommError(e);
                } catch (UnauthorizedAccessException e) {
                    CommError(e);
                } catch (Exception e) {
                    logger.E(e);
                    ommgr._OnLogEnque(e.Message);
                }
            }
        }

        private void CommError(Exception e) {
            logger.W("{0} {1}", ommgr.Config, e.Message);
            ommgr._OnDiscontd();
            h.QuietClose();
            LockUtils.Wait(1000);
        }

        private void TryToConnect() {
            qqW.Clear();
            LockUtils.Wait(500);
            OmConfig c = ommgr.Config;
            h.PortName = "COM" + c.Port;
            h.BaudRate = c.SpDetail.BaudRate;
            h.DataBits = c.SpDetail.DataBits;
            h.Parity = c.SpDetail.Parity;
            h.StopBits = c.SpDetail.StopBits;
            h.Handshake = c.SpDetail.Handshake;
            h.Open();
            h.ReadTimeout = 10000;
            ommgr._OnContd();
        }

        /// <summary>
        /// Sends one command and returns the data of its reply; a reply that is malformed, of
        /// another unit or command, or has a wrong FCS or an end code other than "00" fails.
        /// </summary>
        private string Command(string text) {
            string frame = string.Format("@{0:d2}{1}", ommgr.Config.UnitNo, text);
            h.Write(frame + Fcs(frame) + "*\r");
            string reply = CharsetUtils.Change(h.ReadUntil((byte)'\r'));
            Assert.IsTrue(reply.Length >= 10 && reply.EndsWith("*"), "Hostlink bad reply '{0}'", reply);
            string body = reply.Substring(0, reply.Length - 3);
            Assert.AreEqual(Fcs(body), reply.Substring(reply.Length - 3, 2), "Hostlink FCS error '{0}'", reply);
            Assert.AreEqual(frame.Substring(0, 5), body.Substring(0, 5), "Hostlink reply '{0}' to '{1}'", reply, frame);
            string end = body.Substring(5, 2);
            Assert.AreEqual("00", end, "Hostlink '{0}' end code {1}", frame, end);
            return body.Substring(7);
        }

        internal static string Fcs(string s) {
            int x = 0;
            foreach (char ch in s) x ^= ch;
            return x.ToString("X2");
        }

        /// <summary>
        /// One read per Peken; the words are joined as CxTcpNet joins FINS replies, two bytes a
        /// word, high byte first.
        /// </summary>
        private void ReadGroup(Group grp) {
            long prev = SwUtils.T;
            OmDevice dev = (OmDevice)grp.Device;
            MemoryBuffer mb_all = new MemoryBuffer(1024 * 2);
            foreach (Peken iter in grp.PekenList) {
                FillSpace1Word(mb_all, grp, iter);
                string data = Command(string.Format("{0}{1:d4}{2:d4}",
                    dev.GetHostLinkWordCode(true), iter.Address, iter.Point));
                Assert.AreEqual(iter.Point * 4, data.Length,
                    "Expected [{0}] Read [{1}]", iter.Point * 4, data.Length);
                mb_all.Append(HexaUtils.FromFF(data));
            }
            if (grp.IsBit) {
                _BitReadComp(grp, mb_all.ToBytes);
            } else {
                _WordReadComp(grp, mb_all.ToBytes);
            }
            CatchSlowIO(prev, grp, 1000);
        }

        /// <summary>
        /// A word goes out with its area's write code; a bit is force set (KS) or force reset
        /// (KR) in its area.
        /// </summary>
        private void WriteOneBlock(Block block) {
            OmDevice dev = (OmDevice)block.Device;
            if (block.IsBit) {
                Command(string.Format("{0}{1}{2:d4}{3:d2}", (block as BitBlock).IsBitOn ? "KS" : "KR",
                    dev.GetHostLinkBitArea(), block.Address, block.BitIndex));
            } else {
                Command(string.Format("{0}{1:d4}{2}", dev.GetHostLinkWordCode(false),
                    block.Address, HexaUtils.ToFF(block.Encode)));
            }
            ommgr._OnWrited(block);
        }
    }
}
