/*
 * A serializable exception that carries only a message.
 */
using System;

namespace Zaldalor.Utils
{
    [Serializable]
    public class AssertException : Exception
    {
        public AssertException(string message) : base(message) { }
    }
}
