/*
 * Checks the encoding helpers on byte arrays built in memory from one mixed Chinese and English
 * sample string. Each assertion encodes the sample with a .NET encoding, sometimes prefixed by
 * that encoding's preamble, and compares the name, bytes or text the helpers return. The helpers
 * cover guessing an encoding name, stripping a byte-order mark, and decoding GBK or UTF-16. Gbk
 * produces code page 936 bytes, which carry no preamble, so those cases must be recognised from
 * the byte patterns alone.
 */
using System.Text;
using TXTReader.Reader;
using Xunit;

namespace TXTReader.Tests
{
    public class EncodingTests
    {
        private const string Text = "\u6843\u82b1\u6e90\u8bb0 Peach Blossom Spring, \u664b\u592a\u5143\u4e2d\uff0c\u6b66\u9675\u4eba\u6355\u9c7c\u4e3a\u4e1a\u3002";

        [Fact]
        public void EncodingIsDetectedFromTheBytes()
        {
            Assert.Equal("utf-8", FileHelper.DetectEncodingName(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(Text)).ToArray()));
            Assert.Equal("utf-16le", FileHelper.DetectEncodingName(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(Text)).ToArray()));
            Assert.Equal("utf-16be", FileHelper.DetectEncodingName(Encoding.BigEndianUnicode.GetPreamble().Concat(Encoding.BigEndianUnicode.GetBytes(Text)).ToArray()));
            Assert.Equal("ascii", FileHelper.DetectEncodingName(Encoding.ASCII.GetBytes("Plain text.")));
            // Three copies of the sample in code page 936 with no byte-order mark must still be
            // named gb2312.
            Assert.Equal("gb2312", FileHelper.DetectEncodingName(Gbk(Text + Text + Text)));
            // Skip(1) drops the first byte, so the data starts partway through a double-byte
            // character and ends in CRLF; detection must still answer gb2312.
            Assert.Equal("gb2312", FileHelper.DetectEncodingName(Gbk("\u79cb\u5929\u5230\u4e86\uff0c\u679c\u56ed\u91cc\u7684\u82f9\u679c\u7ea2\u4e86\u3002\r\n").Skip(1).ToArray()));
            // UTF-8 without its preamble gets no name at all, so a caller cannot rely on a
            // non-null result.
            Assert.Null(FileHelper.DetectEncodingName(Encoding.UTF8.GetBytes(Text + Text + Text)));
        }

        [Fact]
        public void ByteOrderMarkIsRemoved()
        {
            byte[] text = Encoding.UTF8.GetBytes(Text);
            // Removing the three-byte UTF-8 preamble must leave exactly the encoded text.
            Assert.Equal(text, FileHelper.FilterByteOrderMark(Encoding.UTF8.GetPreamble().Concat(text).ToArray()));
            Assert.Equal(Encoding.Unicode.GetBytes(Text), FileHelper.FilterByteOrderMark(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(Text)).ToArray()));
            // Input with no byte-order mark must come back with the same bytes.
            Assert.Equal(text, FileHelper.FilterByteOrderMark(text));
        }

        [Fact]
        public void GbkAndUtf16AreConvertedToText()
        {
            Assert.True(GBKEncoder.isGBK("gbk"));
            Assert.False(GBKEncoder.isGBK(null));
            Assert.Equal(Text, GBKEncoder.Read(Gbk(Text)));
            // The name is given in upper case with a trailing space, and the returned encoding
            // must still decode little-endian UTF-16.
            Assert.Equal(Text, FileHelper.StrToEncoding("UTF-16LE ").GetString(Encoding.Unicode.GetBytes(Text)));
        }

        private static byte[] Gbk(string text)
        {
            // Code page 936 is not available on .NET Core until this provider is registered, and
            // GetEncoding(936) throws without it.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(936).GetBytes(text);
        }
    }
}
