/*
 * Queue item base with two untyped arguments. The five subclasses add nothing and differ only by
 * type.
 */
namespace Zaldalor.QO {
    public abstract class QueueObject : Foco {
        public object Arg1 { get; set; }
        public object Arg2 { get; set; }

    }

    public class QoNotComm : QueueObject {
    }

    public class QoRecdUnk : QueueObject {
    }

    public class QoComm : QueueObject {
    }

    public class QoLog : QueueObject {
    }

    public class QoWrote : QueueObject {
    }
  
}
