/*
 * A QueueObject subtype that adds nothing beyond an empty constructor.
 */
namespace Zaldalor.QO
{
  public class QoError : QueueObject
  {
    public QoError()
    {
    }
  }
}
