using System.Text;

namespace Zaldalor.Utils
{
    /// <summary>
    /// On .NET Core, code pages such as 949, 51949, 932 and 936 need CodePagesEncodingProvider
    /// registered before GetEncoding.
    /// </summary>
    public class CharsetUtils
    {
        public const int CODE_PAGE_KOREAN = 949;
        public const int CODE_PAGE_EUC_KR = 51949;
        public const int CODE_PAGE_ISO_8859_1 = 28591;
        public const int CODE_PAGE_UTF8 = 65001;
        public const int CODE_PAGE_UTF16 = 1200;
        public const int CODE_PAGE_SHIFT_JIS = 932;
        public const int CODE_PAGE_CHINESE_1 = 936;

        ///<summary>ENCODE STRING TO BYTE[] ASCII (ONE BYTE)</summary>
        public static byte[] Change(string s)
        {
            // Encoding.ASCII turns non-ASCII characters into '?'.
            return Change(s, Encoding.ASCII);
        }
        ///<summary>ENCODE STRING TO BYTE[] BY USER SPECIFIC</summary>
        public static byte[] Change(string s, Encoding e)
        {
            return e.GetBytes(s);
        }
        ///<summary>ENCODE STRING TO BYTE[] USING CODE PAGE</summary>
        public static byte[] Change(string s, int codepage)
        {
            return Change(s, Encoding.GetEncoding(codepage));
        }

        public static string Change(byte[] bs)
        {
            return Change(bs, Encoding.ASCII);
        }
        public static string Change(byte[] bs, Encoding e)
        {
            // Every decode turns NUL characters into spaces, so no '\0' is returned.
            return e.GetString(bs).Replace('\0', ' ');
        }

        public static string Change(byte[] bs, int codepage)
        {
            return Change(bs, Encoding.GetEncoding(codepage));
        }
    }

    /// <summary>The extension forms of CharsetUtils.Change (ASCII), as the MC ASCII driver calls them.</summary>
    public static class CharsetExtensions
    {
        public static byte[] Change(this string s)
        {
            return CharsetUtils.Change(s);
        }

        public static string Change(this byte[] bs)
        {
            return CharsetUtils.Change(bs);
        }
    }
}
