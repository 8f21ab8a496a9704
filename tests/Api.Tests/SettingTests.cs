/*
 * Tests the settings catalogue, which gathers settings from several product files and from the
 * registry, writes them back and round-trips them through JSON. The constructor restores the
 * shipped files so each test starts from known content. Find looks a setting up by its full name,
 * and Write sets its value and requires the write to succeed. Further tests cover the value
 * validators, unknown categories and the line handling of settings.bin and settings.js.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Xunit;

namespace Api.Tests
{
    public class SettingTests
    {
        public SettingTests()
        {
            ProductFiles.Reset();
        }

        private static Setting Find(string name)
        {
            // Single throws when a name is missing or appears twice, so setting names must be
            // unique.
            return Setting.GetAll().Single(setting => setting.Name == name);
        }

        private static void Write(string name, string value)
        {
            Setting setting = Find(name);
            setting.Value = value;
            Assert.True(setting.Write());
        }

        [Fact]
        public void GetAll_lists_every_category_with_titles_and_translated_choices()
        {
            var settings = Setting.GetAll();

            // 28 settings are expected, so adding or removing one changes this count.
            Assert.Equal(28, settings.Count);
            // Distinct with ordinal ordering checks that each of the seven types is present, none
            // missing and none extra.
            Assert.Equal(new[] { "AppControl", "Lockout", "Logs", "Other", "Registry", "SettingsBin", "vpsettings" }, settings.Select(setting => setting.Type).Distinct().OrderBy(type => type, StringComparer.Ordinal));
            Setting rdsRole = settings.Single(setting => setting.Name == "Registry>UseRDSRole");
            Assert.Equal("Use the RDS role", rdsRole.Title);
            Assert.Contains(Product.Name, rdsRole.Description);
            // TranslateAvailableChoice turns a stored value into its display label.
            Assert.Equal("Enabled", ((ChoiceSetting)rdsRole).TranslateAvailableChoice("1"));
            Assert.Equal("Yes", ((ChoiceSetting)settings.Single(setting => setting.Name == "SettingsBin>disable_rdp")).TranslateAvailableChoice("yes"));
            Assert.Equal(Product.DisplayName + " Portal", settings.Single(setting => setting.Name == "AppControl>Config>title").Value);
            Assert.True(settings.Single(setting => setting.Name == "AppControl>Config>backcolor").ExistsInFile);
        }

        [Fact]
        public void Write_stores_a_setting_of_each_type_and_GetAll_reads_it_back()
        {
            Write("AppControl>Config>title", "Apps");
            // The pin is written as 1234 but read back masked as "****", and it is stored as 64
            // characters rather than the 4 typed.
            Write("Registry>AdminToolPinCode", "1234");
            Write("Registry>UseRDSRole", "1");
            Write("Logs>root", "DEBUG");
            Write("Lockout>Lockout>MaxFailedAttempts", "7");
            Write("vpsettings>RunToolOnLogon", "Yes");
            Write("SettingsBin>disable_rdp", "yes");
            var ipCheck = (ChoiceWithCustomSetting)Find("SettingsBin>ip_equality_check");
            // "custom" selects the custom branch; the actual text goes in CustomValue and is saved
            // quoted in settings.bin.
            ipCheck.Value = "custom";
            ipCheck.CustomValue = "strict";
            Assert.True(ipCheck.Write());

            var settings = Setting.GetAll().ToDictionary(setting => setting.Name);
            foreach (var (name, value) in new[] { ("AppControl>Config>title", "Apps"), ("Registry>AdminToolPinCode", "****"), ("Registry>UseRDSRole", "1"),
                ("Logs>root", "DEBUG"), ("Lockout>Lockout>MaxFailedAttempts", "7"), ("vpsettings>RunToolOnLogon", "Yes"), ("SettingsBin>disable_rdp", "yes"),
                ("SettingsBin>ip_equality_check", "custom") })
            {
                Assert.Equal(value, settings[name].Value);
                Assert.True(settings[name].ExistsInFile, name);
            }
            Assert.Equal("strict", ((ChoiceWithCustomSetting)settings["SettingsBin>ip_equality_check"]).CustomValue);
            Assert.Contains("ip_equality_check=\"strict\"", File.ReadAllText(ProductFiles.SettingsBinPath));
            Assert.Equal(64, Product.PinCode.Length);
        }

        [Fact]
        public void The_whole_file_category_gives_the_file_in_base64_and_writes_it_back()
        {
            Setting html5 = Find("HTML5Client");
            // Value is the whole file encoded as UTF-16 and then as base64.
            Assert.Equal(File.ReadAllText(ProductFiles.SettingsJsPath), Encoding.Unicode.GetString(Convert.FromBase64String(html5.Value)));

            html5.Value = Convert.ToBase64String(Encoding.Unicode.GetBytes("W.lang = \"fr\";\n"));
            Assert.True(html5.Write());

            // The file is written back as UTF-8, although the value arrived as UTF-16 in base64.
            Assert.Equal("W.lang = \"fr\";\n", File.ReadAllText(ProductFiles.SettingsJsPath, Encoding.UTF8));
            // A setting whose name no category knows fails to write and returns false.
            Assert.False(new TextSetting { Name = "Unknown", Type = "Other", Value = html5.Value }.Write());
        }

        [Fact]
        public void Settings_keep_their_class_and_values_through_json()
        {
            var settings = Setting.GetAll();
            ((ChoiceWithCustomSetting)settings.Single(setting => setting.Name == "SettingsBin>ip_equality_check")).CustomValue = "strict";

            var read = JsonConvert.DeserializeObject<List<Setting>>(JsonConvert.SerializeObject(settings));

            // Settings that are TextSetting or derive from it come back as plain TextSetting;
            // every other setting keeps its exact class.
            Assert.Equal(settings.Select(setting => setting is TextSetting ? typeof(TextSetting) : setting.GetType()), read.Select(setting => setting.GetType()));
            Assert.Equal(settings.Select(setting => setting.Value), read.Select(setting => setting.Value));
            Assert.Equal("strict", ((ChoiceWithCustomSetting)read.Single(setting => setting.Name == "SettingsBin>ip_equality_check")).CustomValue);
        }

        [Fact]
        public void The_validators_refuse_malformed_values()
        {
            var hex = new HexadecimalColorCodeSetting();
            Assert.True(hex.IsValidValue("0x1E90FF"));
            // Without the 0x prefix, or with non-hex digits, a colour is refused.
            Assert.False(hex.IsValidValue("1E90FF00"));
            Assert.False(hex.IsValidValue("0xGG90FF"));
            var positive = new PositiveIntegerSetting();
            // Zero counts as valid; negative and non-numeric text do not.
            Assert.True(positive.IsValidValue("0"));
            Assert.False(positive.IsValidValue("-1"));
            Assert.False(positive.IsValidValue("five"));
            Assert.False(new ChoiceSetting(new[] { "yes", "no" }).IsValidValue("maybe"));
        }

        [Fact]
        public void An_unknown_category_is_refused()
        {
            // The two lookups handle an unknown category differently: the advanced one throws, the
            // other returns null.
            Assert.Throws<ArgumentException>(() => Setting.GetAllInAdvancedCategories("Unknown"));
            Assert.Null(Setting.GetAllInOtherCategories("Unknown"));
        }

        [Fact]
        public void SettingsBin_reads_a_value_to_its_line_end_with_LF_line_ends()
        {
            // With LF line ends only, a value must stop at its own line end and not run into the
            // next line.
            File.WriteAllText(ProductFiles.SettingsBinPath, "disable_http_only=false\ndisable_rdp=true\n");

            var bin = new SettingsBin();
            Assert.Equal("false", bin.GetValue("disable_http_only"));
            // Updating with the bool false is read back as the text "false".
            bin.Update("disable_rdp", false);
            bin.Save();

            string saved = File.ReadAllText(ProductFiles.SettingsBinPath);
            // Saving must not add a second line for a key that is already present.
            Assert.Single(saved.Split('\n'), line => line.StartsWith("disable_http_only="));
            Assert.Equal("false", new SettingsBin().GetValue("disable_rdp"));
        }

        [Fact]
        public void SettingsJs_Update_keeps_the_current_quoting_and_appends_a_new_key_once()
        {
            var js = new SettingsJs();
            js.Update("lang", "fr");
            // toolbarVisible and theme are new keys, so the first save appends them.
            js.Update("toolbarVisible", "0");
            js.Update("theme", "\"dark\"");
            js.Save();
            // A new instance reads the file again, so the second round starts from the first save.
            js = new SettingsJs();
            js.Update("lang", "\"de\"");
            js.Update("theme", "\"light\"");
            js.Save();

            string saved = File.ReadAllText(ProductFiles.SettingsJsPath);
            Assert.Contains("W.lang = \"de\";", saved);
            Assert.Contains("W.toolbarVisible = 0;", saved);
            // Updating theme a second time replaces its line instead of appending another one.
            Assert.Single(saved.Split('\n'), line => line.StartsWith("W.theme"));
            Assert.Contains("W.theme = \"light\";", saved);
        }
    }
}
