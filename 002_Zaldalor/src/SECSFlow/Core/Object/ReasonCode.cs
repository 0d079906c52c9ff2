namespace Zaldalor.SECSFlow.Core.Object
{
    /// <summary>
    /// Why a received message is not known: the function of the S9Fx error reply (SEMI E5).
    /// </summary>
    public enum ReasonCode
    {
        No = 0,
        UnsupportedStream = 3,
        UnsupportedFunction = 5,
        PresentError = 7,
    }
}
