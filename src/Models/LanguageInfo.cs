namespace TelegramClient.Models
{
    /// <summary>
    /// One entry of SupportedLanguages. LanguageTag is what settings store and what the translator
    /// receives as its target; ToString is the text the language combo box shows and matches.
    /// </summary>
    public sealed class LanguageInfo
    {
        public LanguageInfo(string code, string region, string name, string nativeName, string flag)
        {
            Code = code;
            Name = name;
            NativeName = nativeName;
            Flag = flag;
            LanguageTag = string.IsNullOrEmpty(region) ? code : code + "-" + region;
        }

        public string Code { get; }

        public string Name { get; }

        public string NativeName { get; }

        public string Flag { get; }

        public string LanguageTag { get; }

        /// <summary>
        /// Carries the tag, so the two Chinese entries stay distinct in the combo box.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrEmpty(Flag)
                ? $"{Name} ({LanguageTag})"
                : $"{Flag} {Name} ({LanguageTag})";
        }
    }
}
