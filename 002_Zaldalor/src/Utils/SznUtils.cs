/*
 * Binary serialization helpers built on BinaryFormatter and an in-memory stream. Serialize checks
 * for [Serializable] on the object's runtime type through Assert before writing. Deserialize reads
 * one object graph back from a byte array and returns it as object, to be cast by the caller.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;


namespace Zaldalor.Utils
{
    public class SznUtils
    {
        public static bool IsSerializable(object obj)
        {
            // Checks only the top-level runtime type; a null obj throws NullReferenceException.
            return Attribute.IsDefined(obj.GetType(), typeof(System.SerializableAttribute));
        }

        public static byte[] Serialize(object objSz)
        {
            Assert.IsTrue(IsSerializable(objSz), "{0} is not Serializable object, add attribute [Serializable]", objSz);
                
            BinaryFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();

            bf.Serialize(ms, objSz);

            // ToArray returns all written bytes whatever the stream position.
            return ms.ToArray();
        }

        public static object Deserialize(byte[] bs)
        {
            BinaryFormatter bf = new BinaryFormatter();

            MemoryStream ms = new MemoryStream(bs);

            return bf.Deserialize(ms);
        }
    }
}
