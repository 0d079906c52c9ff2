// Stand-in for Spring.NET's application context (not served by any registry here): only the types and
// members the project calls. A context is a name -> singleton map with a parent; XmlApplicationContext
// reads the plain <objects><object id type [init-method]><property name value|ref|list|dictionary>
// files the project writes, creates every object, sets its properties and hands itself to each
// IApplicationContextAware object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Spring.Context;
using Spring.Objects.Factory;
using Spring.Objects.Factory.Config;
using Spring.Objects.Factory.Support;

namespace Spring.Objects.Factory.Config
{
    public interface ISingletonObjectRegistry
    {
        void RegisterSingleton(string name, object o);
    }
}

namespace Spring.Objects.Factory
{
    public class NoSuchObjectDefinitionException : Exception
    {
        public NoSuchObjectDefinitionException(string name) : base("No object named '" + name + "' is defined") { }
    }
}

namespace Spring.Objects.Factory.Support
{
    /// <summary>The singletons of one context, in registration order.</summary>
    public class DefaultListableObjectFactory : ISingletonObjectRegistry
    {
        internal readonly List<KeyValuePair<string, object>> Singletons = new List<KeyValuePair<string, object>>();

        public void RegisterSingleton(string name, object o)
        {
            if (Contains(name)) throw new InvalidOperationException("Object '" + name + "' is already registered");
            Singletons.Add(new KeyValuePair<string, object>(name, o));
        }

        internal bool Contains(string name)
        {
            return Singletons.Any(x => x.Key == name);
        }

        internal object Find(string name)
        {
            return Singletons.First(x => x.Key == name).Value;
        }
    }
}

namespace Spring.Context
{
    public interface IApplicationContext
    {
        object this[string name] { get; }
        object GetObject(string name);
        string[] GetObjectNamesForType(Type type);
        IDictionary GetObjectsOfType(Type type);
    }

    public interface IApplicationContextAware
    {
        IApplicationContext ApplicationContext { set; }
    }
}

namespace Spring.Context.Support
{
    public abstract class AbstractApplicationContext : IApplicationContext
    {
        private readonly IApplicationContext parent;

        protected AbstractApplicationContext(IApplicationContext parent)
        {
            this.parent = parent;
            ObjectFactory = new DefaultListableObjectFactory();
        }

        public DefaultListableObjectFactory ObjectFactory { get; private set; }

        public object this[string name]
        {
            get { return GetObject(name); }
        }

        /// <summary>Looks in this context first, then in its parent.</summary>
        public virtual object GetObject(string name)
        {
            if (ObjectFactory.Contains(name)) return ObjectFactory.Find(name);
            if (parent != null) return parent.GetObject(name);
            throw new NoSuchObjectDefinitionException(name);
        }

        /// <summary>Objects of this context (not of its parent) that are of the type.</summary>
        public string[] GetObjectNamesForType(Type type)
        {
            return ObjectFactory.Singletons.Where(x => type.IsInstanceOfType(x.Value)).Select(x => x.Key).ToArray();
        }

        public IDictionary GetObjectsOfType(Type type)
        {
            var map = new Hashtable();
            foreach (var name in GetObjectNamesForType(type)) map[name] = ObjectFactory.Find(name);
            return map;
        }
    }

    /// <summary>A context filled by code through RegisterSingleton.</summary>
    public class StaticApplicationContext : AbstractApplicationContext
    {
        public StaticApplicationContext() : base(null) { }
    }

    public class XmlApplicationContext : AbstractApplicationContext
    {
        private readonly Dictionary<string, XmlElement> definitions = new Dictionary<string, XmlElement>();

        public XmlApplicationContext(params string[] configLocations) : this(null, configLocations) { }

        public XmlApplicationContext(IApplicationContext parent, params string[] configLocations) : base(parent)
        {
            var order = new List<string>();
            foreach (var location in configLocations)
            {
                var doc = new XmlDocument();
                doc.Load(location.StartsWith("file://") ? location.Substring(7) : location);
                foreach (var e in doc.DocumentElement.ChildNodes.OfType<XmlElement>().Where(x => x.LocalName == "object"))
                {
                    var id = e.GetAttribute("id");
                    definitions.Add(id, e);
                    order.Add(id);
                }
            }
            foreach (var id in order) GetObject(id);
        }

