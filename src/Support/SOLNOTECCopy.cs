/*
 * Converts between strings and byte arrays at one char per byte, and expands backslash-x hex
 * escapes into single characters.
 */
using System.Text;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECCopy
    {
        public static string BytesToString(byte[] data)
        {
            if (data == null)
                return string.Empty;
            char[] chars = new char[data.Length];
            for (int i = 0; i < data.Length; i++)
                chars[i] = (char)data[i];
            return new string(chars);
        }
        public static byte[] StringToBytes(string data)
        {
            if (data == null)
                return new byte[0];
            byte[] bytes = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
                bytes[i] = (byte)data[i];
            return bytes;
        }
        /// <summary>
        /// Replaces a backslash, 'x' and two hex digits with the char of that code, so "\x0D"
        /// becomes char 13. The length check requires both digits to be present; a bad digit, as in
        /// "\xZ1", leaves the backslash copied as ordinary text.
        /// </summary>
        public static string ToBinaryString(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;
            StringBuilder sb = new StringBuilder(input.Length);
            for (int i = 0; i < input.Length;)
            {
                if (input[i] == '\\' && i + 3 < input.Length && input[i + 1] == 'x')
                {
                    int hi = hexValue(input[i + 2]);
                    int lo = hexValue(input[i + 3]);
                    if (hi >= 0 && lo >= 0)
                    {
                        sb.Append((char)((hi << 4) | lo));
                        i += 4;
                        continue;
                    }
                }
                sb.Append(input[i]);
                i++;
            }
            return sb.ToString();
        }
        private static int hexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
    }
}
