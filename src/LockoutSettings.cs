/*
 * Loads lockout.ini from the user desktop files folder as UTF-16 into data that starts with an
 * empty Lockout section, so that section exists even when the file does not. Save writes all of
 * Values back in UTF-16. Instances come from Load, because constructing one directly leaves Values
 * null.
 */
using System.IO;
using System.Text;
using IniParser;
using IniParser.Model;

namespace Api
{
    /// <summary>
    /// The account lockout settings file (lockout.ini, UTF-16), read over default data that holds
    /// its section
    /// </summary>
    internal class LockoutSettings
    {
        internal const string Section = "Lockout";
        private static readonly string FilePath = Path.Combine(Product.UserDesktopFilesPath, "lockout.ini");

        private readonly FileIniDataParser parser = new FileIniDataParser();

        internal IniData Values { get; private set; }

        internal static LockoutSettings Load()
        {
            var lockoutSettings = new LockoutSettings() { Values = GetDefaultData() };

            if (File.Exists(FilePath))
            {
                // Merge lays the file's sections and keys over the defaults, and the file's value
                // wins for a key present in both.
                lockoutSettings.Values.Merge(lockoutSettings.parser.ReadFile(FilePath, Encoding.Unicode));
            }

            return lockoutSettings;
        }

        internal void Save()
        {
            parser.WriteFile(FilePath, Values, Encoding.Unicode);
        }

        private static IniData GetDefaultData()
        {
            var data = new IniData();
            data.Sections.AddSection(Section);
            return data;
        }
    }
}
