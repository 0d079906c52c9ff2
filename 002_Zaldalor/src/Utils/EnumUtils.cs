using System;

namespace Zaldalor.Utils
{
    public static class EnumUtils
    {
        /// <summary>The enum value of type T named, or numbered, by v.</summary>
        public static object ObjV(Type T, string v)
        {
            return Enum.Parse(T, v, true);
        }
    }
}
