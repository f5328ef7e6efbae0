// Stand-in for the Bing translator HTTP API (Translate, Detect, Speak): plain rules, no machine translation.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace Sites
{
    public sealed partial class SitesServer
    {
        // Translate marks the text with the target code: "[fr] text". Detect answers zh-CHS for text holding
        // CJK ideographs, el for Greek letters, else en. Speak answers a 440 Hz tone, 50 ms per character plus 200 ms.
        private static Reply Translator(Uri uri, NameValueCollection query)
        {
            // Here appId and from are never read; the real service refuses a request without valid
            // credentials.
            string text = query["text"] ?? "";
            switch (uri.AbsolutePath)
            {
                case "/v2/Http.svc/Translate":
                    return Serialized("[" + query["to"] + "] " + text);
                case "/v2/Http.svc/Detect":
                    if (text.Any(c => c >= '\u4e00' && c <= '\u9fff'))
                    {
                        return Serialized("zh-CHS");
                    }
                    return Serialized(text.Any(c => c >= '\u0370' && c <= '\u03ff') ? "el" : "en");
                case "/v2/Http.svc/Speak":
                    return new Reply(200, "audio/wav", Tone(400 * (text.Length + 4)));
            }
            return null;
        }

        private static Reply Serialized(string value)
        {
            MemoryStream stream = new MemoryStream();
            new DataContractSerializer(typeof(string)).WriteObject(stream, value);
            return new Reply(200, "application/xml; charset=utf-8", stream.ToArray());
        }

        // A PCM WAV: 16-bit mono at 8000 samples a second.
        private static byte[] Tone(int samples)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + samples * 2);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(8000);
            writer.Write(16000);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(samples * 2);
            for (int i = 0; i < samples; i++)
            {
                writer.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 8000)));
            }
            return stream.ToArray();
        }
    }
}
