/*
 * Edits assignment lines of the form W.key = value; in the web client's settings.js by plain text
 * replacement. The file is read when an instance is created, Load indexes the current values,
 * Update patches both the index and the in-memory text, and Save writes the text back as UTF-8.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Api
{
    class SettingsJs
    {
        private readonly static ILog log = LogManager.GetLogger("SettingsJs");
        private readonly static string FilePath = Path.Combine(Product.WebRootPath, "software", "html5", "settings.js");

        /// <summary>
        /// Read by the field initializer, before the constructor runs Load; later changes to the
        /// file are not seen by this instance.
        /// </summary>
        private string FileContent = File.ReadAllText(FilePath);
        private Dictionary<string, string> Settings = new Dictionary<string, string>();

        internal SettingsJs()
        {
            Load();
        }

        private void Load()
        {
            // Search for key-value pairs in the form of
            // "W.key = value;"
            string regex = @"^W\.([A-Za-z0-9_]+?) = (.+);";

            // Only lines starting with W., with one space on each side of = and ending in ;, are
            // indexed; the value runs up to the last ; on the line. A key appearing twice makes
            // Settings.Add throw.
            var matches = Regex.Matches(FileContent, regex, RegexOptions.Multiline);
            string key = string.Empty;
            string value = string.Empty; 
            foreach (Match match in matches)
            {
                if (match.Groups.Count == 3)
                {
                    key = match.Groups[1].Value;
                    value = match.Groups[2].Value;
                    Settings.Add(key, value);
                }
            }
        }

        internal void Update(string key, string value)
        {
            if(Settings.TryGetValue(key, out string currentValue))
            {
                // A quoted current value stays quoted: current "\"en\"" and new fr give "\"fr\"";
                // an unquoted current value takes the new text as given.
                var updateValue = !currentValue.Trim('\"').Equals(currentValue) ? $"\"{value.Trim('\"')}\"" : value;

                // Simple key=value replacement
                var oldValue = $"W.{key} = {currentValue}";
                var newValue = $"W.{key} = {updateValue}";

                Settings[key] = updateValue;
                FileContent = FileContent.Replace(oldValue, newValue);
            }
            else
            {
                Settings.Add(key, value);

                // A new key is appended as its own line, with the value as given and no quoting.
                FileContent += Environment.NewLine + $"W.{key} = {value};";
            }
        }

        internal void Save()
        {
            File.WriteAllText(FilePath, FileContent, Encoding.UTF8);
        }
    }
}
