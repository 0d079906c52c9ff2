// Stand-ins for the serial barcode readers (devices). Code is the label in front of the
// laser; null or empty means nothing readable is there, and the reader's error answer comes back.
using System.IO;
using System.Text;

namespace ReaderStubs
{
    /// <summary>Keyence reader in line mode (CR): "LON" answers the label or "ERROR"; "LOFF" answers nothing.</summary>
    public class KeyenceStub : ReaderStub
    {
        public string Code { get; set; }

        protected override void Serve(Stream s)
        {
            var line = new StringBuilder();
            while (true)
            {
                char c = (char)Next(s);
                if (c != '\r') { line.Append(c); continue; }
                if (line.ToString() == "LON")
                    Send(s, Encoding.ASCII.GetBytes((string.IsNullOrEmpty(Code) ? "ERROR" : Code) + "\r"));
                line.Clear();
            }
        }
    }

    /// <summary>
    /// Toray reader: the read command 1B 50 00 FF 0D answers 'A', the label's length in two digits,
    /// the label, a check digit (the label's byte sum mod 10) and CR; with no label, the NAK
    /// 'R' 0x11 (2D decode error) and CR.
    /// </summary>
    public class TorayStub : ReaderStub
    {
        public string Code { get; set; }

        protected override void Serve(Stream s)
        {
            var cmd = new MemoryStream();
            while (true)
            {
                byte b = Next(s);
                if (b != 0x0D) { cmd.WriteByte(b); continue; }
                bool read = IsRead(cmd.ToArray());
                cmd.SetLength(0);
                if (!read) continue;
                if (string.IsNullOrEmpty(Code)) { Send(s, new byte[] { (byte)'R', 0x11, 0x0D }); continue; }
                int sum = 0;
                foreach (byte c in Encoding.ASCII.GetBytes(Code)) sum += c;
                Send(s, Encoding.ASCII.GetBytes(string.Format("A{0:D2}{1}{2}\r", Code.Length % 100, Code, sum % 10)));
            }
        }

        static bool IsRead(byte[] bs)
        {
            return bs.Length == 4 && bs[0] == 0x1B && bs[1] == 0x50 && bs[2] == 0 && bs[3] == 0xFF;
        }
    }
}
