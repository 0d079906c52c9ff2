namespace Zaldalor.PLC.Support
{
    /// <summary>
    /// Queue marker put after a poll's groups: the driver thread then raises the changes.
    /// </summary>
    public class DoInvokeChgdBlockNow
    {
    }

    /// <summary>
    /// Queue marker asking a driver thread to open its session with the device.
    /// </summary>
    public class EthSession
    {
    }
}
