// Plain stand-ins for the Spring.Data.NHibernate types, and the annotation session factory, that the
// project's Hib* context setups name (SpringUtils DEFAULT_HIB_CFG) and HibernateDaoSupporter extends.
// No NHibernate session is ever built: the objects hold their settings so the context loads; the
// transaction manager runs plain ADO.NET transactions on its DbProvider.
using System.Collections;
using Spring.Data.Common;

namespace Spring.Data.NHibernate
{
    public class HibernateTransactionManager : Spring.Data.Core.AdoPlatformTransactionManager
    {
        public object SessionFactory { get; set; }
    }
}

namespace Spring.Data.NHibernate.Generic
{
    public class HibernateTemplate
    {
        public object SessionFactory { get; set; }
        public string TemplateFlushMode { get; set; }
        public bool CacheQueries { get; set; }
    }
}

namespace Spring.Data.NHibernate.Generic.Support
{
    public abstract class HibernateDaoSupport
    {
        public Spring.Data.NHibernate.Generic.HibernateTemplate HibernateTemplate { get; set; }
    }
}

namespace Zaldalor.Hibernate
{
    public class AnnotationSessionFactoryObject
    {
        public IDbProvider DbProvider { get; set; }
        public IDictionary HibernateProperties { get; set; }
        public IList AnnotationAssemblies { get; set; }
        public bool RebuildDB { get; set; }
        public bool DoHbmXmlDump { get; set; }
    }
}
