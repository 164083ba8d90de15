/*
 * Converts byte arrays to space-separated uppercase hex text for display, and parses such text
 * back to bytes. A Dump of an untruncated array parses back to the same bytes.
 */
using System;

namespace zenrelin.S7Simulator
{
    public static class S7Hex
    {
        public static string Dump(byte[] data, int maxBytes)
        {
            if (data == null) return string.Empty;
            // A maxBytes of zero or less means no limit. With 5 bytes and maxBytes 3, three bytes
            // are shown, followed by " …".
            int n = Math.Min(data.Length, maxBytes <= 0 ? data.Length : maxBytes);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < n; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(data[i].ToString("X2"));
            }
            if (n < data.Length) sb.Append(" …");
            return sb.ToString();
        }

        public static byte[] Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new byte[0];
            // Spaces, dashes, colons, tabs and line breaks are removed first, so "0A-FF" and "0a
            // ff" both give {0x0A, 0xFF}. Any other non-hex character makes Convert.ToByte throw
            // FormatException.
            var cleaned = text.Replace(" ", string.Empty).Replace("-", string.Empty).Replace(":", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty).Replace("\t", string.Empty);
            if (cleaned.Length % 2 != 0) throw new FormatException("十六进制字符数量必须为偶数");
            var data = new byte[cleaned.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = Convert.ToByte(cleaned.Substring(i * 2, 2), 16);
            return data;
        }
    }
}
