using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Text;

namespace Zaldalor.Utils
{
    /// <summary>
    /// Class AssemblyUtils.
    /// </summary>
	public class AssemblyUtils
	{
		/// <summary>
		/// Text printed in MakeToString for properties whose value is null.
		/// </summary>
		private const string NULL = "null";

        /// <summary>
        /// The constructor is private, so callers use the static members. FlowareVersion still
        /// creates an instance, only to reach this assembly.
        /// </summary>
        private AssemblyUtils()
		{
		}

        /// <summary>
        /// Builds the date.
        /// </summary>
        /// <param name="assm">The assm.</param>
        /// <returns>DateTime.</returns>
		public static DateTime BuildDate(Assembly assm)
		{				
			// This is the file's last write time on disk, not a value stored inside the assembly.
			// An assembly without a file Location cannot be read this way.
			FileInfo fi = new System.IO.FileInfo(assm.Location);			
			return fi.LastWriteTime;
		}

        /// <summary>
        /// Builds the date.
        /// </summary>
        /// <param name="T">The t.</param>
        /// <returns>DateTime.</returns>
		public static DateTime BuildDate(Type T)
		{
			return BuildDate(Assembly.GetAssembly(T));
		}

        /// <summary>
        /// Determines whether [is nullable type] [the specified type].
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns><c>true</c> if [is nullable type] [the specified type]; otherwise, <c>false</c>.</returns>
		public static bool IsNullableType(Type type)
		{				
			// True only for Nullable<T>. For example, typeof(int?) gives true and typeof(int)
			// gives false.
			return type.IsGenericType &&
                type.GetGenericTypeDefinition().Equals(typeof(Nullable<>));			  
		}

        /// <summary>
        /// Determines whether [is public property] [the specified type].
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="propName">Name of the prop.</param>
        /// <returns><c>true</c> if [is public property] [the specified type]; otherwise, <c>false</c>.</returns>
        public static bool IsPublicProperty(Type type, string propName)
		{
            // GetProperty(name) finds public properties only. The result reports whether the
            // property's type is public, not the property itself.
            PropertyInfo propInfo = type.GetProperty(propName);
            Assert.NotNull(propInfo, "{0}'s {1} not exist property", type, propName);
            return propInfo.PropertyType.IsPublic;
		}

        /// <summary>
        /// Determines whether [is public method] [the specified type].
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="methodName">Name of the method.</param>
        /// <returns><c>true</c> if [is public method] [the specified type]; otherwise, <c>false</c>.</returns>
        public static bool IsPublicMethod(Type type, string methodName)
        {
            // GetMethod(name) searches public methods only and throws AmbiguousMatchException when
            // the name is overloaded.
            MethodInfo methodInfo = type.GetMethod(methodName);
            Assert.NotNull(methodInfo, "{0}'s {1} not exist method", type, methodName);
            return methodInfo.IsPublic;
        }

        /// <summary>
        /// Gets the floware version.
        /// </summary>
        /// <value>The floware version.</value>
        public static string FlowareVersion
        {
            get
            {
                return GetDescription(new AssemblyUtils());
            }
        }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <returns>System.String.</returns>
        public static string GetVersion()
        {
            // Reports the version of the assembly that called this method, not this library's
            // version.
            return Assembly.GetCallingAssembly().GetName().Version.ToString();            
        }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <param name="o">The o.</param>
        /// <returns>System.String.</returns>
        public static string GetVersion(Object o)
        {
            return Assembly.GetAssembly(o.GetType()).GetName().Version.ToString();
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <param name="o">The o.</param>
        /// <returns>System.String.</returns>
        public static string GetDescription(Object o)
        {
            Assembly asm = Assembly.GetAssembly(o.GetType());
            // This throws when the assembly carries no AssemblyDescriptionAttribute, because the
            // cast yields null.
            return ((AssemblyDescriptionAttribute)System.Attribute.GetCustomAttribute(
                asm, typeof(AssemblyDescriptionAttribute))).Description;
        }

        /// <summary>
        /// <see cref="AssemblyUtils.SkipProperty"/>
        /// </summary>
        /// <param name="me"></param>
        /// <param name="ignores"></param>
        /// <returns></returns>
        public static String ToString(object me, params string[] ignores)
        {            
            // Entries in ignores are matched by the patterns described at SkipProperty.
            return MakeToString(" ", me, ignores);
        }

        /// <summary>
        /// <see cref="AssemblyUtils.SkipProperty"/>
        /// </summary>
        /// <param name="me"></param>
        /// <param name="ignores"></param>
        /// <returns></returns>
        public static string ToNewLineString(object me, params string[] ignores)
        {
            return MakeToString(Environment.NewLine, me, ignores);
        }

        /// <summary>
        /// 해당 오브젝트에서 원하는 속성의 값을 반환한다.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="propName"></param>
        /// <returns></returns>
        public static object PropValue(object obj, string propName)
        {
            Type type = obj.GetType();
            PropertyInfo prop = type.GetProperty(propName);
            // Throws when obj has no public property with that name.
            return prop.GetValue(obj, null);
        }

        public static PropertyInfo[] GetPropsPublic(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance);	
        }

