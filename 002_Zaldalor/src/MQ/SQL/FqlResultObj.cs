namespace Zaldalor.MQ.SQL
{
    /// <summary>
    /// Fql that carries one typed result; QueryObj is default(T) until assigned.
    /// </summary>
    [System.Serializable]
    public class FqlResultObj<T> : Fql
    {
        public T QueryObj { get; set; }
    }
}
