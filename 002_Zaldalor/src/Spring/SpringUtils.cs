/*
 * Configures a Spring.NET application context for NHibernate on SQLite, Oracle through Devart,
 * MySQL or SQL Server. Each Hib* method first registers an IDbProvider as the singleton "dp0".
 * MakeXmlAppendConfig then fills the embedded template with the dialect, the driver, the
 * annotation assemblies and, if set, RebuildDB. It saves the result to db.txt and appends it to
 * the context. The template's objects refer to dp0, so the provider is registered before the
 * config is added.
 */
using System.Xml;

using Zaldalor.Logging;
using Zaldalor.Spring.Context;
using Zaldalor.Utils;
using Spring.Context.Support;
using Spring.Data.Common;
using Spring.Data.Core;
using Spring.Transaction;

namespace Zaldalor.Spring
{
    public static class SpringUtils
    {
        private static Logger logger = Logger.GetLogger();

        private const string DB_TEMP_FILENAME = "db.txt";

        /// <summary>
        /// The empty dialect and driver values are filled in by position, so reordering objects,
        /// properties or entries breaks the index paths in MakeXmlAppendConfig.
        /// </summary>
        private const string DEFAULT_HIB_CFG = @"
<objects xmlns='http://www.springframework.net'>

    <object id='sf0' type='Zaldalor.Hibernate.AnnotationSessionFactoryObject, Zaldalor.Hibernate'>
        <property name='DbProvider' ref='dp0'/>
        <property name='HibernateProperties'>
            <dictionary>
                <entry key='connection.provider' value='NHibernate.Connection.DriverConnectionProvider'/>
                <entry key='dialect' value=''/>
                <entry key='connection.driver_class' value=''/>
                <entry key='hbm2ddl.keywords' value='none'/>
                <entry key='show_sql' value='false'/>
                <entry key='hibernate.hbm2ddl.auto' value='update' />
            </dictionary>
        </property>

        <property name='AnnotationAssemblies'>
            <list/>
        </property>

        <property name='RebuildDB' value='false'/>
        <property name='DoHbmXmlDump' value='false'/>
    </object>

    <object id='ht0' type='Spring.Data.NHibernate.Generic.HibernateTemplate'>
        <property name='SessionFactory' ref='sf0' />
        <property name='TemplateFlushMode' value='Auto' />
        <property name='CacheQueries' value='true' />
    </object>

    <object id='tm0' type='Spring.Data.NHibernate.HibernateTransactionManager, Spring.Data.NHibernate21'>
        <property name='DbProvider' ref='dp0'/>
        <property name='SessionFactory' ref='sf0' />
    </object>

    <object id='nss0' type='Zaldalor.Hibernate.Support.NativeSqlSupport, Zaldalor'>
        <property name='DbProvider' ref='dp0'/>
        <property name='TM' ref='tm0'/>
    </object>

</objects>
";

        /// <summary>
        /// Read when the config is built, so it must be set before a Hib* call to take effect.
        /// </summary>
        public static bool RebuildDB { get; set; }

        public static void AddDbProviderResource()
        {
            // Points DbProviderFactory at an extra embedded provider file so that GetDbProvider
            // can also resolve names such as "Zaldalor.SQLite".
            DbProviderFactory.DBPROVIDER_ADDITIONAL_RESOURCE_NAME = "assembly://Zaldalor/Zaldalor/db-provider.xml";
        }

        public static IDbProvider MakeDp(string provider, string connstring)
        {
            AddDbProviderResource();
            IDbProvider dp = DbProviderFactory.GetDbProvider(provider);
            dp.ConnectionString = connstring;
            return dp;
        }

        public static IPlatformTransactionManager MakeTM(IDbProvider dp)
        {
            return new AdoPlatformTransactionManager(dp);
        }

        public static IDbProvider MakeDpDevart(string connstring)
        {
            return MakeDp("Zaldalor.Oracle.Devart", connstring);
        }

