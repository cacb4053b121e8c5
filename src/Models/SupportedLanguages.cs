/*
 * Holds a fixed, in-memory catalogue of LanguageInfo entries and answers lookups against it. The
 * catalogue is built once, when the class is first used: the literal list is grouped by
 * LanguageTag ignoring case, and only the first entry of each group is kept as the shared All
 * list. Get, GetByCode and GetByName each trim their input and return the first exact match on one
 * property, ignoring case, or null. Search does a case-insensitive substring match across four
 * properties and returns a new list. No method changes All, so the calls need no particular order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelegramClient.Models
{
    /// <summary>
    /// All is the only state here, and it is fixed after type initialization, so every member can
    /// be called from anywhere without setup.
    /// </summary>
    public static class SupportedLanguages
    {
        /// <summary>
        /// The initializer runs once and builds the list a single time. GroupBy yields groups in
        /// the order their keys first appear, and Select(First) keeps the earliest entry of each
        /// group, so All follows the literal's order with later repeats dropped. Some entries are
        /// written more than once with identical arguments ("ga", "mg", "su"); any that yield a
        /// matching LanguageTag collapse to one. To change an entry, edit its first occurrence,
        /// because a later one with the same tag is discarded. Entries with an empty last argument
        /// are kept like any other.
        /// </summary>
        public static IReadOnlyList<LanguageInfo> All { get; } = new List<LanguageInfo>
        {
            new LanguageInfo("af", "", "南非荷兰语", "Afrikaans", "🇿🇦"),
            new LanguageInfo("sq", "", "阿尔巴尼亚语", "Shqip", "🇦🇱"),
            new LanguageInfo("am", "", "阿姆哈拉语", "አማርኛ", "🇪🇹"),
            new LanguageInfo("ar", "", "阿拉伯语", "العربية", "🇸🇦"),
            new LanguageInfo("hy", "", "亚美尼亚语", "Հայերեն", "🇦🇲"),
            new LanguageInfo("az", "", "阿塞拜疆语", "Azərbaycan", "🇦🇿"),
            new LanguageInfo("eu", "", "巴斯克语", "Euskara", "🇪🇸"),
            new LanguageInfo("be", "", "白俄罗斯语", "Беларуская", "🇧🇾"),
            new LanguageInfo("bn", "", "孟加拉语", "বাংলা", "🇧🇩"),
            new LanguageInfo("bs", "", "波斯尼亚语", "Bosanski", "🇧🇦"),
            new LanguageInfo("bg", "", "保加利亚语", "Български", "🇧🇬"),
            new LanguageInfo("ca", "", "加泰罗尼亚语", "Català", "🇪🇸"),
            new LanguageInfo("zh", "CN", "简体中文", "简体中文", "🇨🇳"),
            new LanguageInfo("zh", "TW", "繁体中文", "繁體中文", "🇹🇼"),
            new LanguageInfo("co", "", "科西嘉语", "Corsu", "🇫🇷"),
            new LanguageInfo("hr", "", "克罗地亚语", "Hrvatski", "🇭🇷"),
            new LanguageInfo("cs", "", "捷克语", "Čeština", "🇨🇿"),
            new LanguageInfo("da", "", "丹麦语", "Dansk", "🇩🇰"),
            new LanguageInfo("nl", "", "荷兰语", "Nederlands", "🇳🇱"),
            new LanguageInfo("en", "", "英语", "English", "🇬🇧"),
            new LanguageInfo("eo", "", "世界语", "Esperanto", ""),
            new LanguageInfo("et", "", "爱沙尼亚语", "Eesti", "🇪🇪"),
            new LanguageInfo("fo", "", "法罗语", "Føroyskt", "🇫🇴"),
            new LanguageInfo("fj", "", "斐济语", "Fijian", "🇫🇯"),
            new LanguageInfo("fi", "", "芬兰语", "Suomi", "🇫🇮"),
            new LanguageInfo("fr", "", "法语", "Français", "🇫🇷"),
            new LanguageInfo("fy", "", "弗里西语", "Frysk", "🇳🇱"),
            new LanguageInfo("gl", "", "加利西亚语", "Galego", "🇪🇸"),
            new LanguageInfo("ka", "", "格鲁吉亚语", "ქართული", "🇬🇪"),
            new LanguageInfo("de", "", "德语", "Deutsch", "🇩🇪"),
            new LanguageInfo("el", "", "希腊语", "Ελληνικά", "🇬🇷"),
            new LanguageInfo("gu", "", "古吉拉特语", "ગુજરાતી", "🇮🇳"),
            new LanguageInfo("ht", "", "海地克里奥尔语", "Kreyòl Ayisyen", "🇭🇹"),
            new LanguageInfo("ha", "", "豪萨语", "Hausa", "🇳🇬"),
            new LanguageInfo("he", "", "希伯来语", "עברית", "🇮🇱"),
            new LanguageInfo("hi", "", "印地语", "हिन्दी", "🇮🇳"),
            new LanguageInfo("hu", "", "匈牙利语", "Magyar", "🇭🇺"),
            new LanguageInfo("is", "", "冰岛语", "Íslenska", "🇮🇸"),
            new LanguageInfo("ig", "", "伊博语", "Igbo", "🇳🇬"),
            new LanguageInfo("id", "", "印度尼西亚语", "Bahasa Indonesia", "🇮🇩"),
            new LanguageInfo("ga", "", "爱尔兰语", "Gaeilge", "🇮🇪"),
            new LanguageInfo("it", "", "意大利语", "Italiano", "🇮🇹"),
            new LanguageInfo("ja", "", "日语", "日本語", "🇯🇵"),
            new LanguageInfo("kn", "", "卡纳达语", "ಕನ್ನಡ", "🇮🇳"),
            new LanguageInfo("kk", "", "哈萨克语", "Қазақша", "🇰🇿"),
            new LanguageInfo("km", "", "高棉语", "ខ្មែរ", "🇰🇭"),
            new LanguageInfo("rw", "", "卢旺达语", "Kinyarwanda", "🇷🇼"),
            new LanguageInfo("ko", "", "韩语", "한국어", "🇰🇷"),
            new LanguageInfo("ku", "", "库尔德语", "Kurdî", "🇮🇶"),
            new LanguageInfo("ky", "", "吉尔吉斯语", "Кыргызча", "🇰🇬"),
            new LanguageInfo("lo", "", "老挝语", "ລາວ", "🇱🇦"),
            new LanguageInfo("lv", "", "拉脱维亚语", "Latviešu", "🇱🇻"),
            new LanguageInfo("lt", "", "立陶宛语", "Lietuvių", "🇱🇹"),
            new LanguageInfo("lb", "", "卢森堡语", "Lëtzebuergesch", "🇱🇺"),
            new LanguageInfo("mk", "", "马其顿语", "Македонски", "🇲🇰"),
            new LanguageInfo("mg", "", "马尔加什语", "Malagasy", "🇲🇬"),
            new LanguageInfo("ms", "", "马来语", "Bahasa Melayu", "🇲🇾"),
            new LanguageInfo("ml", "", "马拉雅拉姆语", "മലയാളം", "🇮🇳"),
            new LanguageInfo("mt", "", "马耳他语", "Malti", "🇲🇹"),
            new LanguageInfo("mi", "", "毛利语", "Māori", "🇳🇿"),
            new LanguageInfo("mr", "", "马拉地语", "मराठी", "🇮🇳"),
            new LanguageInfo("mn", "", "蒙古语", "Монгол", "🇲🇳"),
            new LanguageInfo("ne", "", "尼泊尔语", "नेपाली", "🇳🇵"),
            new LanguageInfo("no", "", "挪威语", "Norsk", "🇳🇴"),
            new LanguageInfo("or", "", "奥里亚语", "ଓଡ଼ିଆ", "🇮🇳"),
            new LanguageInfo("ps", "", "普什图语", "پښتو", "🇦🇫"),
            new LanguageInfo("fa", "", "波斯语", "فارسی", "🇮🇷"),
            new LanguageInfo("pl", "", "波兰语", "Polski", "🇵🇱"),
            new LanguageInfo("pt", "", "葡萄牙语", "Português", "🇵🇹"),
            new LanguageInfo("pa", "", "旁遮普语", "ਪੰਜਾਬੀ", "🇮🇳"),
            new LanguageInfo("ro", "", "罗马尼亚语", "Română", "🇷🇴"),
            new LanguageInfo("ru", "", "俄语", "Русский", "🇷🇺"),
            new LanguageInfo("sm", "", "萨摩亚语", "Samoan", "🇼🇸"),
            new LanguageInfo("gd", "", "苏格兰盖尔语", "Gàidhlig", "🏴"),
            new LanguageInfo("sr", "", "塞尔维亚语", "Српски", "🇷🇸"),
            new LanguageInfo("st", "", "塞索托语", "Sesotho", "🇱🇸"),
            new LanguageInfo("sn", "", "绍纳语", "Shona", "🇿🇼"),
            new LanguageInfo("sd", "", "信德语", "سنڌي", "🇵🇰"),
            new LanguageInfo("si", "", "僧伽罗语", "සිංහල", "🇱🇰"),
            new LanguageInfo("sk", "", "斯洛伐克语", "Slovenčina", "🇸🇰"),
            new LanguageInfo("sl", "", "斯洛文尼亚语", "Slovenščina", "🇸🇮"),
            new LanguageInfo("so", "", "索马里语", "Soomaali", "🇸🇴"),
            new LanguageInfo("es", "", "西班牙语", "Español", "🇪🇸"),
            new LanguageInfo("su", "", "巽他语", "Basa Sunda", "🇮🇩"),
            new LanguageInfo("sw", "", "斯瓦希里语", "Kiswahili", "🇹🇿"),
            new LanguageInfo("sv", "", "瑞典语", "Svenska", "🇸🇪"),
            new LanguageInfo("tg", "", "塔吉克语", "Тоҷикӣ", "🇹🇯"),
            new LanguageInfo("ta", "", "泰米尔语", "தமிழ்", "🇮🇳"),
            new LanguageInfo("tt", "", "鞑靼语", "Татарча", "🇷🇺"),
            new LanguageInfo("te", "", "泰卢固语", "తెలుగు", "🇮🇳"),
            new LanguageInfo("th", "", "泰语", "ไทย", "🇹🇭"),
            new LanguageInfo("tr", "", "土耳其语", "Türkçe", "🇹🇷"),
            new LanguageInfo("tk", "", "土库曼语", "Türkmençe", "🇹🇲"),
            new LanguageInfo("uk", "", "乌克兰语", "Українська", "🇺🇦"),
            new LanguageInfo("ur", "", "乌尔都语", "اردو", "🇵🇰"),
            new LanguageInfo("ug", "", "维吾尔语", "ئۇيغۇرچە", "🇨🇳"),
            new LanguageInfo("uz", "", "乌兹别克语", "Oʻzbekcha", "🇺🇿"),
            new LanguageInfo("vi", "", "越南语", "Tiếng Việt", "🇻🇳"),
            new LanguageInfo("cy", "", "威尔士语", "Cymraeg", "🏴"),
            new LanguageInfo("xh", "", "科萨语", "isiXhosa", "🇿🇦"),
            new LanguageInfo("yi", "", "意第绪语", "ייִדיש", "🇮🇱"),
            new LanguageInfo("yo", "", "约鲁巴语", "Yorùbá", "🇳🇬"),
            new LanguageInfo("zu", "", "祖鲁语", "isiZulu", "🇿🇦"),
            new LanguageInfo("an", "", "阿拉贡语", "Aragonés", "🇪🇸"),
            new LanguageInfo("as", "", "阿萨姆语", "অসমীয়া", "🇮🇳"),
            new LanguageInfo("av", "", "阿瓦尔语", "Авар", "🇷🇺"),
            new LanguageInfo("ae", "", "阿维斯陀语", "Avesta", ""),
            new LanguageInfo("ay", "", "艾马拉语", "Aymar", "🇧🇴"),
            new LanguageInfo("bm", "", "班巴拉语", "Bamanankan", "🇲🇱"),
            new LanguageInfo("ba", "", "巴什基尔语", "Башҡортса", "🇷🇺"),
            new LanguageInfo("bh", "", "比哈尔语", "भोजपुरी", "🇮🇳"),
            new LanguageInfo("bi", "", "比斯拉马语", "Bislama", "🇻🇺"),
            new LanguageInfo("br", "", "布列塔尼语", "Brezhoneg", "🇫🇷"),
            new LanguageInfo("ch", "", "查莫罗语", "Chamoru", "🇬🇺"),
            new LanguageInfo("ce", "", "车臣语", "Нохчийн", "🇷🇺"),
            new LanguageInfo("cv", "", "楚瓦什语", "Чӑвашла", "🇷🇺"),
            new LanguageInfo("cr", "", "克里语", "ᓀᐦᐃᔭᐍᐏᐣ", "🇨🇦"),
            new LanguageInfo("dv", "", "迪维希语", "ދިވެހި", "🇲🇻"),
            new LanguageInfo("dz", "", "宗卡语", "རྫོང་ཁ", "🇧🇹"),
            new LanguageInfo("ee", "", "埃维语", "Eʋegbe", "🇬🇭"),
            new LanguageInfo("ff", "", "富拉语", "Fulfulde", "🇸🇳"),
            new LanguageInfo("ga", "", "爱尔兰语", "Gaeilge", "🇮🇪"),
            new LanguageInfo("gn", "", "瓜拉尼语", "Guaraní", "🇵🇾"),
            new LanguageInfo("gv", "", "马恩岛语", "Gaelg", "🇮🇲"),
            new LanguageInfo("ia", "", "国际语", "Interlingua", ""),
            new LanguageInfo("io", "", "伊多语", "Ido", ""),
            new LanguageInfo("ik", "", "伊努皮克语", "Iñupiaq", "🇺🇸"),
            new LanguageInfo("jv", "", "爪哇语", "Basa Jawa", "🇮🇩"),
            new LanguageInfo("ki", "", "基库尤语", "Gĩkũyũ", "🇰🇪"),
            new LanguageInfo("kr", "", "卡努里语", "Kanuri", "🇳🇬"),
            new LanguageInfo("kv", "", "科米语", "Коми", "🇷🇺"),
            new LanguageInfo("kg", "", "刚果语", "Kikongo", "🇨🇩"),
            new LanguageInfo("kj", "", "宽亚玛语", "Kuanyama", "🇳🇦"),
            new LanguageInfo("la", "", "拉丁语", "Latina", "🇻🇦"),
            new LanguageInfo("li", "", "林堡语", "Limburgs", "🇳🇱"),
            new LanguageInfo("ln", "", "林加拉语", "Lingála", "🇨🇩"),
            new LanguageInfo("lu", "", "卢巴加丹加语", "Tshiluba", "🇨🇩"),
            new LanguageInfo("mg", "", "马尔加什语", "Malagasy", "🇲🇬"),
            new LanguageInfo("mh", "", "马绍尔语", "Kajin M̧ajeļ", "🇲🇭"),
            new LanguageInfo("na", "", "瑙鲁语", "Nauru", "🇳🇷"),
            new LanguageInfo("nv", "", "纳瓦霍语", "Diné bizaad", "🇺🇸"),
            new LanguageInfo("nd", "", "北恩德贝莱语", "isiNdebele", "🇿🇼"),
            new LanguageInfo("nr", "", "南恩德贝莱语", "isiNdebele", "🇿🇦"),
            new LanguageInfo("oc", "", "奥克语", "Occitan", "🇫🇷"),
            new LanguageInfo("oj", "", "奥吉布瓦语", "Ojibwe", "🇨🇦"),
            new LanguageInfo("om", "", "奥罗莫语", "Oromoo", "🇪🇹"),
            new LanguageInfo("os", "", "奥塞梯语", "Ирон", "🇷🇺"),
            new LanguageInfo("pi", "", "巴利语", "Pāli", ""),
            new LanguageInfo("qu", "", "克丘亚语", "Runa Simi", "🇵🇪"),
            new LanguageInfo("rm", "", "罗曼什语", "Rumantsch", "🇨🇭"),
            new LanguageInfo("rn", "", "基隆迪语", "Kirundi", "🇧🇮"),
            new LanguageInfo("sa", "", "梵语", "संस्कृतम्", "🇮🇳"),
            new LanguageInfo("sc", "", "撒丁语", "Sardu", "🇮🇹"),
            new LanguageInfo("se", "", "北萨米语", "Davvisámegiella", "🇳🇴"),
            new LanguageInfo("sg", "", "桑戈语", "Sängö", "🇨🇫"),
            new LanguageInfo("ss", "", "斯瓦蒂语", "SiSwati", "🇸🇿"),
            new LanguageInfo("su", "", "巽他语", "Basa Sunda", "🇮🇩"),
            new LanguageInfo("ti", "", "提格里尼亚语", "ትግርኛ", "🇪🇷"),
            new LanguageInfo("to", "", "汤加语", "Lea faka-Tonga", "🇹🇴"),
            new LanguageInfo("ts", "", "聪加语", "Tsonga", "🇿🇦"),
            new LanguageInfo("tw", "", "契维语", "Twi", "🇬🇭"),
            new LanguageInfo("ty", "", "塔希提语", "Reo Tahiti", "🇵🇫"),
            new LanguageInfo("ve", "", "文达语", "Tshivenda", "🇿🇦"),
            new LanguageInfo("vo", "", "沃拉普克语", "Volapük", ""),
            new LanguageInfo("wa", "", "瓦隆语", "Walon", "🇧🇪"),
            new LanguageInfo("wo", "", "沃洛夫语", "Wolof", "🇸🇳")
        }
        .GroupBy(x => x.LanguageTag, StringComparer.OrdinalIgnoreCase)
        .Select(x => x.First())
        .ToList();

        /// <summary>
        /// Matches the whole LanguageTag, not a prefix, so a partial tag returns null; use Search
        /// for partial input.
        /// </summary>
        public static LanguageInfo Get(string languageTag)
        {
            // Null, empty or whitespace-only input returns null at once, without scanning the
            // list.
            if (string.IsNullOrWhiteSpace(languageTag)) return null;
            // Only the argument is trimmed; stored tags are compared as they are. Because All
            // holds at most one entry per tag ignoring case, at most one entry can match here.
            return All.FirstOrDefault(x => string.Equals(x.LanguageTag, languageTag.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Code is not the grouping key, so several entries in All may share a Code; this returns
        /// the one that comes first in All's order.
        /// </summary>
        public static LanguageInfo GetByCode(string code)
        {
            // Same blank-input rule as Get: null, empty or whitespace returns null.
            if (string.IsNullOrWhiteSpace(code)) return null;
            // The input is trimmed and then compared ignoring case, so an input of "  EN " is
            // compared as "EN" and matches a stored Code of "en".
            return All.FirstOrDefault(x => string.Equals(x.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Requires the whole Name to match after trimming; a fragment of a name finds nothing here
        /// but can match through Search.
        /// </summary>
        public static LanguageInfo GetByName(string name)
        {
            // Blank input returns null rather than the first entry.
            if (string.IsNullOrWhiteSpace(name)) return null;
            // If more than one entry has the same Name ignoring case, the one earliest in All
            // wins.
            return All.FirstOrDefault(x => string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Unlike the lookups, this never returns null; it always returns a new list that the
        /// caller may change without affecting All.
        /// </summary>
        public static List<LanguageInfo> Search(string keyword)
        {
            // A blank keyword returns every entry instead of none, so clearing a filter yields the
            // full catalogue in All's order.
            if (string.IsNullOrWhiteSpace(keyword)) return All.ToList();
            // Trimming removes only outer whitespace, so a keyword such as "Bahasa Indonesia"
            // keeps its inner space and must match it.
            keyword = keyword.Trim();
            // An entry is included if any of Code, LanguageTag, Name or NativeName contains the
            // keyword anywhere, ignoring case. For example, "en" matches any entry whose Code is
            // "en" and also any entry whose native name merely contains those letters, so results
            // can be broad. Where visits each entry once, so no entry appears twice, and results
            // keep All's order.
            return All.Where(x =>
                x.Code.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                x.LanguageTag.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                x.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                x.NativeName.Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }
}
