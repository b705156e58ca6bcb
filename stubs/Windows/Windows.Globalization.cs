// Stand-in for Windows.Globalization of the Windows Runtime: a language is its BCP-47 tag.
namespace Windows.Globalization
{
    public sealed partial class Language
    {
        public Language(string languageTag) { LanguageTag = languageTag; }

        public string LanguageTag { get; }
    }
}
