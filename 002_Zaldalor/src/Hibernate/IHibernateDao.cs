namespace Zaldalor.Hibernate
{
    /// <summary>
    /// A DAO that DbBackupUtils can back up: it writes its table into a folder and reads it back.
    /// </summary>
    public interface IHibernateDao
    {
        void _export(string dir);
        void _import(string dir);
    }
}