        public static void HibSQLite(AppContextXmlFile ctx, string connstring, params string[] assemNames)
        {
            IDbProvider dp = MakeDp("Zaldalor.SQLite", connstring);
            ctx.RegisterSingleton("dp0", dp);
            MakeXmlAppendConfig(ctx, "NHibernate.Dialect.SQLiteDialect", "NHibernate.Driver.SQLite20Driver", assemNames);
        }

        private static void MakeXmlAppendConfig(AppContextXmlFile ctx, string dialectClass, string driverClass, string[] assemblies)
        {
            // At least one annotation assembly is required, or the assert throws.
            Assert.AreNotEqual(0, assemblies.Length, "SpringUtils.HibXXX assembly count is 0");

            XmlDocument doc = XmlUtils.LoadText(DEFAULT_HIB_CFG);
            XmlNode dialect, driver, rebuild, list;

            // objects/object[0]/property[1]/dictionary/entry[1], entry[2]
            dialect = XmlUtils.GetNode(doc.DocumentElement, new int[] { 0, 1, 0, 1 });
            // The same path ending in 2 reaches the driver_class entry.
            driver = XmlUtils.GetNode(doc.DocumentElement, new int[] { 0, 1, 0, 2 });
            dialect.Attributes["value"].Value = dialectClass;
            driver.Attributes["value"].Value = driverClass;

            if (RebuildDB)
            {
                // Child 3 of sf0 is the RebuildDB property: DbProvider, HibernateProperties,
                // AnnotationAssemblies, RebuildDB.
                rebuild = XmlUtils.GetNode(doc.DocumentElement, new int[] { 0, 3 });
                rebuild.Attributes["value"].Value = "true";
            }

            // Child 2 of sf0 is AnnotationAssemblies, whose first child is the empty list that
            // gets one value per assembly.
            list = XmlUtils.GetNode(doc.DocumentElement, new int[] { 0, 2, 0 });
            foreach (string assem in assemblies)
            {
                list.AppendChild(XmlUtils.MakeElement(doc, "value", assem));
            } // foreach 

            // Written to the current working directory and overwritten on every call.
            doc.Save(DB_TEMP_FILENAME);
            ctx.AppendConfig(new string[] { DB_TEMP_FILENAME });
            logger.I("SpringUtils hibernate config file {0} saved", DB_TEMP_FILENAME);
        }

        public static void HibDevart10g(AppContextXmlFile ctx, string connstring, params string[] assemNames)
        {
            IDbProvider dp = MakeDpDevart(connstring);
            ctx.RegisterSingleton("dp0", dp);
            MakeXmlAppendConfig(ctx, "NHibernate.Dialect.Oracle10gDialect", "Zaldalor.Hibernate.Driver.DevartOracleDriver, Zaldalor.Hibernate", assemNames);
        }

        public static void HibMySQL5(AppContextXmlFile ctx, string connstring, params string[] assemNames)
        {
            IDbProvider dp = MakeDp("Zaldalor.MySql", connstring);
            ctx.RegisterSingleton("dp0", dp);
            MakeXmlAppendConfig(ctx, "NHibernate.Dialect.MySQL5Dialect", "NHibernate.Driver.MySqlDataDriver", assemNames);
        }

        public static void HibMsSql2005(AppContextXmlFile ctx, string connstring, params string[] assemNames)
        {
            IDbProvider dp = MakeDp("System.Data.SqlClient", connstring);
            ctx.RegisterSingleton("dp0", dp);
            MakeXmlAppendConfig(ctx, "NHibernate.Dialect.MsSql2005Dialect", "NHibernate.Driver.SqlClientDriver", assemNames);
        }

        /// <summary>
        /// Casts the object from the registry's current context; a wrong T throws
        /// InvalidCastException.
        /// </summary>
        public static T GetObject<T>(string objID)
        {
            return (T)ContextRegistry.GetContext().GetObject(objID);
        }
    }
}
