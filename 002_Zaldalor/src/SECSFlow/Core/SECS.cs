using Zaldalor.SECSFlow.Core.Object;
using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core
{
    abstract class SECS
    {

        public SFConfig config
        {
            get { return mgr.Config; }
        }

        public SFManager mgr { get; set; }
        public abstract bool Connected { get; }

        public abstract void Connect();
        public abstract void Disconnect();
        public abstract void Send(SFMessage msg);

        /// <summary>
        /// The T3 reply timer runs only for primary data messages with the W-bit set, keyed by
        /// Systembyte.
        /// </summary>
        protected void T3On(SFManager mgr, SFMessage msg)
        {
            if (msg.IsControlMessage) return; // 컨트롤 메시지에는 T3 타이머 가동 X
            if (msg.IsSecondary) return; // 응답메시지에는 T3 타이머 가동 X
            if (!msg.IsWbit) return; // 리플라이 메시지가 필요없는 메시지에는 T3 가동 X
            // Timeout3 is in seconds, so 45 becomes 45000 ms. Zero or a negative value disables
            // T3.
            int time = mgr.Config.Timeout3 * 1000;
            if (time < 1) return;
            mgr.t3Timer.StartOnce(time, msg.Systembyte, msg);
        }

    }
}
