/*
 * Result holders for the Bing translator calls: each starts with Status UnknownError until set and
 * carries a message plus its payload, which is a translation with code, a detected code, or audio
 * to play.
 */
using System.Net;
using Microsoft.Xna.Framework.Audio;

namespace TXTReader.Translation
{
    public class BingResult
    {
        public BingResult()
        {
            Status = WebExceptionStatus.UnknownError;
        }

        public WebExceptionStatus Status { get; set; }
        public string Message { get; set; }
    }

    public class BingTranslateResult : BingResult
    {
        public string Translation { get; set; }
        public string Code { get; set; }
    }

    public class BingDetectResult : BingResult
    {
        public string Code { get; set; }
    }

    public class BingSpeakResult : BingResult
    {
        public SoundEffectInstance SpeakingAudio { get; set; }
    }
}