        public static PropertyInfo[] GetProps(Type type)
        {
            // Includes non-public instance properties; static properties are excluded.
            return type.GetProperties(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        }

        /// <summary>
        /// 객체에 대해 두개의 Dictionary를 비교함. (반환값은 dest에 변경된 항목) (전체 비교 포함)
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dest"></param>
        /// <returns></returns>
        public static Dictionary<string, object> GetChgdProp(object src, object dest)
        {
            // 타입이 다르면 비교할 수 없음.
            Type tsrc = src.GetType();
            Type tdest = dest.GetType();
            // Both objects must have exactly the same runtime type.
            Assert.AreEqual(tsrc, tdest, "Source and dest type is diff");

            // 변경된 항목을 관리하는 Dicrionary.
            Dictionary<string, object> diffProps = new Dictionary<string, object>();

            PropertyInfo[] props = GetProps(tsrc);
            foreach (PropertyInfo prop in props)
            {
                // Indexers are skipped, because GetValue without index arguments would throw for
                // them.
                if (prop.GetIndexParameters().Length > 0)
                    continue;

                object srcVal = prop.GetValue(src, null);

                // Only nulls, primitives, strings and DateTime values are compared. Other types,
                // such as decimal, enums and collections, are never reported.
                bool isPrimitiveValue = srcVal == null || srcVal.GetType().IsPrimitive || srcVal is String || srcVal is DateTime;
                
                if (isPrimitiveValue)
                {
                    // dest has the same type, so the same property reads it, public or not.
                    object destVal = prop.GetValue(dest, null);

                    if (srcVal == null)
                    {
                        // The result maps each changed name to dest's value. A change from null to
                        // non-null counts; a change from non-null to null counts through Equals.
                        if (destVal != null)
                            diffProps.Add(prop.Name, destVal);
                    }
                    else if (!srcVal.Equals(destVal))
                        diffProps.Add(prop.Name, destVal);
                }
            }
            return diffProps;
        }

        public static string GetClsName(Object obj)
        {
            return obj.GetType().Name;
        }
       
        public static string GetClsFullName(Object obj)
        {
            return System.ComponentModel.TypeDescriptor.GetClassName(obj);
        }        

        private static string MakeToString(string separation, object me, params string[] ignores)
        {
            Type thisType = me.GetType();

            StringBuilder sb = new StringBuilder(256);
            // Output is the short class name followed by Name=value pairs, each followed by
            // separation. For example: "Foo A=1 B=null ".
            sb.AppendFormat("{0}{1}", GetClsName(me), separation);

            PropertyInfo[] props = GetPropsPublic(thisType);
            foreach (PropertyInfo prop in props)
            {
                if (!prop.CanRead) 
                    continue;

                // Indexers are skipped, because GetValue without index arguments would throw for
                // them.
                if (prop.Name.Equals("Item") && prop.GetIndexParameters().Length > 0)
                    continue;

                if (SkipProperty(prop.Name, ignores))
                    continue;

                Object pvalue = prop.GetValue(me, null);

                // NULL 처리
                if (pvalue == null)
                {
                    pvalue = NULL;
                }
                else if (pvalue is DateTime)
                {
                    DateTime dt = (DateTime)pvalue;
                    pvalue = dt.ToString("yyMMdd HHmmss.fff");
                }
                else if (pvalue is System.Collections.ICollection)
                {
                    // Collections print only their Count.
                    pvalue = (pvalue as System.Collections.ICollection).Count;
                }
                else if (pvalue is System.String)
                {
                    // 큰 문자열은 카운트만 출력
                    string str = (pvalue as System.String);
                    int length = str.Length;

                    // Strings longer than 1024 characters print only their length.
                    if (length > 1024)
                    {
                        pvalue = length;
                    }
                }
                sb.AppendFormat("{0}={1}{2}", prop.Name, pvalue, separation);
            }           
            return sb.ToString();
        }

        /// <summary>
        /// Matching is case-sensitive. "*Id" matches names ending in "Id", "Tmp*" matches names
        /// starting with "Tmp", and anything else must match exactly. A lone "*" matches every
        /// name.
        /// </summary>
        internal static bool SkipProperty(string propName, string[] ignores)
        {
            foreach (string ignored in ignores)
            {
                bool startWithfilter = ignored.StartsWith("*");
                bool contains = startWithfilter && propName.EndsWith(ignored.Substring(1));

                if (contains) return true;

                bool endWithfilter = ignored.EndsWith("*");
                contains = endWithfilter && propName.StartsWith(ignored.Substring(0, ignored.Length - 1));

                if (contains) return true;
                    
                if (propName.Equals(ignored)) 
                    return true;
            }
            return false;
        }

        public static string GetConstName(Type type, Object v)
        {
            foreach (FieldInfo field in type.GetFields())
            {
                // IsLiteral and not IsInitOnly selects public const fields. The first one whose
                // value equals v wins, and v must be the same boxed type: a long 1 does not match
                // an int const 1.
                if (field.IsLiteral && !field.IsInitOnly &&
                    field.GetRawConstantValue().Equals(v))
                {
                    return field.Name;
                }
            }
            return string.Empty;
        }

        public static object Invoke(object target, string methodName, params object[] args)
        {
            Type t = target.GetType();
            // Only public methods are found, and an overloaded name throws
            // AmbiguousMatchException.
            MethodInfo mi = t.GetMethod(methodName);
            Assert.NotNull(mi, "Not exist method:{0}", methodName);
            return mi.Invoke(target, args);
        }


    }
}
