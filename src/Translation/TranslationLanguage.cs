/*
 * Pairs a language code with its name; ToString yields the name wherever the object is shown as
 * text.
 */
namespace TXTReader.Translation
{
    public class TranslationLanguage
    {
        public TranslationLanguage(string code, string name)
        {
            Code = code;
            Name = name;
        }

        public string Code { get; private set; }

        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
