namespace Zaldalor.QO
{
    /// <summary>
    /// Flag for word values change
    /// </summary>
    public class QoChgdWord : QueueObject
    {
    }
}
