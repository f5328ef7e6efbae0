using System.Net;
using Microsoft.Xna.Framework.Audio;

namespace TXTReader.Translation
{
    public class BingTranslateResult
    {
        public BingTranslateResult()
        {
            Status = WebExceptionStatus.UnknownError;
        }

        public string Translation { get; set; }
        public string Code { get; set; }
        public WebExceptionStatus Status { get; set; }
        public string Message { get; set; }
    }

    public class BingDetectResult
    {
        public BingDetectResult()
        {
            Status = WebExceptionStatus.UnknownError;
        }

        public string Code { get; set; }
        public WebExceptionStatus Status { get; set; }
        public string Message { get; set; }
    }

    public class BingSpeakResult
    {
        public BingSpeakResult()
        {
            Status = WebExceptionStatus.UnknownError;
        }

        public SoundEffectInstance SpeakingAudio { get; set; }
        public WebExceptionStatus Status { get; set; }
        public string Message { get; set; }
    }
}
