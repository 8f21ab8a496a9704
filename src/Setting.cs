/*
 * Describes one configurable value and moves it between a list definition file and the stores that
 * hold it. GetAll walks every category. Advanced categories are built from settingslist.ini, where
 * each entry names the store type, location, value kind and default; their current values are then
 * read from the AppControl ini file, the registry, the log configuration, the lockout settings,
 * the virtual printer ini or settings.bin. Other categories expose a whole file as one base64 text
 * setting. Write sends a single setting's Value back to the store named by its Type.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using IniParser;
using IniParser.Parser;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;

namespace Api
{
    [JsonConverter(typeof(SettingConverter))]
    public abstract class Setting
    {
        public const string LogsCategory = "Logs";

        /// <summary>
        /// Decides whether a value read from a store may replace the default; each subclass sets
        /// its own rule.
        /// </summary>
        public abstract bool IsValidValue(string value);

        public int ObjType { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Section { get; set; }
        public string DefaultValue { get; set; }
		/// <summary>
		/// Set true when a value read from a store passed IsValidValue, or, for settings.bin, when
		/// the stored value differs from the built-in default; settings left at their default keep
		/// false.
		/// </summary>
		public bool existsInFile { get; set; }
        public bool ExistsInFile => existsInFile;

        public string Value { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// Title and Description are looked up in the localisation table on every read, keyed by
        /// Name plus a suffix.
        /// </summary>
        public string Title => Lang.Translate("SettingsDefs", Name + "--title");
        public string Description => Lang.Translate("SettingsDefs", Name + "--description").Replace("%PRODUCT%", Product.Name);

        private readonly static ILog log = LogManager.GetLogger("Setting");
        internal readonly static string SettingsListIniPath = Path.Combine(Product.ProductPath, "settingslist.ini");

        /// <summary>
        /// Builds one flat list from every category in order; a category that throws or yields null
        /// contributes nothing.
        /// </summary>
        public static List<Setting> GetAll()
        {
            var settings = new List<Setting>();

            foreach(var category in Categories.AllCategories)
            {
                List<Setting> settingCategory = null;

                // A failure in one category is logged and only that category is left out, so the
                // rest are still returned.
                try
                {
                    if (Categories.AdvancedCategories.Contains(category))
                    {
                        settingCategory = GetAllInAdvancedCategories(category);
                    }
                    else if (Categories.AllCategories.Contains(category))
                    {
                        settingCategory = GetAllInOtherCategories(category);
                    }
                }
                catch (Exception e)
                {
                    log.Error("An error occured while retrieving settings of category " + category, e);
                }

                if (settingCategory != null)
                {
                    settings.AddRange(settingCategory);
                }
            }

            return settings;
        }

        public static List<Setting> GetAllInAdvancedCategories(string category)
        {
            var settings = new List<Setting>();
            var parser = new FileIniDataParser(new IniDataParser());
            // The list file is parsed afresh on every call, as UTF-8; a category without a section
            // in it throws below.
            var settingsListKeyData = parser.ReadFile(SettingsListIniPath, Encoding.UTF8);

            if (!settingsListKeyData.Sections.ContainsSection(category))
            {
                throw new ArgumentException("Unknown settings category '" + category + "'");
            }

            foreach (var keyData in settingsListKeyData.Sections[category])
            {
                // Key names are "Type>Section>Key" or "Type>Key", split on '>'.
                var keyNameSplit = keyData.KeyName.Split('>');
                // Values are "Kind,Default" with an optional third field of options, split on ','.
                var valueSplit = keyData.Value.Split(',');
                var subCategory = valueSplit[0];
                // valueSplit[1] must exist: an entry with no comma throws, which GetAll catches,
                // dropping the whole category. A comma inside the default would cut it short.
                var defaultValue = valueSplit[1].Replace("%PRODUCT%", Product.DisplayName);
                Setting setting = null;

                switch (subCategory)
                {
                    case "Choice":
                        // Choice kinds need the third field, its options separated by '|';
                        // "Choice,yes,yes|no" gives the choices yes and no.
                        setting = new ChoiceSetting(valueSplit[2].Split('|'));
                        break;
                    case "ChoiceWithCustom":
                        setting = new ChoiceWithCustomSetting(valueSplit[2].Split('|'));
                        break;
                    case "Text":
                        setting = new TextSetting();
                        break;
                    case "HexadecimalColorCode":
                        setting = new HexadecimalColorCodeSetting();
                        break;
                    case "PositiveInteger":
                        setting = new PositiveIntegerSetting();
                        break;

                    default:
                        // An unknown kind throws, which discards the whole category in GetAll.
                        throw new ArgumentException("Unknown setting type '" + subCategory + "'");
                }

                setting.Name = keyData.KeyName;
                setting.Type = keyNameSplit[0];
                // "AppControl>Main>Foo" gives Type AppControl, Section Main, Key Foo; the two-part
                // "Registry>UseRDSRole" gives Section null and Key UseRDSRole.
                setting.Section = keyNameSplit.Length > 2 ? keyNameSplit[1] : null;
                setting.Key = keyNameSplit.Length > 2 ? keyNameSplit[2] : keyNameSplit[1];
                setting.DefaultValue = defaultValue;
                // Every setting starts at its default with existsInFile false; the loops below
                // overwrite Value only where the store yields an accepted value.
                setting.Value = defaultValue;
                setting.existsInFile = false;

                settings.Add(setting);
            }

            // Collects each distinct Type once, so each backing store is opened at most once per
            // call.
            var typeList = new List<string>();
            foreach(var setting in settings)
            {
                if (!typeList.Contains(setting.Type))
                {
                    typeList.Add(setting.Type);
                }
            }

            foreach(var type in typeList)
            {
                if (type == "AppControl")
                {
                    // Invalid lines are skipped instead of failing the whole parse.
                    var parserIni = new FileIniDataParser(new IniDataParser() {Configuration = {SkipInvalidLines = true, AssigmentSpacer = ""}});

                    // The file is read as UTF-16 first; zero sections means that encoding did not
                    // fit, so it is read again as UTF-8, and a second empty result aborts the
                    // category.
                    var encoding = Encoding.Unicode;
                    var appControlKeyData = parserIni.ReadFile(Product.AppControlIniFilePath, encoding);

                    if (appControlKeyData.Sections.Count <= 0)
                    {
                        encoding = Encoding.UTF8;
                        appControlKeyData = parserIni.ReadFile(Product.AppControlIniFilePath, encoding);

                        if (appControlKeyData.Sections.Count <= 0)
                        {
                            throw new Exception("Failed to parse 'AppControl.ini' file");
                        }
                    }

                    foreach (var setting in settings)
                    {
                        if(setting.Type == type)
                        {
                            // Looks up Section, then Key; a missing (null) value or one rejected
                            // by IsValidValue leaves the default in place.
                            var valueToCheck = appControlKeyData[setting.Section][setting.Key];
                            if (valueToCheck != null && setting.IsValidValue(valueToCheck))
                            {
                                setting.existsInFile = true;
                                setting.Value = valueToCheck;
                            }
                        }
                    }
                }
                else if (type == "Registry")
                {
                    foreach (var setting in settings)
                    {
                        if (setting.Type == type)
                        {
                            // Keys not listed in the switch leave this empty, so those settings
                            // keep their default.
                            var valueToCheck = "";

                            switch (setting.Key)
                            {
                                // The stored PIN is never exposed; when one exists the value
                                // becomes the four-asterisk mask, otherwise it stays empty and the
                                // default remains.
                                case "AdminToolPinCode":
                                    if (string.IsNullOrEmpty(Product.PinCode))
                                    {
                                        break;
                                    }

                                    valueToCheck = "****";
                                    break;
                                case "UseRDSRole":
                                    // The DWORD is read with 0 as fallback and turned into its
                                    // decimal text, so a stored 1 becomes "1".
                                    valueToCheck = ((int)Product.RegRead("HKEY_LOCAL_MACHINE\\SOFTWARE\\Digital River", "idcc", 0)).ToString();
                                    break;
                                case "OpenPrintJobInNewTab":
                                    // These string values read as "no" when absent.
                                    valueToCheck = (string)Product.RegRead("HKEY_LOCAL_MACHINE\\SOFTWARE\\Digital River", "OpenPrintJobInNewTab", "no");
                                    break;
                                case "AutoPrintFromWebSession":
                                    valueToCheck = (string)Product.RegRead("HKEY_LOCAL_MACHINE\\SOFTWARE\\Digital River", "AutoPrintFromWebSession", "no");
                                    break;
                                case "UniversalPrinterExtendedCharsSupportEnabled":
                                    valueToCheck = (string)Product.RegRead("HKEY_LOCAL_MACHINE\\SOFTWARE\\Digital River", "UniversalPrinterExtendedCharsSupportEnabled", "no");
                                    break;
                                default:
                                    break;
                            }

                            if (!string.IsNullOrEmpty(valueToCheck) && setting.IsValidValue(valueToCheck))
                            {
                                setting.existsInFile = true;
                                setting.Value = valueToCheck;
                            }
                        }
                    }
                }
                else if (type == Setting.LogsCategory)
                {
                    foreach (var setting in settings)
                    {
                        if (setting.Type == type)
                        {
                            // The log level for this Key comes straight from the log
                            // configuration; an empty result keeps the default.
                            var valueToCheck = LogConfiguration.GetLogLevel(setting.Key);
                            if (!string.IsNullOrEmpty(valueToCheck) && setting.IsValidValue(valueToCheck))
                            {
                                setting.existsInFile = true;
                                setting.Value = valueToCheck;
                            }
                        }
                    }
                }
                else if (type == "Lockout")
                {
                    // Loaded once and shared by every Lockout setting in this call.
                    var lockoutSettings = LockoutSettings.Load();

                    foreach (var setting in settings)
                    {
                        if (setting.Type == type)
                        {
                            var valueToCheck = lockoutSettings.Values[setting.Section][setting.Key];
                            if (valueToCheck != null && setting.IsValidValue(valueToCheck))
                            {
                                setting.existsInFile = true;
                                setting.Value = valueToCheck;
                            }
                        }
                    }
                }
                else if (type == "vpsettings")
                {
                    var vpsettings = new VirtualPrinterSettings();

                    foreach (var setting in settings)
                    {
                        if (setting.Type == type)
                        {
                            // Every vpsettings setting receives the RunToolOnLogon value whatever
                            // its Key; GetRunToolOnLogon falls back to "No" when the file has
                            // none.
                            var valueToCheck = vpsettings.GetRunToolOnLogon();
                            if (valueToCheck != null && setting.IsValidValue(valueToCheck))
                            {
                                setting.existsInFile = true;
                                setting.Value = valueToCheck;
                            }
                        }
                    }
                }
                else if (type == "SettingsBin")
                {
                    // settings.bin is read once for every SettingsBin setting in this call.
                    var bin = new SettingsBin();

                    foreach (var setting in settings)
                    {
                        if (setting.Type == type)
                        {
                            if(setting is ChoiceWithCustomSetting choice)
                            {
                                var value = bin.GetValue(setting.Key);
                                // Here existsInFile means the stored value differs from the
                                // built-in default, not merely that the key is present.
                                choice.existsInFile = !bin.IsDefaultValue(choice.Key, value);
                                choice.CustomValue = string.Empty;

                                // A stored "true" shows as yes and "false" as no; anything else,
                                // such as "abc", shows as custom with CustomValue "abc".
                                switch (value)
                                {
                                    case "true":
                                        choice.Value = "yes";
                                        break;
                                    case "false":
                                        choice.Value = "no";
                                        break;
                                    default:
                                        choice.Value = "custom";
                                        choice.CustomValue = value;
                                        break;
                                }
                            }
                        }


                        // A ChoiceWithCustomSetting also passes this ChoiceSetting test and runs
                        // through this block again; it recomputes the same existsInFile and maps
                        // only "true" and "false", so a "custom" result from above stays.
                        if (setting.Type == type)
                        {
                            if (setting is ChoiceSetting choice)
                            {
                                var value = bin.GetValue(setting.Key);
                                choice.existsInFile = !bin.IsDefaultValue(choice.Key, value);

                                // Any other stored value leaves Value at the list default.
                                switch (value)
                                {
                                    case "true":
                                        choice.Value = "yes";
                                        break;
                                    case "false":
                                        choice.Value = "no";
                                        break;
                                }
                            }
                        }
                    }
                }
            }

            return settings;
        }

        public static List<Setting> GetAllInOtherCategories(string category)
        {
            // Null here, rather than an empty list, tells GetAll that the category has nothing to
            // add.
            if (!Categories.OtherCategories.Contains(category))
            {
                return null;
            }

            var settings = new List<Setting>();

            if (!Categories.TryGetOtherFilePath(category, out string filePath))
            {
                return null;
            }

            try
            {
                // .js files are read as UTF-8, every other file as UTF-16.
                var encoding = filePath.EndsWith(".js") ? Encoding.UTF8 : Encoding.Unicode;
                var fileTextContent = File.ReadAllText(filePath, encoding);
                // The text is re-encoded as UTF-16 before base64, so Value always carries UTF-16
                // bytes whatever the file's own encoding; Write reverses this.
                var fileTextContentBase64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(fileTextContent));

                // Base64 of an empty file is empty, so an empty file yields an empty list instead
                // of a setting.
                if(!string.IsNullOrEmpty(fileTextContentBase64))
                {
                    settings.Add(new TextSetting()
                    {
                        Name = category,
                        Type = "Other",
                        Value = fileTextContentBase64
                    });
                }
            }
            catch(Exception e)
            {
                log.Error("An error occured while reading/encoding file " + filePath, e);
                return null;
            }

            return settings;
        }

        /// <summary>
        /// Returns false only from the AppControl I/O failure and the Other branch's checks; every
        /// other path, unknown Types and keys included, returns true. Exceptions outside the two
        /// try blocks are not caught here.
        /// </summary>
        public bool Write()
        {
            if (Type == "AppControl")
            {
                try
                {
                    // The change is applied to the data inside the Modify callback; only
                    // IOException turns into false.
                    AppControlIni.Modify((data) =>
                    {
                        data[Section][Key] = Value;
                    });
                }
                catch (IOException)
                {
                    return false;
                }
            }
            else if (Type == "Registry")
            {
                switch (Key)
                {
                    case "AdminToolPinCode":
                        // The plain PIN is replaced by its hash before writing, so after Write
                        // this object's Value holds the hash; an empty Value is written unchanged.
                        if (!string.IsNullOrEmpty(Value)) 
                        {
                            Value = Cryptography.GetHash(Value);
                        }

                        // Access to the hashes key is restricted before the value is stored in it.
                        Product.SecureKeyPathForAdmins("SOFTWARE\\Digital River\\hashes");
                        Product.RegWrite("HKEY_LOCAL_MACHINE\\SOFTWARE\\Digital River\\hashes", "admp", Value, Microsoft.Win32.RegistryValueKind.String);
                        break;
                    case "UseRDSRole":
                        // "1" becomes DWORD 1; any other text, "yes" included, becomes 0.
                        Product.RegWrite("HKEY_LOCAL_MACHINE\\SOFTWARE\\Digital River", "idcc", Value == "1" ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                        break;
                    case "OpenPrintJobInNewTab":
                        Product.RegWrite("HKEY_LOCAL_MACHINE\\SOFTWARE\\Digital River", "OpenPrintJobInNewTab", Value, Microsoft.Win32.RegistryValueKind.String);
                        break;
                    case "AutoPrintFromWebSession":
                        Product.RegWrite("HKEY_LOCAL_MACHINE\\SOFTWARE\\Digital River", "AutoPrintFromWebSession", Value, Microsoft.Win32.RegistryValueKind.String);
                        break;
                    case "UniversalPrinterExtendedCharsSupportEnabled":
                        Product.RegWrite("HKEY_LOCAL_MACHINE\\SOFTWARE\\Digital River", "UniversalPrinterExtendedCharsSupportEnabled", Value, Microsoft.Win32.RegistryValueKind.String);
                        break;

                    default:
                        break;
                }
            }
            else if (Type == Setting.LogsCategory)
            {
                // The level is passed through without a check here.
                LogConfiguration.SetLogLevel(Key, Value);
            }
            else if (Type == "Lockout")
            {
                var lockoutSettings = LockoutSettings.Load();
                // Load, change and Save form one step, so the other lockout values are written
                // back as they were.
                lockoutSettings.Values[Section][Key] = Value;

                lockoutSettings.Save();
            }
            else if (Type == "Other")
            {
                if (!Categories.TryGetOtherFilePath(Name, out string filePath))
                {
                    return false;
                }

                // An empty payload is refused rather than emptying the file.
                if (string.IsNullOrEmpty(Value))
                {
                    return false;
                }

                try
                {
                    // Invalid base64 throws FormatException, which the catch below turns into
                    // false.
                    byte[] fileTextContent = Convert.FromBase64String(Value);

                    var encoding = filePath.EndsWith(".js") ? Encoding.UTF8 : Encoding.Unicode;
                    // The bytes are decoded as UTF-16, mirroring GetAllInOtherCategories, then
                    // written as UTF-8 for .js files and UTF-16 otherwise.
                    File.WriteAllText(filePath, Encoding.Unicode.GetString(fileTextContent), encoding);
                }
                catch (Exception e)
                {
                    log.Error("An error occured while writing Ini type setting named " + Name,  e);
                    return false;
                }
            }
            else if (Type == "vpsettings")
            {
                if (Key == "RunToolOnLogon") //Do not change this if condition, it will allow adding other settings in the future without breaking logic
                {
                    VirtualPrinterSettings.SetRunToolOnLogon(Value);
                }
            }
            else if (Type == "SettingsBin")
            {
                var bin = new SettingsBin();

                // The derived type is tested first, since a ChoiceWithCustomSetting would also
                // match the ChoiceSetting branch.
                if (this is ChoiceWithCustomSetting choice)
                {
                    var fileValue = bin.GetValue(Key);
                    // A Value other than yes, no or custom leaves updateValue equal to the file
                    // value, so nothing is written.
                    var updateValue = fileValue;

                    switch (choice.Value)
                    {
                        case "yes":
                            updateValue = "true";
                            break;
                        case "no":
                            updateValue = "false";
                            break;
                        case "custom":
                            // CustomValue goes through SettingsBin.Update, which quotes it unless
                            // it is "true" or "false"; "abc" is stored quoted and GetValue later
                            // returns abc, so the next comparison with fileValue sees no change.
                            updateValue = choice.CustomValue;
                            break;
                    }

                    // existsInFile is refreshed even when no write follows.
                    this.existsInFile = !bin.IsDefaultValue(Key, updateValue);

                    // Writing only on change avoids rewriting settings.bin and the web server
                    // reload that Save triggers.
                    if (!string.IsNullOrEmpty(updateValue) && !fileValue.Equals(updateValue))
                    {
                        bin.Update(Key, updateValue);
                        bin.Save();
                    }

                }
                else if (this is ChoiceSetting settingChoice)
                {
                    var fileValue = bin.GetValue(Key);
                    var updateValue = fileValue;

                    switch (settingChoice.Value)
                    {
                        case "yes":
                            updateValue = "true";
                            break;
                        case "no":
                            updateValue = "false";
                            break;
                    }

                    // Unlike the branch above, this branch leaves existsInFile as it was.
                    if (!string.IsNullOrEmpty(updateValue) && !fileValue.Equals(updateValue))
                    {
                        bin.Update(Key, updateValue);
                        bin.Save();
                    }
                }
            }

            return true;
        }
    }
}
