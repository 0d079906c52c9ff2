namespace Zaldalor.SECSFlow.Core
{
    /// <summary>
    /// Communication state of an SFManager: DISABLE before the first connect, COMMUNICATING
    /// once the link is up (HSMS selected), NOT_COMMUNICATING after it drops. This library keeps
    /// no spool, so the spool is never active.
    /// </summary>
    public class CommState
    {
        public static readonly CommState DISABLE = new CommState("DISABLE", false);
        public static readonly CommState COMMUNICATING = new CommState("COMMUNICATING", true);
        public static readonly CommState NOT_COMMUNICATING = new CommState("NOT_COMMUNICATING", false);

        private readonly string name;

        private CommState(string name, bool communicating)
        {
            this.name = name;
            IsCommunicating = communicating;
        }

        public bool IsCommunicating { get; private set; }

        public bool IsSpoolActiveState { get { return false; } }

        public override string ToString()
        {
            return name;
        }
    }
}
