/*
 * Detects and decodes GBK text. The static constructor registers the code-pages provider and
 * fetches code page 936 once. IsGBKText first rejects any sample that is valid UTF-8, then checks
 * GBK byte pairs from offset 0 or offset 1. isGBK matches charset names, and Read decodes a whole
 * byte array.
 */
using System.Text;

namespace TXTReader.Reader
{
    /// <summary>
    /// GBK (code page 936) text, as many Chinese books are stored.
    /// </summary>
    public static class GBKEncoder
    {
        private static readonly Encoding gbk;

        static GBKEncoder()
        {
            // Registration must come before GetEncoding(936), which otherwise cannot find the code
            // page.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            gbk = Encoding.GetEncoding(936);
        }

        // the sample may start or end in the middle of a character
        public static bool IsGBKText(byte[] sample)
        {
            // Pure ASCII also passes as UTF-8, so an all-ASCII sample gives false.
            if (IsUTF8Text(sample))
            {
                return false;
            }
            // Offset 1 covers a sample that begins with the trail byte of a character cut in two.
            return IsGBKText(sample, 0) || IsGBKText(sample, 1);
        }

        private static bool IsGBKText(byte[] sample, int start)
        {
            int i = start;
            while (i < sample.Length)
            {
                if (sample[i] < 0x80)
                {
                    i++;
                }
                else if (sample[i] >= 0x81 && sample[i] <= 0xFE && i + 1 < sample.Length
                    && sample[i + 1] >= 0x40 && sample[i + 1] <= 0xFE && sample[i + 1] != 0x7F)
                {
                    // A two-byte character has a lead byte of 0x81–0xFE and a trail byte of
                    // 0x40–0xFE, excluding 0x7F.
                    i += 2;
                }
                else if (i == sample.Length - 1)
                {
                    // A lone lead byte in the last position is taken as a character cut off by the
                    // sample's end.
                    i++;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsUTF8Text(byte[] sample)
        {
            int i = 0;
            // Continuation bytes at the start belong to a character cut off before the sample, so
            // they are skipped.
            while (i < sample.Length && (sample[i] & 0xC0) == 0x80)
            {
                i++;
            }
            while (i < sample.Length)
            {
                byte b = sample[i++];
                // This counts the continuation bytes that the lead byte announces. For example,
                // 0xE4 gives 2, and a stray 0x80–0xBF gives -1.
                int following = b < 0x80 ? 0 : b >= 0xF0 ? 3 : b >= 0xE0 ? 2 : b >= 0xC0 ? 1 : -1;
                if (following < 0)
                {
                    return false;
                }
                // The loop ends at the sample's end, so a final character cut short still passes.
                for (; following > 0 && i < sample.Length; following--, i++)
                {
                    if ((sample[i] & 0xC0) != 0x80)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public static bool isGBK(string encodingName)
        {
            // The names are compared exactly, so only lowercase spellings match.
            return encodingName == "gb2312" || encodingName == "gbk" || encodingName == "gb18030"
                || encodingName == "x-gbk" || encodingName == "cp936" || encodingName == "windows-936";
        }

        public static string Read(byte[] bytes)
        {
            return gbk.GetString(bytes, 0, bytes.Length);
        }
    }
}
