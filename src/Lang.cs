using System;
using System.IO;
using System.Text;
using IniParser;
using IniParser.Model;
using log4net;

namespace Api
{
    /// <summary>
    /// The English translations, read once from English.ini beside Api.dll
    /// </summary>
    public static class Lang
    {
        private static readonly ILog log = LogManager.GetLogger("Lang");
        private static readonly string FilePath = Path.Combine(Product.ProductPath, "English.ini");
        private static readonly IniData Translations = Load();

        private static IniData Load()
        {
            try
            {
                return new FileIniDataParser().ReadFile(FilePath, Encoding.UTF8);
            }
            catch (Exception e)
            {
                log.Error("An error occured while reading translations from " + FilePath, e);
                return new IniData();
            }
        }

        /// <summary>
        /// Gives the translation of <paramref name="key"/>, or the key itself where there is none
        /// </summary>
        public static string Translate(string section, string key)
        {
            return Translations[section]?[key] ?? key;
        }
    }
}