        /// <summary>A defined object is created on first use, so refs may point forward.</summary>
        public override object GetObject(string name)
        {
            XmlElement def;
            if (ObjectFactory.Contains(name) || !definitions.TryGetValue(name, out def)) return base.GetObject(name);
            definitions.Remove(name);
            // The parameterless constructor is always used and each object is kept as a singleton;
            // constructor-arg elements and singleton="false" are ignored, unlike Spring.NET, which
            // honours both.
            var obj = Activator.CreateInstance(ResolveType(def.GetAttribute("type")));
            foreach (var p in def.ChildNodes.OfType<XmlElement>().Where(x => x.LocalName == "property"))
            {
                var prop = obj.GetType().GetProperty(p.GetAttribute("name"));
                if (prop == null) throw new ArgumentException(obj.GetType() + " has no property " + p.GetAttribute("name"));
                prop.SetValue(obj, Value(p, prop.PropertyType), null);
            }
            var aware = obj as IApplicationContextAware;
            if (aware != null) aware.ApplicationContext = this;
            var init = def.GetAttribute("init-method");
            if (init.Length > 0) obj.GetType().GetMethod(init, Type.EmptyTypes).Invoke(obj, null);
            ObjectFactory.RegisterSingleton(name, obj);
            return obj;
        }

        private object Value(XmlElement p, Type type)
        {
            if (p.HasAttribute("ref")) return GetObject(p.GetAttribute("ref"));
            if (p.HasAttribute("value")) return Convert(p.GetAttribute("value"), type);
            var inner = p.ChildNodes.OfType<XmlElement>().First();
            switch (inner.LocalName)
            {
                case "ref": return GetObject(inner.GetAttribute("object"));
                case "value": return Convert(inner.InnerText, type);
                case "dictionary":
                    var map = new Hashtable();
                    // Only the value attribute is read, so a value-ref attribute or nested element
                    // gives an empty string, where Spring.NET resolves them.
                    foreach (var en in inner.ChildNodes.OfType<XmlElement>()) map[en.GetAttribute("key")] = en.GetAttribute("value");
                    return map;
                case "list":
                    var items = inner.ChildNodes.OfType<XmlElement>().Select(x => x.InnerText).ToList();
                    if (type.IsArray)
                    {
                        var arr = Array.CreateInstance(type.GetElementType(), items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(Convert(items[i], type.GetElementType()), i);
                        return arr;
                    }
                    return new ArrayList(items);
            }
            throw new ArgumentException("Unsupported property value <" + inner.LocalName + ">");
        }

        private static object Convert(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(object) || type == typeof(string)) return text;
            if (type == typeof(Type)) return ResolveType(text);
            return System.Convert.ChangeType(text, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        }

        /// <summary>"Full.Name, Assembly"; when that assembly is not there, the loaded assemblies are searched.</summary>
        internal static Type ResolveType(string name)
        {
            var type = Type.GetType(name, false);
            if (type != null) return type;
            var full = name.Split(',')[0].Trim();
            type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(full, false)).FirstOrDefault(t => t != null);
            if (type == null) throw new TypeLoadException("Type not found: " + name);
            return type;
        }
    }

    /// <summary>The process-wide context.</summary>
    public static class ContextRegistry
    {
        private static IApplicationContext context;

        /// <summary>
        /// Keeps one context and replaces any earlier one, where Spring.NET keys contexts by name
        /// and throws on a second context of the same name.
        /// </summary>
        public static void RegisterContext(IApplicationContext ctx)
        {
            context = ctx;
        }

        public static void Clear()
        {
            context = null;
        }

        public static IApplicationContext GetContext()
        {
            // Spring.NET would first try to build the context from the spring/context section of
            // the application configuration.
            if (context == null) throw new InvalidOperationException("No context registered");
            return context;
        }
    }
}
