/*
 * Round-trips a value of T through BinaryFormatter and an in-memory stream, turning it into a byte
 * array and back.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Zaldalor.Utils {
    [Obsolete("Use SznUtils Class")]
	public class SerializeUtils<T> {
        public static byte[] SerializeObject(T o) {
            BinaryFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            bf.Serialize(ms, o);
            return ms.ToArray();
        }
        public static T DeserializeObject(byte[] bs) {
            BinaryFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream(bs);
            // The cast throws when the bytes hold a different type.
            return (T)bf.Deserialize(ms);
        }
    }
}
