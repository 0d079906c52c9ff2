/*
 * Holds the settings for a SECS link and exposes them to COM under a fixed GUID and ProgId. HSMS
 * uses the address, port and device id; when IsHsms is false, the serial port and baud rate are
 * used instead. Retry count, timeouts T1 to T8 and a link timeout are also kept here. The
 * constructor sets the defaults, and T6 stays at 30 because its setter discards values.
 * MaxTimeOutMillis combines the link timeout and T6 into milliseconds.
 */
using System;
using System.Runtime.InteropServices;

using Zaldalor.Logging;
using Zaldalor.SECSFlow.Core.Object;
using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core
{
    [Serializable]
    [Guid("51392628-9893-4C93-9522-B2DBF0E9ACCF")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("Zaldalor.SECSFlow.Core.SFConfig")]
    public class SFConfig
    {
        /// <summary>
        /// Only T6 has a backing field, and no shown code writes to it after initialization.
        /// </summary>
        private int timeout6 = 30;

        public SFConfig()
        {
            Id = "SECS";
            IpAddress = "127.0.0.1";
            Port = 5000;
            RetryCount = 3;
            IsHsms = true;
            CommPort = "COM1";
            BaudRate = 9600;
            Timeout1 = 1;
            Timeout2 = 1;
            Timeout3 = 45;
            Timeout4 = 10;
            Timeout5 = 10;
            Timeout7 = 10;
            Timeout8 = 10;
            TimeoutLink = 60;
        }

        /// <summary>S1F1 요청전문 보고로그 숨기기</summary>
        public bool IsHideLogLink { get; set; }

        [Obsolete("IsAutoS9FX deplicated, Use SFManager OnErrorMessage")]        
        public bool IsAutoS9FX { get; set; }

        public string IpAddress { get; set; }

        public int Port { get; set; }

        public int DeviceId { get; set; }

        public int BaudRate { get; set; }

        public string Id { get; set; }

        public bool IsHsms { get; set; }
        
        [Obsolete("Use IsMaster")]
        public bool IsSecsHost { get { return !IsMaster; } set { IsMaster = !value; } }


        public bool IsMaster { get; set; }

        public int RetryCount { get; set; }

        public string CommPort { get; set; }

        public bool IsActive { get; set; }

        public int Timeout1 { get; set; }

        public int Timeout2 { get; set; }

        public int Timeout3 { get; set; }

        public int Timeout4 { get; set; }

        public int Timeout5 { get; set; }

        public int Timeout6
        {
            get { return timeout6; }
            // Assignments are ignored, so after Timeout6 = 5 the getter still returns 30.
            set { }
        }

        public int Timeout7 { get; set; }

        public int Timeout8 { get; set; }

        public int TimeoutLink { get; set; }

        internal int MaxTimeOutMillis
        {
            get
            {
                // A TimeoutLink below 1 gives -1. The default of 60 gives (60 + 30) * 1000 =
                // 90000.
                return TimeoutLink < 1 ? -1 : (TimeoutLink + Timeout6) * 1000;                
            }
        }

        override public string ToString()
        {
            if (!IsHsms)
            {
                // With the serial defaults this prints "SECS COM1:9600 T2:1 T3:45".
                return string.Format("{0} {1}:{2} T2:{3} T3:{4}", Id, CommPort, BaudRate, Timeout2, Timeout3);
            }
            // The address is shown only when IsActive is true, otherwise "*". The HSMS defaults
            // print "SECS *:5000 D0 T3:45 LINK:60".
            return string.Format("{0} {1}:{2} D{3} T3:{4} LINK:{5}", Id, IsActive ? IpAddress : "*", Port, DeviceId, Timeout3, TimeoutLink);
        }
    }
}
