/*
 * Exercises the SECS message stack: the item codec, the message library that matches received
 * messages to definitions, HSMS links between every pairing of SFManager and HsmsManager, SECS-I
 * over a pseudo-terminal pair, FOL conversion and the generated code view. Library tests load
 * messages.sfm from beside the test assembly through SamplePath. Received stands in for the wire
 * by encoding a message and decoding a copy, so codec and library tests need no socket. Network
 * tests go through Pair, which builds a passive Peer and then an active one on a free port, waits
 * until both are selected, runs the test body and disposes both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using Zaldalor.FOL;
using Zaldalor.HSMS;
using Zaldalor.SECSFlow.Codegen;
using Zaldalor.SECSFlow.Compare;
using Zaldalor.SECSFlow.Core;
using Zaldalor.SECSFlow.Core.Object;
using Zaldalor.Tests.Support;
using Zaldalor.Utils;
using Assert = Xunit.Assert;

namespace Zaldalor.Tests
{
    public class SecsTests
    {
        /// <summary>
        /// Bounds every event wait and poll; WaitReceived checks every 50 ms, so 10000 allows 200
        /// checks.
        /// </summary>
        const int WAIT_MS = 10000;

        static string SamplePath
        {
            // The sample library is looked up in the directory of the test assembly, so
            // messages.sfm has to be copied there with the build output.
            get { return Path.Combine(Path.GetDirectoryName(typeof(SecsTests).Assembly.Location), "messages.sfm"); }
        }

        static string Hex(byte[] bs)
        {
            // BitConverter writes bytes as "01-0F-41"; swapping dashes for spaces gives the "01 0F
            // 41" form the expected strings use.
            return BitConverter.ToString(bs).Replace("-", " ");
        }

        /// <summary>
        /// Encoding must run first because it fills sent.Body; the new message then gets a copied
        /// header and the same body array, and Decoding rebuilds its Children from those bytes
        /// alone.
        /// </summary>
        static SFMessage Received(SFMessage sent)
        {
            sent.Encoding();
            var recd = new SFMessage { Header = sent.CopyHeader(), Body = sent.Body };
            recd.Decoding();
            return recd;
        }

        [Fact]
        public void Codec_EveryItemTypeRoundTripsWithE5Bytes()
        {
            // One item of each type plus an empty list, added in the same order as the expected
            // bytes below.
            var msg = new SFMessage(1, 3);
            var l = (ListFormat)msg.Add(new ListFormat(15));
            l.Add(new AsciiFormat("A", "AB"));
            l.Add(new BinaryFormat("B", 127));
            l.Add(new BooleanFormat("BL", true));
            l.Add(new Int1Format("I1", -1));
            l.Add(new Int2Format("I2", -2));
            l.Add(new Int4Format("I4", -3));
            l.Add(new Int8Format("I8", -4));
            l.Add(new Uint1Format("U1", 200));
            // This item is given two values as one space-separated string, and it reads back
            // unchanged at index 8.
            l.Add(new Uint2Format(2, "U2", "1 65535"));
            // The U4 value is set through the string Value property rather than the constructor,
            // at the type's largest value.
            l.Add(new Uint4Format("U4", 0) { Value = "4294967295" });
            l.Add(new Uint8Format("U8", ulong.MaxValue));
            l.Add(new Float4Format("F4", 1.5f));
            l.Add(new Float8Format("F8", -2.5));
            l.Add(new JisFormat("J", "JIS"));
            l.Add(new ListFormat(0, "EMPTY"));

            SFMessage recd = Received(msg);

            // msg.Body already holds the encoded bytes here, because Received encoded msg before
            // decoding the copy.
            Assert.Equal("01 0F 41 02 41 42 21 01 7F 25 01 01 65 01 FF 69 02 FF FE 71 04 FF FF FF FD "
                + "61 08 FF FF FF FF FF FF FF FC A5 01 C8 A9 04 00 01 FF FF B1 04 FF FF FF FF "
                + "A1 08 FF FF FF FF FF FF FF FF 91 04 3F C0 00 00 81 08 C0 04 00 00 00 00 00 00 "
                + "45 03 4A 49 53 01 00", Hex(msg.Body));
            var items = recd.Children[0].Children;
            Assert.Equal(15, items.Count);
            // Checks both the item type and the value text of every decoded item against the item
            // it came from.
            for (int i = 0; i < 15; i++)
            {
                Assert.Equal(((Format)l.Children[i]).Type, ((Format)items[i]).Type);
                Assert.Equal(l.Children[i].Value, items[i].Value);
            }
            // Values come back as text: the boolean as "True" and the F8 as "-2.5".
            Assert.Equal("True", items[2].Value);
            Assert.Equal("1 65535", items[8].Value);
            Assert.Equal("-2.5", items[12].Value);
            // Values changed after an encode are sent by the next one.
            l.Children[1].Value = "7";
            l.Children[3].Value = "-2";
            msg.Encoding();
            // Only the prefix is checked, and it covers the bytes of the two changed items.
            Assert.StartsWith("01 0F 41 02 41 42 21 01 07 25 01 01 65 01 FE ", Hex(msg.Body));
            Assert.Equal("-2", l.Children[3].Value);

            // 300 bytes take two length bytes; an empty body (a header-only message) has no items.
            var big = new SFMessage(1, 1);
            big.Add(new AsciiFormat("A", new string('x', 300)));
            big.Encoding();
            // Checks only the format byte and the two length bytes that come before the 300
            // characters.
            Assert.Equal("42 01 2C", Hex(big.Body.Take(3).ToArray()));
            Assert.Equal(300, Received(big).Children[0].Length);
            // A message with no items encodes to an empty body, which decodes to no children.
            Assert.Empty(Received(new SFMessage(1, 1)).Children);
        }

        [Fact]
        public void Library_LoadsSampleAndMatchesReceivedMessage()
        {
            var mgr = new SFManager();
            mgr.ReadDefinedMessages(SamplePath);
            // The names are ordered by NameComparer, which here puts S1F13 and S1F14 before S1F2.
            Assert.Equal(new[] { "S1F1", "S1F13", "S1F14", "S1F2", "S6F11", "S6F12" },
                mgr.ReadMessages.Values.OrderBy(m => m, new NameComparer()).Select(m => m.Name));

            // The message comes from the library by name. DuplicateChildren(2) gives RPT two
            // entries, which is why V0 and V1 can be looked up.
            SFMessage sent = mgr["S6F11"];
            sent["CEID"].Value = "100";
            sent["RPT"].DuplicateChildren(2);
            sent["V0"].Value = "a";
            sent["V1"].Value = "bc";
            SFMessage recd = Received(sent);

            // A match gives the received message its library name and item names. With CEID 100 it
            // is "ProcessStart", while Fol_ConvertsBothWays matches CEID 101 as "ProcessEnd".
            Assert.True(mgr.FindWellKnownMessage(recd));
            Assert.Equal("ProcessStart", recd.Name);
            Assert.Equal("100", recd["CEID"].Value);
            Assert.Equal("bc", recd["V1"].Value);
        }

        [Fact]
        public void Library_ReportsUnknownAndMismatchedMessages()
        {
            var mgr = new SFManager();
            mgr.ReadDefinedMessages(SamplePath);

            var unkStream = new SFMessage(99, 1);
            Assert.False(mgr.FindWellKnownMessage(unkStream));
            // UnkCode gives the reason for a failed match: 3 for an unknown stream and 5 for an
            // unknown function, the same cases the HSMS test answers with S9F3 and S9F5.
            Assert.Equal(3, unkStream.UnkCode);
            var unkFunction = new SFMessage(6, 99);
            Assert.False(mgr.FindWellKnownMessage(unkFunction));
            Assert.Equal(5, unkFunction.UnkCode);

            // CEID sent as U2 where the library says U4: no definition fits.
            var wrongType = new SFMessage(6, 11);
            var l = (ListFormat)wrongType.Add(new ListFormat(3));
            l.Add(new Uint4Format("DATAID", 1));
            l.Add(new Uint2Format("CEID", 100));
            l.Add(new ListFormat(0));
            SFMessage recd = Received(wrongType);
            Assert.False(mgr.FindWellKnownMessage(recd));
            // A known SxFy whose item type differs from the definition gives code 7.
            Assert.Equal(7, recd.UnkCode);
            Assert.Single(mgr.ComparedMessages);

            // The variable list allows 10 items; 11 is too long.
            SFMessage tooLong = mgr["S6F11"];
            tooLong["RPT"].DuplicateChildren(1);
            ((ListFormat)tooLong["RPT"]).Length = 11;
            for (int i = 1; i < 11; i++) ((ListFormat)tooLong["RPT"]).Children.Add(new AsciiFormat("X", "x"));
            recd = Received(tooLong);
            Assert.False(mgr.FindWellKnownMessage(recd));
            Assert.Equal(11, recd.UnkCode);

            // A device id other than the configured one.
            var otherDevice = mgr["S1F1"];
            // No encode or decode is needed here, because the device id is set directly on the
            // library message. A mismatched id gives code 1.
            otherDevice.DeviceId = 7;
            Assert.False(mgr.FindWellKnownMessage(otherDevice));
            Assert.Equal(1, otherDevice.UnkCode);

            // A separate HsmsMsgLib instance is used for the threading, missing-file and parse
            // checks.
            var lib = new HsmsMsgLib();
            // Messages added on one thread while another compares against the same SxFy.
            lib.ReadMsgLib(SamplePath);
            // The adder thread adds 2000 S6F11 definitions while the main thread keeps comparing
            // against the same SxFy. The test passes only if neither side throws and the last add
            // is present afterwards.
            var adder = new Thread(() => { for (int i = 0; i < 2000; i++) lib.AddNew(new SFMessage(6, 11) { Name = "X" + i }); });
            adder.Start();
            // The loop stops after 2000 compares or as soon as the adder has finished, whichever
            // comes first.
            for (int n = 0; n < 2000 && adder.IsAlive; n++)
            {
                var org = new SFMessage(6, 11);
                org.Add(new Uint1Format("U1", 1));
                org.Add(new Uint1Format("U1", 2));
                List<SFMessage> compared;
                lib.FindWellKnownMsg(org, out compared);
            }
            adder.Join();
            Assert.True(lib.HasMsg("X1999"));
            // A missing file gives AssertException. Malformed XML surfaces as XmlException, while
            // well-formed XML with an unknown item element gives AssertException.
            Assert.Throws<AssertException>(() => lib.ReadMsgLib(SamplePath + ".missing"));
            Assert.Throws<XmlException>(() => lib.ReadMsgContent("<SFM><S1F1 stream=\"1\"</SFM>"));
            Assert.Throws<AssertException>(() => lib.ReadMsgContent(
                "<SFM><S1F1 stream=\"1\" function=\"1\" wbit=\"True\" autoreply=\"False\"><Q/></S1F1></SFM>"));
        }

        /// <summary>One end of an HSMS link: an SFManager or an HsmsManager on the sample library.</summary>
        sealed class Peer : IDisposable
        {
            public SFManager Sf;
            public HsmsManager Hm;
            /// <summary>
            /// Set by whichever manager raises its connect event. Pair waits on it before any
            /// message is sent.
            /// </summary>
            public readonly ManualResetEventSlim Selected = new ManualResetEventSlim();
            /// <summary>
            /// Events can add to Received from outside the test thread, so writers lock it, and
            /// WaitReceived locks it while reading. HsmsManager also adds messages it could not
            /// match.
            /// </summary>
            public readonly List<SFMessage> Received = new List<SFMessage>();
            public readonly List<string> Logs = new List<string>();

            /// <summary>
            /// useSf chooses SFManager or HsmsManager, and active chooses the side that dials. T5
            /// is 1 for both kinds, and t3 and link go to the reply timeout and the link test
            /// interval. Handlers are attached before Connect, so no early event is raised before a
            /// handler exists.
            /// </summary>
            public Peer(bool useSf, bool active, int port, int t3 = 45, int link = 60)
            {
                if (useSf)
                {
                    Sf = new SFManager();
                    Sf.Config = new SFConfig { IsActive = active, Port = port, Timeout3 = t3, Timeout5 = 1, TimeoutLink = link };
                    Sf.ReadDefinedMessages(SamplePath);
                    Sf.OnConnect += id => Selected.Set();
                    Sf.OnReceive += m => { lock (Received) Received.Add(m); };
                    Sf.OnLog += s => { lock (Logs) Logs.Add(s); };
                    Sf.Connect();
                }
                else
                {
                    Hm = new HsmsManager { Config = new HsmsConfig { Port = port, T3 = t3, T5 = 1, TLink = link } };
                    Hm.ReadMsgLibrary(SamplePath);
                    Hm.OnHsmsContd += id => Selected.Set();
                    Hm.OnHsmsRecd += m => { lock (Received) Received.Add(m); };
                    Hm.OnHsmsRecdUnk += (m, c) => { lock (Received) Received.Add(m); };
                    Hm.OnHsmsLog += (id, s) => { lock (Logs) Logs.Add(s); };
                    Hm.Connect(active);
                }
            }

            /// <summary>
            /// Returns the library message of that name from whichever manager this peer wraps.
            /// </summary>
            public SFMessage this[string name] { get { return Sf != null ? Sf[name] : Hm[name]; } }

            /// <summary>
            /// HsmsManager returns its reply as it is. SFManager waits up to WAIT_MS and gives null
            /// if no reply arrives; a reply it does get is matched here, so its items can be looked
            /// up by name.
            /// </summary>
            public SFMessage ReqReply(SFMessage req)
            {
                if (Hm != null) return Hm.ReqReply(req);
                // SFManager leaves matching to its user.
                SFMessage rsp = Sf.ReqReply(req, WAIT_MS);
                if (rsp != null) Assert.True(Sf.FindWellKnownMessage(rsp));
                return rsp;
            }

            public void Send(SFMessage msg)
            {
                if (Sf != null) Sf.Request(msg); else Hm.Send(msg);
            }

            public SFMessage WaitReceived(Func<SFMessage, bool> which)
            {
                // Sleeps 50 ms after each failed check, for at most 200 checks. Returns the first
                // match, or null after about 10 s.
                for (int i = 0; i < WAIT_MS / 50; i++, Thread.Sleep(50))
                    lock (Received) { var m = Received.FirstOrDefault(which); if (m != null) return m; }
                return null;
            }

            public void Dispose()
            {
                if (Sf != null) Sf.Disconnect(); else Hm.Dispose();
            }
        }

        /// <summary>
        /// The passive peer is built, and so connected, before the active one, so it is already
        /// listening when the active side dials the port.
        /// </summary>
        static void Pair(bool passiveSf, bool activeSf, Action<Peer, Peer> talk, int t3 = 45, int link = 60)
        {
            int port = FreePort.Tcp();
            using (var passive = new Peer(passiveSf, false, port, t3, link))
            using (var active = new Peer(activeSf, true, port, t3, link))
            {
                Assert.True(passive.Selected.Wait(WAIT_MS), "passive selected");
                Assert.True(active.Selected.Wait(WAIT_MS), "active selected");
                talk(passive, active);
            }
        }

        /// <summary>
        /// The four rows cover each side being either manager type.
        /// </summary>
        [Theory]
        [InlineData(true, true)]
        [InlineData(true, false)]
        [InlineData(false, true)]
        [InlineData(false, false)]
        public void Hsms_RequestGetsAutoReplyInEveryPairing(bool passiveSf, bool activeSf)
        {
            Pair(passiveSf, activeSf, (passive, active) =>
            {
                // The active side sends S1F1, and the reply comes from the library's automatic
                // answer with MDLN "MODEL1".
                SFMessage s1f2 = active.ReqReply(active["S1F1"]);
                Assert.NotNull(s1f2);
                Assert.Equal("S1F2", s1f2.SxFx);
                Assert.Equal("MODEL1", s1f2["MDLN"].Value);

                // The passive side can also start a transaction, here S1F13, which is answered
                // with COMMACK "0".
                SFMessage s1f14 = passive.ReqReply(passive["S1F13"]);
                Assert.NotNull(s1f14);
                Assert.Equal("0", s1f14["COMMACK"].Value);

                // The receiver sees the primary too, with its names from the library.
                Assert.NotNull(passive.WaitReceived(m => m.SxFx == "S1F1"));
                // Only SFManager writes this connect log line, so it is checked only when the
                // passive side uses SFManager.
                if (passive.Sf != null)
                    Assert.Contains(passive.Logs, s => s.Contains("CONNECT REQUEST ***Trial***"));
            });
        }

        [Fact]
        public void Hsms_LinktestIsAnsweredAndADisconnectEndsAWaitingRequest()
        {
            int port = FreePort.Tcp();
            // passive is outside the using block because a pool thread disposes it during the
            // test. The finally disposes it again if the test fails earlier. link: 1 turns on link
            // tests on both sides.
            var passive = new Peer(false, false, port, link: 1);
            using (var active = new Peer(true, true, port, link: 1))
            {
                var down = new ManualResetEventSlim();
                active.Sf.OnDisconnect += (id, e) => down.Set();
                try
                {
                    Assert.True(active.Selected.Wait(WAIT_MS));
                    foreach (Peer p in new[] { passive, active })
                    {
                        // Polls each peer's log until it has received a linktest response, which
                        // shows that each side sent a request and was answered.
                        for (int i = 0; i < WAIT_MS / 50 && !p.Logs.ToArray().Any(s => s.StartsWith("RECD") && s.Contains("(Linktest.rsp)")); i++)
                            Thread.Sleep(50);
                        Assert.Contains(p.Logs.ToArray(), s => s.StartsWith("RECD") && s.Contains("(Linktest.rsp)"));
                    }
                    // About 300 ms into the active side's 3000 ms wait, the passive side closes.
                    // The pending S2F17 then ends with null, and OnDisconnect fires.
                    ThreadPool.QueueUserWorkItem(o => { Thread.Sleep(300); passive.Dispose(); });
                    Assert.Null(active.Sf.ReqReply(new SFMessage(2, 17) { IsWbit = true }, 3000));
                    Assert.True(down.Wait(WAIT_MS));
                }
                finally
                {
                    passive.Dispose();
                }
            }
        }

        [Fact]
        public void Hsms_T3TimeoutWhenNoReplyComesAndNoLinktestWhenOff()
        {
            // t3: 1 makes the reply timeout short, and link: 0 turns link tests off for the check
            // at the end.
            Pair(false, true, (passive, active) =>
            {
                var timedOut = new ManualResetEventSlim();
                SFTimeout? which = null;
                SFMessage expired = null, s9f9 = null;
                // OnTimeout reports the timer kind and the expired message, and the S9F9 arrives
                // through OnErrorMessage.
                active.Sf.OnTimeout += (t, m) => { which = t; expired = m; timedOut.Set(); };
                active.Sf.OnErrorMessage += m => s9f9 = m;
                // Nothing in this test replies to this W-bit S2F17, so it always runs into T3.
                var unanswered = new SFMessage(2, 17) { IsWbit = true };
                active.Send(unanswered);
                Assert.True(timedOut.Wait(WAIT_MS));
                Assert.Equal(SFTimeout.T3, which);
                Assert.Equal(unanswered.Systembyte, expired.Systembyte);
                Assert.Equal(9, s9f9.Stream);
                Assert.Equal(9, s9f9.Function);

                var hsmsTimedOut = new ManualResetEventSlim();
                // HsmsManager has its own T3 event, checked here in the other direction.
                passive.Hm.OnHsmsT3Timeout += m => hsmsTimedOut.Set();
                passive.Send(new SFMessage(2, 17) { IsWbit = true });
                Assert.True(hsmsTimedOut.Wait(WAIT_MS));

                // A link interval of 0 turns link tests off.
                Assert.DoesNotContain(passive.Logs.Concat(active.Logs).ToArray(), s => s.Contains("(Linktest.req)"));
            }, t3: 1, link: 0);
        }

        [Fact]
        public void Hsms_UnknownStreamOrFunctionGetsS9F3OrS9F5()
        {
            Pair(false, true, (passive, active) =>
            {
                // HsmsManager answers an unknown message itself.
                passive.Hm.AutoS9Fy = true;
                var unkFunction = new SFMessage(1, 99) { IsWbit = true };
                active.Send(unkFunction);
                SFMessage s9f5 = active.WaitReceived(m => m.SxFx == "S9F5");
                Assert.NotNull(s9f5);
                // The first item of the S9F5 holds the header bytes of the message that was
                // refused.
                Assert.Equal(Hex(unkFunction.Header), Hex(((Format)s9f5.Children[0]).Arrays));
                active.Send(new SFMessage(99, 1) { IsWbit = true });
                Assert.NotNull(active.WaitReceived(m => m.SxFx == "S9F3"));

                // SFManager reports it as an error event when its receiver asks the library.
                var errors = new List<SFMessage>();
                active.Sf.OnErrorMessage += m => { lock (errors) errors.Add(m); };
                // Matching in the receive handler is what makes SFManager raise OnErrorMessage for
                // an unknown message.
                active.Sf.OnReceive += m => active.Sf.FindWellKnownMessage(m);
                passive.Send(new SFMessage(1, 99) { IsWbit = true });
                passive.Send(new SFMessage(99, 1) { IsWbit = true });
                // Waits until both errors are in. They are expected in the order the two messages
                // were sent.
                for (int i = 0; i < WAIT_MS / 50 && errors.Count < 2; i++) Thread.Sleep(50);
                lock (errors) Assert.Equal(new[] { "S9F5", "S9F3" }, errors.Select(m => m.SxFx));
            });
        }

        [Fact]
        public void Secs1_RequestReplyOverPtyPair()
        {
            using (var pty = new PtyPair())
            {
                var host = new SFManager();
                var eqp = new SFManager();
                // The two managers share the two ends of the pseudo-terminal pair, and exactly one
                // of them is master.
                host.Config = new SFConfig { IsHsms = false, CommPort = pty.A, IsMaster = false, Timeout5 = 1 };
                eqp.Config = new SFConfig { IsHsms = false, CommPort = pty.B, IsMaster = true, Timeout5 = 1 };
                // Counts down once for each manager's connect event, so the wait ends only when
                // both sides are connected.
                var connected = new CountdownEvent(2);
                foreach (var m in new[] { host, eqp })
                {
                    m.ReadDefinedMessages(SamplePath);
                    m.OnConnect += id => connected.Signal();
                    m.Connect();
                }
                try
                {
                    Assert.True(connected.Wait(WAIT_MS));
                    SFMessage s1f2 = host.ReqReply(host["S1F1"], WAIT_MS);
                    Assert.True(host.FindWellKnownMessage(s1f2));
                    Assert.Equal("MODEL1", s1f2["MDLN"].Value);

                    // A message of several blocks (over 244 bytes), sent by the master.
                    SFMessage s6f11 = eqp["S6F11"];
                    s6f11["RPT"].DuplicateChildren(10);
                    // Ten values of 40 characters each make 400 characters of data, which is well
                    // past one block.
                    for (int i = 0; i < 10; i++) s6f11["V" + i].Value = new string((char)('a' + i), 40);
                    SFMessage s6f12 = eqp.ReqReply(s6f11, WAIT_MS);
                    Assert.NotNull(s6f12);
                    Assert.Equal("S6F12", s6f12.SxFx);
                }
                finally
                {
                    host.Disconnect();
                    eqp.Disconnect();
                }
            }
        }

        [Fact]
        public void Fol_ConvertsBothWays()
        {
            var hsms = new HsmsManager();
            hsms.ReadMsgLibrary(SamplePath);
            // The FOL host message names the equipment and SxFy. The RPT count must be set before
            // V0 and V1 can take values.
            var host = FolMsgUtils.MakeHostMsg("EQP1", "S6F11");
            host.AddDupChildCount("RPT", 2);
            host.AddValue("CEID", 101);
            host.AddValue("V0", "x");
            host.AddValue("V1", "yz");
            // MakeHsmsMsg fills the library's S6F11 from the host message, with RPT grown to two
            // entries.
            SFMessage msg = FolMsgUtils.MakeHsmsMsg(hsms, host);
            Assert.Equal("yz", msg["V1"].Value);
            Assert.Equal(2, msg["RPT"].Length);

            var mgr = new SFManager();
            mgr.ReadDefinedMessages(SamplePath);
            SFMessage recd = Received(msg);
            // The decoded copy has no Id, so it is set here; the FOL equipment message takes its
            // EqpName from it.
            recd.Id = "EQP1";
            // Matching must come before MakeEqpMsg, because the match supplies MsgName
            // "ProcessEnd" and the item names.
            Assert.True(mgr.FindWellKnownMessage(recd));
            FolEqpMsg eqp = FolMsgUtils.MakeEqpMsg(recd);
            Assert.Equal("S6F11", eqp.SxFy);
            Assert.Equal("ProcessEnd", eqp.MsgName);
            Assert.Equal("EQP1", eqp.EqpName);
            Assert.Equal(101, eqp.GetIntValue("CEID"));
            Assert.Equal("yz", eqp["V1"]);
        }

        [Fact]
        public void CodeView_ShowsAccessLinesOfMessageWithList()
        {
            var lib = new HsmsMsgLib();
            lib.ReadMsgLib(SamplePath);
            // The view is built for the library S6F11, and its single TextBox is expected to list
            // the access lines for that message.
            using (var view = new CodeView { Msg = lib["S6F11"] })
            {
                view.Show();
                string text = view.Controls.OfType<TextBox>().Single().Text;
                Assert.Contains("msg[\"RPT\"].DuplicateChildren(x)", text);
                Assert.Contains("msg[\"CEID\"].Value", text);
                // The RPT line is followed directly by V0's line, and lines run up to V9, one for
                // each of the ten entries the list allows.
                Assert.Contains("msg[\"RPT\"]" + Environment.NewLine + "msg[\"V0\"].Value", text);
                Assert.Contains("msg[\"V9\"].Value", text);
                view.Close();
            }
        }
    }
}
