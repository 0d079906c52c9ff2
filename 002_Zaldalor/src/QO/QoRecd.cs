/*
 * A queue object subclass whose constructor only calls the base constructor.
 */
namespace Zaldalor.QO
{
	public class QoRecd : QueueObject
	{
		public QoRecd() : base()
		{
		}
	}
}
