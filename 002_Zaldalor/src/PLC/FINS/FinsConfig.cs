using System;

namespace Zaldalor.PLC.FINS
{
    [Serializable]
    public class FinsConfig : PFConfig
    {
        /// <summary>
        /// FINS/TCP port 9600; NodeMe is this side's node number (rolled on refusal), NodePLC the PLC's.
        /// </summary>
        public FinsConfig()
        {
            Id = "FINS";
            Port = 9600;
            NodeMe = 10;
            NodePLC = 1;
        }
        public int NodeMe { get; set; }
        public int NodePLC { get; set; }
        public override string ToString()
        {
            return string.Format("{0} FINS NODE[{1}->{2}]", base.ToString(), NodeMe, NodePLC);
        }
    }
}
