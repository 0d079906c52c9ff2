using System.Runtime.Serialization.Formatters.Binary;


namespace Zaldalor.Utils
{
    /// <summary>
    /// Empty subclass, so SznUtils' static helpers can also be called through this class name.
    /// </summary>
    public class SerializationUtils : SznUtils
    {
    }
}
