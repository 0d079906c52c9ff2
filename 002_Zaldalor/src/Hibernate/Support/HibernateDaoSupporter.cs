namespace Zaldalor.Hibernate.Support
{
    using global::Spring.Data.Common;
    using global::Spring.Data.NHibernate.Generic.Support;

    /// <summary>
    /// Adds no members; an internal concrete subclass of HibernateDaoSupport.
    /// </summary>
    internal class HibernateDaoSupporter : HibernateDaoSupport
    {
        /// <summary>
        /// Creates an instance of HibernateDaoSupporter type.
        /// </summary>
        public HibernateDaoSupporter()
        {
        }
    }
}
