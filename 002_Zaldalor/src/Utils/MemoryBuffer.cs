/*
 * Wraps a MemoryStream as a byte buffer for building and parsing binary frames, with one cursor
 * that both writes and reads move. Appends write at the cursor, overwriting bytes already there
 * and extending the length once they pass the end. Reads take bytes from the cursor and throw
 * EndOfStreamException instead of returning short data. The Be and Le methods convert through
 * BitConverter and reverse the bytes whenever the host order differs from the one asked for. After
 * appending, the cursor sits at the end, so call ResetSeek or PosChange before reading back what
 * was built.
 */
using System;
using System.IO;
using System.Text;

namespace Zaldalor.Utils
{
    /// <summary>
    /// Byte buffer with one cursor. Every Append writes at the cursor (over bytes already there,
    /// growing the buffer past its end) and leaves the cursor after what it wrote; every Read
    /// starts at the cursor and moves it on. Be = big endian, Le = little endian.
    /// </summary>
    public class MemoryBuffer
    {
        private readonly MemoryStream ms;

        public MemoryBuffer() : this(256) { }

        public MemoryBuffer(int capacity)
        {
            // Math.Max turns a negative capacity into 0, which MemoryStream accepts, so the buffer
            // just starts empty and grows.
            ms = new MemoryStream(Math.Max(capacity, 0));
        }

        /// <summary>Holds the bytes given, with the cursor at the start.</summary>
        public MemoryBuffer(byte[] initial) : this(initial.Length)
        {
            ms.Write(initial, 0, initial.Length);
            // Writing left the cursor at the end; moving it back lets the first Read return the
            // first given byte.
            ms.Position = 0;
        }

        #region Append
        /// <summary>
        /// With params, Append(0x0A, 0x0B) writes those two bytes at the cursor.
        /// </summary>
        public void Append(params byte[] bs)
        {
            Append(bs, 0);
        }

        /// <summary>Appends src from offset to its end.</summary>
        public void Append(byte[] src, int offset)
        {
            // count is src.Length - offset, so an offset equal to src.Length appends nothing.
            Append(src, offset, src.Length - offset);
        }

        /// <summary>Appends count bytes of src from offset.</summary>
        public void Append(byte[] src, int offset, int count)
        {
            // MemoryStream.Write writes from Position and advances it; bytes after the written
            // range keep their values.
            ms.Write(src, offset, count);
        }

        /// <summary>Appends ONE byte, the low byte of v.</summary>
        public void Append(int v)
        {
            // Only the low 8 bits are kept, so 0x1234 appends 0x34 and -1 appends 0xFF.
            Append(new byte[] { (byte)v });
        }

        public void Append(MemoryBuffer mb)
        {
            // Copies all of mb whatever mb's cursor is, and ToArray leaves mb's cursor where it
            // was.
            Append(mb.ToBytes);
        }

        public void AppendAscii(string s)
        {
            // With Encoding.ASCII, characters outside ASCII are written as '?'.
            Append(Encoding.ASCII.GetBytes(s));
        }

        /// <summary>
        /// Appends s in exactly width bytes: cut when longer, padded with spaces when shorter, so
        /// ReadAscii(width, encoding).Trim() gives s back.
        /// </summary>
        public void AppendAscii(int width, string s, Encoding encoding)
        {
            // A null s counts as empty, which gives width spaces.
            byte[] bs = encoding.GetBytes(s ?? string.Empty);
            // The cut counts bytes, not characters: with width 5, "ABCDEFG" gives "ABCDE", and
            // "AB" gives "AB" plus 3 spaces from Fill.
            int n = Math.Min(bs.Length, width);
            Append(bs, 0, n);
            Fill(width - n, 0x20);
        }

        /// <summary>AppendAscii(width, s, Encoding.ASCII).</summary>
        public void AppendAscii(int width, string s)
        {
            AppendAscii(width, s, Encoding.ASCII);
        }

        /// <summary>Appends count bytes of value v.</summary>
        public void Fill(int count, byte v)
        {
            // Appends one byte per pass, each at the advancing cursor.
            for (int i = 0; i < count; i++) Append(v);
        }

        /// <summary>
        /// The short and ushort forms keep only the low 16 bits of the int, so
        /// AppendBeUshort(0x12345) writes 23 45.
        /// </summary>
        public void AppendBeShort(int v) { AppendBe(BitConverter.GetBytes((short)v)); }
        public void AppendBeUshort(int v) { AppendBe(BitConverter.GetBytes((ushort)v)); }
        public void AppendBeInt(int v) { AppendBe(BitConverter.GetBytes(v)); }
        public void AppendBeUint(uint v) { AppendBe(BitConverter.GetBytes(v)); }
        public void AppendBeLong(long v) { AppendBe(BitConverter.GetBytes(v)); }
        public void AppendBeFloat(float v) { AppendBe(BitConverter.GetBytes(v)); }
        public void AppendBeUlong(ulong v) { AppendBe(BitConverter.GetBytes(v)); }
        public void AppendBeDouble(double v) { AppendBe(BitConverter.GetBytes(v)); }
        public void AppendLeShort(int v) { AppendLe(BitConverter.GetBytes((short)v)); }
        public void AppendLeUshort(int v) { AppendLe(BitConverter.GetBytes((ushort)v)); }
        public void AppendLeInt(int v) { AppendLe(BitConverter.GetBytes(v)); }

