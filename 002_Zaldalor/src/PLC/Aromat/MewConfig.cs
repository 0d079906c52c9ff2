using System;

namespace Zaldalor.PLC.Aromat
{
    /// <summary>
    /// MEWTOCOL link over TCP: this computer's station and the PLC's station, both 1..64.
    /// </summary>
    [Serializable]
    public class MewConfig : PFConfig
    {
        public MewConfig()
        {
            Id = "MEW";
            Port = 4097;
            SrcStation = 1;
            DestStation = 1;
        }

        public int SrcStation { get; set; }

        public int DestStation { get; set; }

        public override string ToString()
        {
            return string.Format("{0} ST:{1}->{2}", base.ToString(), SrcStation, DestStation);
        }
    }
}
