namespace Zaldalor.SQL
{
    /// <summary>
    /// A model object that finishes its own set-up after a row has been mapped onto it.
    /// </summary>
    public interface INssObject
    {
        void AfterMapping();
    }
}
