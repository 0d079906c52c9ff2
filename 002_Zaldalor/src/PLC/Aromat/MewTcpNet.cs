using Zaldalor.PLC.FP2;

namespace Zaldalor.PLC.Aromat
{
    /// <summary>
    /// MEWTOCOL-COM over TCP, the frames of the FP2 driver, addressed to the destination station.
    /// </summary>
    class MewTcpNet : Fp2TcpNet
    {
        protected override int UnitNo
        {
            get { return ((MewManager)mgr).Config.DestStation; }
        }
    }
}
