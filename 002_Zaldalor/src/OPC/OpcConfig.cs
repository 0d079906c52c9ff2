/*
 * Holds the settings for an OPC connection: server ProgID, remote host, group name, update rate
 * and an ID, with defaults set in the constructor. Named ProgID constants list the servers that
 * can be chosen, and ToString prints the public properties for logging.
 */
using System;
using Zaldalor.Utils;

namespace Zaldalor.OPC
{
    /// <summary>
    /// OPC Config
    /// <para><see cref="ClientEx.Connect"/></para>
    /// <see cref="ClientEx.SyncRead"/>
    /// <see cref="ClientEx.SyncWrite"/>
    /// <seealso cref="ClientEx.Disconnect"/>
    /// </summary>
    [Serializable]
    public class OpcConfig
    {
        #region All Supported - PROGID
        // Kepware OPC Server - http://www.kepware.com/
        public const string PROGID_KEPWARE = "KEPware.KEPServerEx.V4";
        public const string PROGID_KEPWARE5 = "KEPware.KEPServerEx.V5";
        // OPCSoft - http://www.opcsoft.com.br/
        public const string PROGID_OPCSOFT_OPCWORKX_V12 = "OPCsoft.OPCWorkX.V12_1";

        // ArchestrA Gateway
        public const string PROGID_INTOUCH_FS_GATEWAY_1 = "ArchestrA.FSGateway.1";

        // DELL Automation
        public const string PROGID_AUTOBASE_10 = "Autobase.OpcServer.1";
        #endregion

        /// <summary>
        /// Group name assigned by the constructor when none is given.
        /// </summary>
        internal const string DEFAULT_GROUP_NAME = "-";

        #region API
        public OpcConfig()
        {
            ProgId = PROGID_KEPWARE;
            ID = string.Empty;
            UpdateRateMills = 300;  // Kr. 100 ~ 1000.            
            RemoteServerName = "127.0.0.1";
            GroupName = DEFAULT_GROUP_NAME;
        }

        public string ID { get; set; }
        
        /// <summary>
        /// Deprecated
        /// </summary>
        [Obsolete("Deprecated")]
        public bool SyncWrite { get; set; }

        public string RemoteServerName { get; set; }
        public int UpdateRateMills { get; set; }
        public string ProgId { get; set; }
        public string GroupName { get; set; }

        public override string ToString()
        {
            return AssemblyUtils.ToString(this, "SyncWrite");
        }
        #endregion
    }
}