        /// <summary>
        /// BitConverter gives bytes in host order, and reversing them on a little-endian host makes
        /// them big-endian. For example, AppendBeInt(0x01020304) writes 01 02 03 04, and
        /// AppendLeInt writes 04 03 02 01.
        /// </summary>
        private void AppendBe(byte[] host)
        {
            if (BitConverter.IsLittleEndian) Array.Reverse(host);
            Append(host);
        }

        private void AppendLe(byte[] host)
        {
            if (!BitConverter.IsLittleEndian) Array.Reverse(host);
            Append(host);
        }
        #endregion

        #region Cursor
        public int Pos
        {
            get { return (int)ms.Position; }
        }

        public void PosChange(int pos)
        {
            // A position past Length is allowed; the next Append then fills the gap with zeros,
            // and the next Read throws.
            ms.Position = pos;
        }

        public void PosShift(int delta)
        {
            ms.Position += delta;
        }

        public void ResetSeek()
        {
            ms.Position = 0;
        }
        #endregion

        #region Read
        public int Read1Byte()
        {
            int b = ms.ReadByte();
            // MemoryStream returns -1 at the end, and throwing here keeps -1 from passing as a
            // data byte.
            if (b < 0) throw new EndOfStreamException("MemoryBuffer end");
            return b;
        }

        public byte ReadByte()
        {
            return (byte)Read1Byte();
        }

        public byte[] ReadBytes(int n)
        {
            // The check comes first so that a short buffer throws instead of returning a partly
            // filled array; an n of 0 returns an empty array.
            if (n > Length - Pos) throw new EndOfStreamException("MemoryBuffer end");
            byte[] bs = new byte[n];
            ms.Read(bs, 0, n);
            return bs;
        }

        public byte[] ReadBytesRest()
        {
            // Returns everything from the cursor to the end, and an empty array when the cursor is
            // exactly at the end.
            return ReadBytes(Length - Pos);
        }

        public string ReadAscii(int n)
        {
            return ReadAscii(n, Encoding.ASCII);
        }

        public string ReadAscii(int n, Encoding encoding)
        {
            return encoding.GetString(ReadBytes(n));
        }

        public short ReadBeShort() { return BitConverter.ToInt16(ReadBe(2), 0); }
        public ushort ReadBeUshort() { return BitConverter.ToUInt16(ReadBe(2), 0); }
        public int ReadBeInt() { return BitConverter.ToInt32(ReadBe(4), 0); }
        public uint ReadBeUint() { return BitConverter.ToUInt32(ReadBe(4), 0); }
        public long ReadBeLong() { return BitConverter.ToInt64(ReadBe(8), 0); }
        public float ReadBeSingle() { return BitConverter.ToSingle(ReadBe(4), 0); }
        public ulong ReadBeUlong() { return BitConverter.ToUInt64(ReadBe(8), 0); }
        public double ReadBeDouble() { return BitConverter.ToDouble(ReadBe(8), 0); }
        public short ReadLeShort() { return BitConverter.ToInt16(ReadLe(2), 0); }
        public ushort ReadLeUshort() { return BitConverter.ToUInt16(ReadLe(2), 0); }
        public int ReadLeInt() { return BitConverter.ToInt32(ReadLe(4), 0); }

        /// <summary>
        /// Reverses big-endian input into host order for BitConverter; for example, ReadBeInt over
        /// 00 00 01 00 gives 256.
        /// </summary>
        private byte[] ReadBe(int n)
        {
            byte[] bs = ReadBytes(n);
            if (BitConverter.IsLittleEndian) Array.Reverse(bs);
            return bs;
        }

        private byte[] ReadLe(int n)
        {
            byte[] bs = ReadBytes(n);
            if (!BitConverter.IsLittleEndian) Array.Reverse(bs);
            return bs;
        }
        #endregion

        public int Length
        {
            get { return (int)ms.Length; }
        }

        public byte[] ToBytes
        {
            // A copy of every byte, whatever the cursor position.
            get { return ms.ToArray(); }
        }

        public string ToHex
        {
            // Gives "0A 1B 2C", with spaces between bytes and none at the end.
            get { return BitConverter.ToString(ms.ToArray()).Replace("-", " "); }
        }

        public string ToAscii
        {
            get { return Encoding.ASCII.GetString(ms.ToArray()); }
        }

        public override string ToString()
        {
            return ToHex;
        }
    }
}
