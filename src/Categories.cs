using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using IniParser;
using IniParser.Parser;

namespace Api
{
    /// <summary>
    /// The settings categories: the advanced ones are the sections of settingslist.ini, each other
    /// one is a whole file of the product, edited as one setting.
    /// </summary>
    public static class Categories
    {
        private static readonly Dictionary<string, string> OtherFilePaths = new Dictionary<string, string>()
        {
            { "HTML5Client", Path.Combine(Product.WebRootPath, "software", "html5", "settings.js") },
            { "AppControlIni", Product.AppControlIniFilePath },
        };

        public static readonly IReadOnlyList<string> AdvancedCategories = new FileIniDataParser(new IniDataParser())
            .ReadFile(Setting.SettingsListIniPath, Encoding.UTF8).Sections.Select(section => section.SectionName).ToList();

        public static readonly IReadOnlyList<string> OtherCategories = OtherFilePaths.Keys.ToList();

        public static readonly IReadOnlyList<string> AllCategories = AdvancedCategories.Concat(OtherCategories).ToList();

        public static bool TryGetOtherFilePath(string category, out string filePath)
        {
            return OtherFilePaths.TryGetValue(category, out filePath);
        }
    }
}
