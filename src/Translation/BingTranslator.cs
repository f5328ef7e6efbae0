/*
 * Static client for the Microsoft Translator HTTP API. Translate, Detect and Speak each build a
 * GET URL from the app id and the escaped text, send it asynchronously and hand a result object to
 * the callback. Each result carries a WebExceptionStatus: Success when the body was read,
 * otherwise the web status or UnknownError with the exception message. The callback gets the
 * result in both cases. Translation and detection read the body as a DataContract-serialized
 * string, while speech reads it as audio for an XNA SoundEffect. The language lists for
 * translation and speech are built lazily on first use and cached in static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Windows;
using Microsoft.Xna.Framework.Audio;

namespace TXTReader.Translation
{
    /// <summary>
    /// All members are static and the constructor is private, so no instances are made.
    /// </summary>
    public class BingTranslator
    {
        /// <summary>
        /// App id sent as the appId query parameter of every request.
        /// </summary>
        private static readonly string AppId = "YOUR_BING_APP_ID";
        /// <summary>
        /// Format templates: {0} is the app id, {1} the escaped text, and {2} the target language
        /// for Translate or the spoken language for Speak.
        /// </summary>
        private static readonly string URL_TRANSLATE = "http://api.microsofttranslator.com/v2/Http.svc/Translate?appId={0}&text={1}&to={2}";
        private static readonly string URL_DETECT = "http://api.microsofttranslator.com/v2/Http.svc/Detect?appId={0}&text={1}";
        private static readonly string URL_SPEAK = "http://api.microsofttranslator.com/v2/Http.svc/Speak?appId={0}&text={1}&language={2}";

        /// <summary>
        /// Filled by InitializeTranlationLanguages on first use and then shared by every caller.
        /// </summary>
        private static List<TranslationLanguage> translationLanguages = null;
        /// <summary>
        /// Lower-case codes accepted for speech, filled by InitializeSpeakingLanguages on first
        /// use.
        /// </summary>
        private static List<String> speakLanguageCodes = null;

        private BingTranslator()
        {
        }

        /// <summary>
        /// Returns the cached list itself, so a caller that changes it changes it for all later
        /// lookups.
        /// </summary>
        public static List<TranslationLanguage> GetAllTranslationLanguages()
        {
            if (translationLanguages == null)
            {
                InitializeTranlationLanguages();
            }
            return translationLanguages;
        }

        /// <summary>
        /// Codes keep their mixed case, for example "zh-CHS", which matters because
        /// GetTranslationLanguageByCode compares exactly.
        /// </summary>
        private static void InitializeTranlationLanguages()
        {
            if (translationLanguages == null)
            {
                translationLanguages = new List<TranslationLanguage>();
                translationLanguages.Add(new TranslationLanguage("ar", "Arabic"));
                translationLanguages.Add(new TranslationLanguage("bg", "Bulgarian"));
                translationLanguages.Add(new TranslationLanguage("ca", "Catalan"));
                translationLanguages.Add(new TranslationLanguage("zh-CHS", "Chinese Simplified"));
                translationLanguages.Add(new TranslationLanguage("zh-CHT", "Chinese Traditional"));
                translationLanguages.Add(new TranslationLanguage("cs", "Czech"));
                translationLanguages.Add(new TranslationLanguage("da", "Danish"));
                translationLanguages.Add(new TranslationLanguage("nl", "Dutch"));
                translationLanguages.Add(new TranslationLanguage("en", "English"));
                translationLanguages.Add(new TranslationLanguage("et", "Estonian"));
                translationLanguages.Add(new TranslationLanguage("fi", "Finnish"));
                translationLanguages.Add(new TranslationLanguage("fr", "French"));
                translationLanguages.Add(new TranslationLanguage("de", "German"));
                translationLanguages.Add(new TranslationLanguage("el", "Greek"));
                translationLanguages.Add(new TranslationLanguage("ht", "Haitian Creole"));
                translationLanguages.Add(new TranslationLanguage("he", "Hebrew"));
                translationLanguages.Add(new TranslationLanguage("hi", "Hindi"));
                translationLanguages.Add(new TranslationLanguage("hu", "Hungarian"));
                translationLanguages.Add(new TranslationLanguage("id", "Indonesian"));
                translationLanguages.Add(new TranslationLanguage("it", "Italian"));
                translationLanguages.Add(new TranslationLanguage("ja", "Japanese"));
                translationLanguages.Add(new TranslationLanguage("ko", "Korean"));
                translationLanguages.Add(new TranslationLanguage("lv", "Latvian"));
                translationLanguages.Add(new TranslationLanguage("lt", "Lithuanian"));
                translationLanguages.Add(new TranslationLanguage("no", "Norwegian"));
                translationLanguages.Add(new TranslationLanguage("pl", "Polish"));
                translationLanguages.Add(new TranslationLanguage("pt", "Portuguese"));
                translationLanguages.Add(new TranslationLanguage("ro", "Romanian"));
                translationLanguages.Add(new TranslationLanguage("ru", "Russian"));
                translationLanguages.Add(new TranslationLanguage("sk", "Slovak")); // 斯洛伐克
                translationLanguages.Add(new TranslationLanguage("sl", "Slovenian")); // 斯洛文尼亚
                translationLanguages.Add(new TranslationLanguage("es", "Spanish"));
                translationLanguages.Add(new TranslationLanguage("sv", "Swedish"));
                translationLanguages.Add(new TranslationLanguage("th", "Thai"));
                translationLanguages.Add(new TranslationLanguage("tr", "Turkish"));
                translationLanguages.Add(new TranslationLanguage("uk", "Ukrainian"));
                translationLanguages.Add(new TranslationLanguage("vi", "Vietnamese"));
            }
        }

        /// <summary>
        /// Uses an exact, case-sensitive match on Code, so "zh-CHS" is found but "zh-chs" is not.
        /// Null, empty and unknown codes give null.
        /// </summary>
        public static TranslationLanguage GetTranslationLanguageByCode(string code)
        {
            if(string.IsNullOrEmpty(code))
            {
                return null;
            }
            if (translationLanguages == null)
            {
                InitializeTranlationLanguages();
            }
            foreach (TranslationLanguage lang in translationLanguages)
            {
                if (lang.Code.Equals(code))
                {
                    return lang;
                }
            }
            return null;
        }

        /// <summary>
        /// The code is lower-cased before the lookup, so "en-US" matches "en-us"; null or empty
        /// gives false.
        /// </summary>
        public static bool IsSupportedSpeakingLanguage(string code)    
        {
            if (string.IsNullOrEmpty(code))
            {
                return false;
            }
            if (speakLanguageCodes == null)
            {
                InitializeSpeakingLanguages();
            }
            return (speakLanguageCodes.Contains(code.ToLower()));
        }

        /// <summary>
        /// Holds bare language codes and regional variants, all lower case to match the lowered
        /// input.
        /// </summary>
        private static void InitializeSpeakingLanguages()
        {
            if (speakLanguageCodes == null)
            {
                speakLanguageCodes = new List<string>();
                speakLanguageCodes.Add("ca");
                speakLanguageCodes.Add("ca-es");
                speakLanguageCodes.Add("da");
                speakLanguageCodes.Add("da-dk");
                speakLanguageCodes.Add("de");
                speakLanguageCodes.Add("de-de");
                speakLanguageCodes.Add("en");
                speakLanguageCodes.Add("en-au");
                speakLanguageCodes.Add("en-ca");
                speakLanguageCodes.Add("en-gb");
                speakLanguageCodes.Add("en-in");
                speakLanguageCodes.Add("en-us");
                speakLanguageCodes.Add("es");
                speakLanguageCodes.Add("es-es");
                speakLanguageCodes.Add("es-mx");
                speakLanguageCodes.Add("fi");
                speakLanguageCodes.Add("fi-fi");
                speakLanguageCodes.Add("fr");
                speakLanguageCodes.Add("fr-ca");
                speakLanguageCodes.Add("fr-fr");
                speakLanguageCodes.Add("it");
                speakLanguageCodes.Add("it-it");
                speakLanguageCodes.Add("ja");
                speakLanguageCodes.Add("ja-jp");
                speakLanguageCodes.Add("ko");
                speakLanguageCodes.Add("ko-kr");
                speakLanguageCodes.Add("nb-no");
                speakLanguageCodes.Add("nl");
                speakLanguageCodes.Add("nl-nl");
                speakLanguageCodes.Add("no"); // 挪威
                speakLanguageCodes.Add("pl");
                speakLanguageCodes.Add("pl-pl");
                speakLanguageCodes.Add("pt");
                speakLanguageCodes.Add("pt-br");
                speakLanguageCodes.Add("pt-pt");
                speakLanguageCodes.Add("ru");
                speakLanguageCodes.Add("ru-ru");
                speakLanguageCodes.Add("sv"); // 瑞典
                speakLanguageCodes.Add("sv-se"); // 瑞典
                speakLanguageCodes.Add("zh-chs");
                speakLanguageCodes.Add("zh-cht");
                speakLanguageCodes.Add("zh-cn");
                speakLanguageCodes.Add("zh-hk");
                speakLanguageCodes.Add("zh-tw");
            }
        }

        /// <summary>
        /// The callback runs on the thread that completes the request, which need not be the UI
        /// thread, so UI updates made from it have to be dispatched.
        /// </summary>
        public static void Translate(string sourceText, string targetLanguageCode, Action<BingTranslateResult> callback)
        {
            // Escaping keeps spaces, ampersands and other reserved characters in the text from
            // breaking the query; a null text formats as an empty parameter.
            string text = sourceText == null ? null : Uri.EscapeDataString(sourceText);

            string url = string.Format(URL_TRANSLATE, AppId, text, targetLanguageCode);

            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);

            // The request is passed as the async state and read back from AsyncState in the
            // callback.
            request.BeginGetResponse(r =>
            {
                BingTranslateResult result = new BingTranslateResult();
                HttpWebResponse response = null;
                try
                {
                    HttpWebRequest req = (HttpWebRequest)r.AsyncState;
                    // EndGetResponse throws WebException for failed requests and error status
                    // codes, which the catch below turns into the result's Status and Message.
                    response = (HttpWebResponse)req.EndGetResponse(r);

                    using (Stream s = response.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(s))
                        {
                            DataContractSerializer dc = new DataContractSerializer(typeof(string));
                            // The body is a serialized string element, so DataContractSerializer
                            // unwraps it to the plain translated text.
                            var translatedText = (string)dc.ReadObject(s);
                            result.Translation = translatedText;
                            // Code is set to the requested target language, not read from the
                            // response.
                            result.Code = targetLanguageCode;
                            result.Status = WebExceptionStatus.Success;
                        }
                    }
                } 
                catch (WebException ex)
                {
                    result.Status = ex.Status;
                    result.Message = ex.Message;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a body that does not deserialize, is reported as
                    // UnknownError.
                    result.Status = WebExceptionStatus.UnknownError;
                    result.Message = ex.Message;
                }
                finally
                {
                    // The response is closed whether or not reading succeeded.
                    if (response != null)
                    {
                        response.Close();
                        response = null;
                    }
                }
                // The callback is invoked after cleanup on success and on failure alike; a null
                // callback discards the result.
                if (callback != null)
                {
                    callback(result);
                }
            }, request);
        }

        /// <summary>
        /// Follows the same request flow as Translate, but the body is deserialized into the
        /// detected language code.
        /// </summary>
        public static void Detect(string sourceText, Action<BingDetectResult> callback)
        {
            string text = sourceText == null ? null : Uri.EscapeDataString(sourceText);

            string url = string.Format(URL_DETECT, AppId, text);

            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);

            request.BeginGetResponse(r =>
            {
                BingDetectResult result = new BingDetectResult();
                HttpWebResponse response = null;
                try
                {
                    HttpWebRequest req = (HttpWebRequest)r.AsyncState;
                    response = (HttpWebResponse)req.EndGetResponse(r);

                    using (Stream s = response.GetResponseStream())
                    {
                        DataContractSerializer dc = new DataContractSerializer(typeof(string));
                        var langCode = (string)dc.ReadObject(s);
                        result.Code = langCode;
                        result.Status = WebExceptionStatus.Success;
                    }
                }
                catch (WebException ex)
                {
                    result.Status = ex.Status;
                    result.Message = ex.Message;
                }
                catch (Exception ex)
                {
                    result.Status = WebExceptionStatus.UnknownError;
                    result.Message = ex.Message;
                }
                finally
                {
                    if (response != null)
                    {
                        response.Close();
                        response = null;
                    }
                }
                if (callback != null)
                {
                    callback(result);
                }
            }, request);
        }

        /// <summary>
        /// Follows the same request flow as Translate, with sourceLanguageCode naming the language
        /// to speak in. The result holds a non-looping SoundEffectInstance that the caller still
        /// has to play.
        /// </summary>
        public static void Speak(string sourceText, string sourceLanguageCode, Action<BingSpeakResult> callback)
        {
            string text = sourceText == null ? null : Uri.EscapeDataString(sourceText);

            string url = string.Format(URL_SPEAK, AppId, text, sourceLanguageCode);

            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);

            request.BeginGetResponse(r =>
            {
                BingSpeakResult result = new BingSpeakResult();
                HttpWebResponse response = null;
                try
                {
                    HttpWebRequest req = (HttpWebRequest)r.AsyncState;
                    response = (HttpWebResponse)req.EndGetResponse(r);

                    using (Stream s = response.GetResponseStream())
                    {
                        // SoundEffect.FromStream reads the body as wave audio; a body it cannot
                        // read lands in the generic catch as UnknownError.
                        SoundEffect sound = SoundEffect.FromStream(s);
                        SoundEffectInstance instance = sound.CreateInstance();
                        instance.IsLooped = false;
                        result.SpeakingAudio = instance;

                        result.Status = WebExceptionStatus.Success;
                    }
                }
                catch (WebException ex)
                {
                    result.Status = ex.Status;
                    result.Message = ex.Message;
                }
                catch (Exception ex)
                {
                    result.Status = WebExceptionStatus.UnknownError;
                    result.Message = ex.Message;
                }
                finally
                {
                    if (response != null)
                    {
                        response.Close();
                        response = null;
                    }
                }
                if (callback != null)
                {
                    callback(result);
                }
            }, request);
        }
    }
}
