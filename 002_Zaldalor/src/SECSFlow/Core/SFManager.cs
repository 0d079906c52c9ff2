/*
 * Runs one SECS link over either a SECS-I or an HSMS transport, chosen from Config.IsHsms on each
 * access, and keeps the loaded message definitions in HsmsMsgLib. Outgoing messages get a device
 * ID and, for primaries, a system byte from a shared counter before reaching the transport.
 * Incoming messages enter through _OnReadComplete, which stops the matching T3 timer, then either
 * wakes a blocked ReqReply or queues a receive event and tries an auto-reply. Every event
 * (connect, disconnect, log, receive, sent, timeout, error) goes through one queue drained by a
 * background thread started in Connect and interrupted in Disconnect, so handlers run on that
 * thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using Zaldalor.Collections;
using Zaldalor.Concurrent;
using Zaldalor.Dongle;
using Zaldalor.HSMS;
using Zaldalor.Quartz;
using Zaldalor.QO;
using Zaldalor.SECSFlow.Core.Object;
using Zaldalor.SECSFlow.Core.Utils;
using Zaldalor.Utils;

using QUtils = Zaldalor.Quartz.TimerUtils;
using LUtils = Zaldalor.Concurrent.LockUtils;

using System.IO;
using System.Xml;
using Zaldalor.Logging;
using System.Text;

namespace Zaldalor.SECSFlow.Core
{
    public class SFManager
    {
        private static Logger logger = Logger.GetLogger();

        public delegate void DelegateOnConnect( string id );

        public delegate void DelegateOnDisconnect( string id, Exception e );

        public delegate void DelegateOnLog( string log );

        public delegate void DelegateOnMessage( SFMessage msg );

        public delegate void DelegateOnTimeout( SFTimeout timeout, SFMessage msg );

        public event DelegateOnConnect OnConnect;

        public event DelegateOnDisconnect OnDisconnect;

        public event DelegateOnLog OnLog;

        public event DelegateOnTimeout OnTimeout;

        public event DelegateOnMessage OnSendComplete;

        public event DelegateOnMessage OnReceive;

        public event DelegateOnMessage OnErrorMessage;

        /// <summary>
        /// Set by Connect and cleared by Disconnect; it blocks a second Connect and backs IsOpened.
        /// </summary>
        internal bool Alive { get; set; }

        /// <summary>
        /// Passed to every DlgUtils.InvokeT call in _ThPullQueue.
        /// </summary>
        public bool InvokeOrgThread { get; set; }
        private HsmsMsgLib HML { get; set; }
        /// <summary>
        /// Keyed by system byte; its expiry runs _OnTimeout, and T3OffAndCorrelationMapping stops
        /// an entry when the matching secondary arrives.
        /// </summary>
        internal TimerTemplate<Int64, SFMessage> t3Timer = new TimerTemplate<Int64, SFMessage>();
        /// <summary>
        /// Capacity 512; every event object passes through here and _ThPullQueue is its only
        /// reader.
        /// </summary>
        private TsQueue<QueueObject> qq = new TsQueue<QueueObject>( 512 );
        /// <summary>
        /// Taken by GetDefinedMessage, ReloadMessages and the matching step of
        /// FindWellKnownMessage.
        /// </summary>
        readonly object lock1 = new object();

        /// <summary>
        /// Incremented with Interlocked, so the first value after a reset to 0 in _OnDiscontd is 1.
        /// </summary>
        private long sysbyte;

        /// <summary>
        /// Both transports are created up front and get this manager as mgr; the secs property
        /// picks one of them.
        /// </summary>
        private SECS secs1 = new Secs1();
        private SECS hsms = new Hsms();

        private System.Threading.Thread _TPQ;

        /// <summary>
        /// Starts as DISABLE; _OnContd and _OnDiscontd switch it, and IsConnected and
        /// IsSpoolActiveState read it.
        /// </summary>
        private CommState commState = CommState.DISABLE;
        
        public SFManager()
        {
            HML = new HsmsMsgLib();
            Config = new SFConfig();
            t3Timer.OnTimeout += _OnTimeout;
            secs1.mgr = this;
            hsms.mgr = this;
            
            ReadMessages = new Dictionary<string, SFMessage>( 512 );
            ComparedMessages = new List<SFMessage>();
        }

        public ICollection<int> GetReadStreamNumbers
        {
            get
            {
                return HML.streams.Values;
            }
        }

        /// <summary>
        /// Returns HML's own auto-reply dictionary, not a copy.
        /// </summary>
        public IDictionary<string, SFMessage> AutoReplies
        {
            get
            {
                return HML.autoRepMsgs;
            }
            private set { }
        }

        /// <summary>
        /// Replaced on each FindWellKnownMessage call that gets past the stream and function
        /// checks, including successful ones.
        /// </summary>
        public IList<SFMessage> ComparedMessages
        {
            get;
            private set;
        }

        /// <summary>
        /// True from _OnContd until _OnDiscontd; ReqReply returns null while it is false.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return commState.IsCommunicating;
            }
        }

        public bool IsSpoolActiveState
        {
            get
            {
                return commState.IsSpoolActiveState;
            }
        }

        /// <summary>
        /// Always returns a new empty SFMessage.
        /// </summary>
        [Obsolete("LastCompare deplicated, Use ComparedMessages")]
        public SFMessage LastCompare
        {
            get
            {
                return new SFMessage();
            }
        }

        /// <summary>
        /// Pending ReqReply waits keyed by system byte: added by ReqReply, filled by
        /// _OnReadComplete, removed by ReqReply and cleared by _OnDiscontd.
        /// </summary>
        private HashMap<Int64, SyncObject> mapSo = new HashMap<Int64, SyncObject>( 32 );

        #region PROPERTY
        #region METHOD PROPERTY
        /// <summary>
        /// Runs on T3 expiry: it queues an S9F9 error and then a T3 timeout event for the same
        /// message, so OnErrorMessage is raised before OnTimeout.
        /// </summary>
        private void _OnTimeout( Int64 id, SFMessage attachment )
        {
            // An id below 1 or a null attachment is replaced by an empty message, so MakeS9FX and
            // the handlers still get a non-null message.
            if (id < 1 || attachment == null)
            {
                attachment = new SFMessage();
            }

            S9F9( attachment );

            qq.Enqueue( new QoTimeout() { Arg1 = SFTimeout.T3, Arg2 = attachment } );
        }

        public IDictionary<string, SFMessage> ReadMessages
        {
            get
            {
                return HML.loadedMsgs;
            }
            private set { }
        }

        public SFMessage this[string msgName]
        {
            get
            {
                return GetDefinedMessage( msgName );
            }
        }

        /// <summary>
        /// Asserts that definitions are loaded, that the name exists and that its value is not
        /// null, then returns a clone rather than the stored definition.
        /// </summary>
        public SFMessage GetDefinedMessage(string msgName)
        {
            SFMessage item;
            lock (lock1)
            {
                Assert.IsTrue( this.ReadMessages.Count > 0, "SFM not loaded" );
                Assert.IsTrue( this.ReadMessages.ContainsKey( msgName ), "{0} not exist in loaded messages", msgName );

                item = this.ReadMessages[ msgName ];

                Assert.NotNull( item, "{0} value is null", msgName );
                
                return (SFMessage)item.Clone();
            }
        }

        /// <summary>
        /// Holding lock1 across the clear and the load makes GetDefinedMessage calls, which take
        /// the same lock, wait for the new set.
        /// </summary>
        public void ReloadMessages( string path )
        {
            lock ( lock1 )
            {
                Assert.IsTrue( File.Exists( path ), "{0} not exist", path );

                ClearReadMessages();

                ReadDefinedMessages( path );
            }
        }

        public void ClearReadMessages()
        {
            HML.Clear();
        }

        /// <summary>
        /// Each child of the root element becomes one SFMessage through ReadNode and is added
        /// through HML.AddNew; the whole set is replaced, and this method does not take lock1.
        /// </summary>
        public void ReadDefinedMessages( string path )
        {
            Assert.IsTrue( File.Exists( path ), "{0} not exist", path );

            XmlDocument doc = new XmlDocument();
            doc.Load( path );

            XmlNode xn = doc.DocumentElement;

            // The clear comes after doc.Load, so a file that fails to parse leaves the earlier
            // definitions in place.
            ClearReadMessages();

            SFMessage item;
            foreach ( XmlNode child in xn.ChildNodes )
            {
                item = new SFMessage();
                item.ReadNode( child );

                this.AddDefinedMessage( item );
            }
        }

        public void AddDefinedMessage( SFMessage msg )
        {
            HML.AddNew( msg );
        }

        /// <summary>
        /// Only HML.loadedMsgs is touched here; HML's other tables are left as they are.
        /// </summary>
        public void RemoveDefinedMessage( string name )
        {
            HML.loadedMsgs.Remove( name );
        }

        /// <summary>
        /// Returns false for null and for any message failing the device, stream or function
        /// checks; otherwise it matches the message against the definitions and returns true only
        /// if UnkCode is still 0.
        /// </summary>
        public bool FindWellKnownMessage( SFMessage msg )
        {
            if ( msg == null )
            {
                return false;
            }

            S9F135OrAbortMsg( msg );

            // S9F135OrAbortMsg has already queued its own S9 error, so none is added here.
            if ( msg.UnkCode != 0 )
            {
                return false;
            }

            lock ( lock1 )
            {
                List<SFMessage> found = new List<SFMessage>();

                HML.FindWellKnownMsg( msg, out found );
                // Stores the candidates so ComparedMessagesLogFormat can list them.
                ComparedMessages = found;

                if (msg.UnkCode == 0)
                {
                    return true;
                }

                _OnLogEnqueue(string.Format("Unknown Message, Compared Messages Count [{0}]", ComparedMessages.Count));
                _OnLogEnqueue( ComparedMessagesLogFormat( msg ) );

                // The S9 error uses whatever UnkCode the matching step left on msg.
                _OnErrorMessage( MessageSupport.MakeS9FX( msg.UnkCode, msg ) );
                return false;
            }
        }

        /// <summary>
        /// The received message comes first, followed by every current ComparedMessages entry, so
        /// the result only fits the most recent FindWellKnownMessage call.
        /// </summary>
        public string ComparedMessagesLogFormat(SFMessage recd)
        {
            StringBuilder builder = new StringBuilder( 8192 );

            builder.Append(recd.LogFormat());
            foreach ( SFMessage item in this.ComparedMessages)
	        {
                builder.Append(item.LogFormat());
	        }

            return builder.ToString();
        }

        /// <summary>
        /// Picked again on each access, so a change to Config.IsHsms while connected sends later
        /// calls to the other transport.
        /// </summary>
        private SECS secs
        {
            get
            {
                if ( !Config.IsHsms )
                {
                    return secs1;
                }

                return hsms;
            }
        }

        public SFConfig Config
        {
            get;
            set;
        }

        /// <summary>
        /// Schedules a one-shot Request with msg after afterMillis.
        /// </summary>
        public void Request( SFMessage msg, int afterMillis )
        {
            QUtils.Once( afterMillis, Request, msg );
        }


        /// <summary>
        /// Only a primary that needs a system byte draws a new counter value; a secondary keeps the
        /// one copied from the primary it answers.
        /// </summary>
        public void Request( SFMessage msg )
        {
            if ( msg.IsPrimary && msg.NeedSetSysbyte )
            {
                msg.Systembyte = Interlocked.Increment( ref sysbyte );
            }

            Reply( msg );
        }

        public SFMessage ReqReply( SFMessage req )
        {
            // Timeout3 is treated as seconds: 45 becomes a 45000 ms wait.
            return this.ReqReply( req, Config.Timeout3 * 1000 );
        }

        /// <summary>
        /// Blocks until the reply with the same system byte arrives or ms passes; it accepts only
        /// W-bit primaries and returns null when not connected or after a disconnect.
        /// </summary>
        public SFMessage ReqReply( SFMessage req, int ms )
        {
            Assert.IsTrue( req.IsPrimary, "ReqReply Support Primary" );
            Assert.IsTrue( req.IsWbit, "ReqReply Have To Wbit" );

            if ( !IsConnected )
            {
                return null;
            }
            
            // A caller-set system byte is kept when NeedSetSysbyte is false; otherwise the next
            // counter value is used.
            long id = req.NeedSetSysbyte ? Interlocked.Increment( ref sysbyte ) : req.Systembyte;

            req.Systembyte = id;

            SyncObject so = new SyncObject();
            // Registered before sending, so a reply that arrives before Await starts still finds
            // its entry in _OnReadComplete.
            mapSo.Add( req.Systembyte, so );
            
            so.Lock();
            
            Request( req );
            
            so.Await( ms );

            // A disconnect while waiting clears mapSo: the caller gets null.
            if ( !mapSo.ContainsKey( id ) )
            {
                return null;
            }

            // After a timed-out wait the entry is still present, so the result is whatever Expect
            // holds then, cast with as.
            SFMessage ret = so.Expect as SFMessage;
            
            mapSo.Remove( id );

            return ret;
        }

        /// <summary>
        /// Sends both primaries (through Request) and secondaries; when the transport is not
        /// connected the message is only logged as a warning and dropped, with no exception or
        /// event.
        /// </summary>
        public void Reply( SFMessage msg )
        {
            if ( msg.HasCorrelation )
            {
                Assert.IsTrue( msg.IsPrimary, "Correlation valid on primary message" );
                Assert.IsTrue( msg.IsWbit, "Correlation valid on wbit true" );
            }
            
            // SessID 3 gives DeviceId 3; with no SessID, Config.DeviceId is used.
            msg.DeviceId = msg.SessID.HasValue ? msg.SessID.Value : Config.DeviceId;
            msg.IsRecd = false;

            if ( !secs.Connected )
            {
                logger.W( "{0} NOT CONNECTED {1}", Config.Id, msg.LogHeader );

                return;
            }

            secs.Send(msg);
        }
        
        [Obsolete("Depreacted not use")]
        public void Open()
        {
        }
        #endregion METHOD

        /// <summary>
        /// The pull thread starts before the transport connects, so events queued while connecting
        /// are raised.
        /// </summary>
        public void Connect()
        {
            Assert.NotNull( Config, "SFConfig is null" );

            if ( Alive )
            {
                logger.W( "Already connecting {0}", Config );

                return;
            }

            Alive = true;

            _TPQ = ThreadUtils.Invoke(_ThPullQueue);

            // Disconnect is passed to the license check; an unlicensed run still connects and is
            // only tagged as trial in the log.
            bool licensed = Defender.IsLicensed(Disconnect);

            string trial = licensed ? string.Empty : " ***Trial***";

            _OnLogEnqueue(string.Format("CONNECT REQUEST{0} {1}", trial, Config));

            secs.Connect();
        }

        [Obsolete("Depreacted not use")]
        public void Close()
        {
        }

        /// <summary>
        /// Stops T3 timers before the transport, so no timeout fires during shutdown.
        /// </summary>
        public void Disconnect()
        {
            Alive = false;
            
            _OnLogEnqueue(Config.Id + " DISCONNECT REQUEST");

            t3Timer.StopAll();
            
            secs.Disconnect();
            
            // Gives the pull thread 200 ms to raise queued events before it is interrupted.
            LUtils.Wait(200);
            
            ThreadUtils.Interrupt( _TPQ );
        }


        /// <summary>
        /// True between Connect and Disconnect whatever the link state, unlike IsConnected.
        /// </summary>
        public bool IsOpened
        {
            get
            {
                return Alive;
            }
        }

        #endregion PROPERTY

        internal void _OnContd()
        {
            this.commState = CommState.COMMUNICATING;

            qq.Enqueue(new QoComm());
        }

        /// <summary>
        /// Stops T3 timers so no stale timeouts fire, and restarts system byte numbering at 1 for
        /// the next session.
        /// </summary>
        internal void _OnDiscontd( Exception e )
        {
            this.commState = CommState.NOT_COMMUNICATING;
            
            qq.Enqueue( new QoNotComm() { Arg1 = e } );
            
            t3Timer.StopAll();
            
            sysbyte = 0;
            
            // Entries are dropped without signalling, so a blocked ReqReply waits until its own
            // timeout and then returns null.
            mapSo.Clear();
        }

        /// <summary>
        /// Checks run in order: device ID mismatch, undefined abort message, unknown stream,
        /// unknown function; each failure sets UnkCode, logs to the logger and OnLog, and queues an
        /// S9 error.
        /// </summary>
        private void S9F135OrAbortMsg( SFMessage recd )
        {
            if ( recd.DeviceId != Config.DeviceId )
            {
                recd.UnkCode = 1;
                
                string m = string.Format( "DeviceID Mismatch Config:{0} {1}", Config.DeviceId, recd.LogHeader );
                
                logger.W(m);
                _OnLogEnqueue( m );
                
                _OnErrorMessage( MessageSupport.MakeS9FX( 1, recd ) );
                
                return;
            }

            // An abort message whose SxFy is not defined returns here with UnkCode unchanged,
            // skipping the stream and function checks.
            if ( recd.IsAbortMessage && !HML.HasSxFy(recd.SxFx) )
            {
                return;
            }

            if ( !HML.HasStream( recd.Stream ) )
            {
                recd.UnkCode = (int)ReasonCode.UnsupportedStream;

                string m = string.Format( "Unknown Stream {0}", recd.LogHeader );

                logger.W(m);
                _OnLogEnqueue(m);

                _OnErrorMessage( MessageSupport.MakeS9FX( (int)ReasonCode.UnsupportedStream, recd ) );

                return;
            }

            if ( !HML.HasSxFy( recd.SxFx ) )
            {
                recd.UnkCode = (int)ReasonCode.UnsupportedFunction;

                string m = string.Format( "Unknown Function {0}", recd.LogHeader );

                logger.W(m);
                _OnLogEnqueue(m);
                
                _OnErrorMessage( MessageSupport.MakeS9FX( (int)ReasonCode.UnsupportedFunction, recd ) );
            }
        }

        private void S9F9( SFMessage msg )
        {
             _OnErrorMessage( MessageSupport.MakeS9FX( 9, msg ) );
        }

        /// <summary>
        /// Error messages are only queued for OnErrorMessage here, not sent to the peer.
        /// </summary>
        private void _OnErrorMessage( SFMessage msg )
        {
            Assert.IsTrue( msg.Stream.Equals( 9 ), "Error message only S9Fy, but {0}", msg.LogHeader );

            msg.Id = Config.Id;

            qq.Enqueue( new QoError() { Arg1 = msg } );
        }

        /// <summary>
        /// Replies only to a W-bit primary that has an auto-reply registered under its SxFyAutoRsp
        /// key.
        /// </summary>
        private void AutoRepMsg(SFMessage recd)
        {
            if ( recd.IsSecondary )
            {
                return;
            }

            if ( !recd.IsWbit )
            {
                return;
            }

            if ( !HML.HasAutoRep( recd.SxFyAutoRsp ) )
            {
                return;
            }

            SFMessage msg = HML.GetAutoRep( recd.SxFyAutoRsp );

            // Copying the system byte pairs the reply with the received primary.
            msg.Systembyte = recd.Systembyte;
            msg.DeviceId = recd.DeviceId;

            Reply(msg);
        }

        internal void _OnLogEnqueue(string log)
        {
            qq.Enqueue( new QoLog() { Arg1 = log } );
        }

        internal void _OnSentEnqueue(SFMessage msg)
        {
             msg.Id = Config.Id;

            qq.Enqueue( new QoWrote() { Arg1 = msg } );
        }

        /// <summary>
        /// Raises one event per queued item on this thread; a ThreadInterruptedException, which
        /// Disconnect causes, ends the loop, and any other exception, including from a handler, is
        /// logged and the loop continues.
        /// </summary>
        private void _ThPullQueue()
        {
            logger.D("SFManager [{0}] Start", ThreadUtils.GetCurrThreadID());

            while (true)
            {
                try
                {
                    QueueObject qo = qq.Dequeue();

                    if ( qo is QoError )
                    {
                        DlgUtils.InvokeT(OnErrorMessage, InvokeOrgThread, qo.Arg1);
                    }
                    else if ( qo is QoComm )
                    {
                        DlgUtils.InvokeT(OnConnect, InvokeOrgThread, Config.Id);
                    }
                    else if ( qo is QoNotComm )
                    {
                        DlgUtils.InvokeT(OnDisconnect, InvokeOrgThread, Config.Id, qo.Arg1);
                    }
                    else if ( qo is QoLog )
                    {
                        DlgUtils.InvokeT(OnLog, InvokeOrgThread, qo.Arg1);
                    }
                    else if ( qo is QoRecd )
                    {
                        DlgUtils.InvokeT(OnReceive, InvokeOrgThread, qo.Arg1);
                    }
                    else if ( qo is QoTimeout )
                    {
                        DlgUtils.InvokeT(OnTimeout, InvokeOrgThread, qo.Arg1, qo.Arg2);
                    }
                    else if ( qo is QoWrote )
                    {
                        DlgUtils.InvokeT(OnSendComplete, InvokeOrgThread, qo.Arg1);
                    }
                    else
                    {
                        Assert.Fail( "Unk Object {0}", qo );
                    }
                }
                catch ( ThreadInterruptedException )
                {
                    break;
                }
                catch ( Exception e )
                {
                    logger.E( "{0} {1}", Config, e );
                }
            }
        }

        public string AssemblyVersion()
        {
            return AssemblyUtils.GetVersion( this );
        }

        /// <summary>
        /// Marks the message as received, zeroes Header[4] and Header[5] on SECS-I, stops its T3
        /// timer and copies correlation, then decodes it and stamps the transport kind and
        /// Config.Id.
        /// </summary>
        internal void _OnReadComplete(SFMessage recd)
        {
            recd.IsRecd = true;

            if (!Config.IsHsms)
            {
                recd.Header[4] = 0;
                recd.Header[5] = 0;
            }
            
            T3OffAndCorrelationMapping( recd );
            
            recd.Decoding();
            recd.IsHsms = Config.IsHsms;
            
            recd.Id = Config.Id;

            // A secondary awaited by ReqReply goes only to that waiter: it raises no OnReceive and
            // gets no auto-reply.
            if (recd.IsSecondary && mapSo.ContainsKey(recd.Systembyte))
            {
                SyncObject so = mapSo[recd.Systembyte];
                
                so.Expect = recd;
                               
                so.Signal();
            }
            else
            {
                qq.Enqueue(new QoRecd(){Arg1 = recd});
                AutoRepMsg(recd);
            }
        }

        /// <summary>
        /// Applies only to non-control secondaries with a running T3 timer; stopping it prevents
        /// the S9F9 and timeout events. For example, a primary sent with system byte 7 and
        /// correlation X gives its reply with system byte 7 the Correlation X.
        /// </summary>
        private void T3OffAndCorrelationMapping(SFMessage recd)
        {
            if ( recd.IsControlMessage )
            {
                return;
            }

            if ( recd.IsPrimary )
            {
                return;
            }

            if (!t3Timer.HasId(recd.Systembyte))
            {
                return;
            }

            SFMessage sm = t3Timer.Stop(recd.Systembyte);

            if (sm == null)
            {
                return;
            }

            if (!sm.HasCorrelation)
            {
                return;
            }

            recd.Correlation = sm.Correlation;
        }
    }
}
