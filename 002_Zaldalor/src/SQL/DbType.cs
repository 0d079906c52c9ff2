namespace Zaldalor.SQL
{
    /// <summary>
    /// The databases whose schema NssUtils can read and write.
    /// </summary>
    public enum DbType
    {
        SQLite,
        MySQL,
        SqlServer
    }
}
