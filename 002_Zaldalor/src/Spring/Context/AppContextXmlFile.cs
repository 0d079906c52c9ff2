/*
 * Holds one Spring.NET application context and keeps it as the only context in ContextRegistry.
 * Each constructor, and AppendConfig, builds a context and then clears the registry and registers
 * it. The default constructor starts from an empty StaticApplicationContext. AppendConfig makes
 * the current context the parent of a new XmlApplicationContext loaded from more files. Lookups
 * and singleton registration always go to the current context.
 */
using System;
using System.Collections;

using Zaldalor.Logging;
using Spring.Context;
using Spring.Context.Support;
using Spring.Objects;
using Spring.Objects.Factory.Config;
using Spring.Objects.Factory.Support;
using Spring.Data.Common;

namespace Zaldalor.Spring.Context
{
    ///<summary>Spring.Net Base ContextApplication</summary>
    public class AppContextXmlFile
    {
        private AbstractApplicationContext ctx = null;

        public AppContextXmlFile()
        {
            ctx = new StaticApplicationContext();
            RegContext();
        }

        public AppContextXmlFile(params string[] cfgs)
        {
            ctx = new XmlApplicationContext(cfgs);
            RegContext();
        }

        public IApplicationContext ApplicationContext
        {
            get { return ctx; }
        }

        public void MakeDbProvider(string objName, string provider, string connstring)
        {            
            var dp = SpringUtils.MakeDp(provider, connstring);
            RegisterSingleton(objName, dp);
        }

        public void AppendConfig(params string[] configLocations)
        {
            // The previous context becomes the parent, so names missing from the new files still
            // resolve through it. References taken earlier through ApplicationContext keep
            // pointing at the old context.
            ctx = new XmlApplicationContext(ctx, configLocations);
            RegContext();
        }
        
        private void RegContext()
        {
            // The registry is cleared first so that it holds only the current context.
            ContextRegistry.Clear();
            ContextRegistry.RegisterContext(ctx);
        }


        public T GetObject<T>(string name)
        {
            // The cast throws InvalidCastException when the object is not a T.
            return (T) ctx[name];
        }

        public object this[string name]
        {
            get
            {
                return GetObject<object>(name);
            }
        }

        public string[] GetObjectNamesForType(Type type)
        {
            return ctx.GetObjectNamesForType(type);
        }

        public IDictionary GetObjectsOfType(Type type)
        {
            return ctx.GetObjectsOfType(type);
        }

        public void RegisterSingleton(string name, object o)
        {            
            // The singleton lands in the current context's factory; after a later AppendConfig it
            // is reached only through parent lookup.
            ISingletonObjectRegistry r = ctx.ObjectFactory;
            r.RegisterSingleton(name, o);
        }        
    }
}
