// Word memory of the stand-in devices in stubs/EipGpX8: data files by number and type code,
// each of Size words, zero at first, reading back what was written. Bytes are little-endian.
using System.Collections.Generic;

namespace Zaldalor.Stubs.EipGpX8
{
    public sealed class WordFiles
    {
        private readonly Dictionary<int, ushort[]> files = new Dictionary<int, ushort[]>();

        public int Size { get; private set; }

        public WordFiles(int size)
        {
            Size = size;
        }

        private ushort[] File(int file, int type)
        {
            ushort[] f;
            if (!files.TryGetValue(file << 8 | type, out f)) files[file << 8 | type] = f = new ushort[Size];
            return f;
        }

        public ushort this[int file, int type, int element]
        {
            get { lock (files) return File(file, type)[element]; }
            set { lock (files) File(file, type)[element] = value; }
        }

        /// <summary>Whether count words from element lie inside a file.</summary>
        public bool Holds(int element, int count)
        {
            return element >= 0 && count >= 0 && element + count <= Size;
        }

        public byte[] Read(int file, int type, int element, int count)
        {
            var bs = new byte[count * 2];
            lock (files)
            {
                var f = File(file, type);
                for (int i = 0; i < count; i++)
                {
                    bs[2 * i] = (byte)f[element + i];
                    bs[2 * i + 1] = (byte)(f[element + i] >> 8);
                }
            }
            return bs;
        }

        /// <summary>Writes count words from data[at]; only the bits set in mask change.</summary>
        public void Write(int file, int type, int element, byte[] data, int at, int count, int mask)
        {
            lock (files)
            {
                var f = File(file, type);
                for (int i = 0; i < count; i++)
                {
                    int v = data[at + 2 * i] | data[at + 2 * i + 1] << 8;
                    f[element + i] = (ushort)(f[element + i] & ~mask | v & mask);
                }
            }
        }
    }
}
