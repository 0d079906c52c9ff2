/*
 * Property attribute with no data; only its presence can be detected.
 */
using System;

namespace Zaldalor.SQL
{
    [Serializable]
    [AttributeUsage(AttributeTargets.Property)]
    public class NssNull : Attribute
    {
    }
}
