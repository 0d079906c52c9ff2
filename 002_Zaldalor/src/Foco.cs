using System;
using Zaldalor.Utils;

namespace Zaldalor
{
    public delegate void TAction();
    public delegate void TAction<T>(T arg);
    public delegate void TAction<T1, T2>(T1 arg1, T2 arg2);
    public delegate void TAction<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3);
    public delegate void TAction<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4);

    /// <summary>
    /// Serializable base of the project's value objects; ToString lists the public properties.
    /// </summary>
    [Serializable]
    public class Foco
    {
        /// <summary>The attribute type that marks an NSS model class.</summary>
        public static readonly Type T_NSS_MODEL = typeof(Zaldalor.SQL.NssModel);

        /// <summary>Sets every null public string property to an empty string.</summary>
        protected void ChgNullValue()
        {
            foreach (var p in GetType().GetProperties())
                if (p.PropertyType == typeof(string) && p.CanWrite && p.GetValue(this, null) == null) p.SetValue(this, string.Empty, null);
        }

        public override string ToString()
        {
            return AssemblyUtils.ToString(this);
        }
    }
}
