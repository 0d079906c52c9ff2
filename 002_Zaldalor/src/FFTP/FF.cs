/*
 * Abstract base holding shared transfer settings, all settable, with these defaults: port 7543,
 * timeout 10000, a 2097152-byte buffer, and the system default encoding for paths.
 */
namespace Zaldalor.FFTP {
    public abstract class FF {
        public FF() {
            Port = 7543;
            PathEncoding = System.Text.Encoding.Default;
            Timeout = 10 * 1000;
            BufferSize = 2 * 1024 * 1024;
        }

        public int Port { get; set; }
        public int Timeout { get; set; }
        public int BufferSize { get; set; }
        public System.Text.Encoding PathEncoding { get; set; }
    }
}
