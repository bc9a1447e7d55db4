/*
 * Pairs a language code with its display text, so list controls show the text while callers read
 * Code.
 */
namespace Stalker_Mod_Manager
{
    internal class Language
    {
        private readonly string _code;
        private readonly string _text;

        public Language(string code, string text)
        {
            _code = code;
            _text = text;
        }

        public string Code
        {
            get { return _code; }
        }

        public override string ToString()
        {
            return _text;
        }
    }
}
