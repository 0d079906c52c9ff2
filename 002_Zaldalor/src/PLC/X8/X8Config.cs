using System;

namespace Zaldalor.PLC.X8
{
    /// <summary>
    /// Node numbers go out as one byte each at the head of every frame.
    /// </summary>
    [Serializable]
    public class X8Config : PFConfig
    {
        public X8Config()
        {
            Id = "X8";
            DestNodeNo = 1;
            SrcNodeNo = 0;
        }

        public int DestNodeNo { get; set; }
        public int SrcNodeNo { get; set; }

        public override string ToString()
        {
            return string.Format("{0} NODE[{1}->{2}]", base.ToString(), SrcNodeNo, DestNodeNo);
        }
    }
}
