/*
 * A QueueObject subclass that adds no members of its own.
 */
namespace Zaldalor.QO
{
    public class QoChgdBit : QueueObject
    {
    }
}
