/*
 * Empty queue object, told apart from other QueueObject entries only by its type.
 */
namespace Zaldalor.QO {
	public class QoTimeout : QueueObject {
	}
}
