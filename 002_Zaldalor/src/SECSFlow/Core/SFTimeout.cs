namespace Zaldalor.SECSFlow.Core
{
    /// <summary>The SECS timer that ran out (SEMI E4/E37): T3 is the reply timeout.</summary>
    public enum SFTimeout
    {
        T3,
    }
}
