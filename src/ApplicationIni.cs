/*
 * Moves application entries between the App-numbered sections of the configuration ini and
 * ApplicationIni objects whose property names match the ini keys. GetApps loads the file
 * tolerantly and maps each section named "App" plus an integer. RemoveApps collects those section
 * names and then deletes them through AppControlIni.Modify, which reloads the file under its write
 * lock. AddApps appends one section per object, numbered from App1, and saves through
 * AppControlIni.Write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IniParser.Model;
using log4net;

namespace Api
{
    /// <summary>
    /// <para>Maps an application entry of "AppControl.ini" file into an object for easy manipulation.</para>
    /// </summary>
    public class ApplicationIni
    {
        private static readonly ILog log = LogManager.GetLogger("ApplicationIni");

        #region Variables

        public string appname { get; set; }
        public string path { get; set; }
        public string startup { get; set; }
        public string cmdline { get; set; }
        public string groups { get; set; }
        public string users { get; set; }
        public string maximized { get; set; }
        public string minimized { get; set; }
        public string hide { get; set; }
        public string all_users { get; set; }
        public string folder { get; set; }
        public string customiconpath { get; set; }
        public string servers { get; set; }

        #endregion Variables

        /// <summary>
        /// Gets all applications from the configuration file.
        /// </summary>
        /// <returns>A list of applications.</returns>
        public static List<ApplicationIni> GetApps()
        {
            var list = new List<ApplicationIni>();
            // Passing true loads tolerantly: duplicate keys are joined with a newline and
            // duplicate sections are allowed instead of the last one winning.
            AppControlIni appIni = new AppControlIni(true);
            int appNum;

            var filteredSections = appIni.Data.Sections.Where(sec => sec.SectionName.StartsWith("App"));
            foreach (var section in filteredSections)
            {
                // Replace removes every "App" in the name before parsing, so "App12" gives 12 and
                // is mapped while "AppX" fails to parse and is skipped.
                if (Int32.TryParse(section.SectionName.Replace("App", ""), out appNum))
                {
                    // Each key is read by name from the section; customiconpath is turned into an
                    // empty string when the lookup yields null, and the other properties keep
                    // whatever the lookup returns.
                    KeyDataCollection kv = appIni.Data[section.SectionName];

                    list.Add(new ApplicationIni
                    {
                        appname = kv["appname"],
                        path = kv["path"],
                        startup = kv["startup"],
                        cmdline = kv["cmdline"],
                        groups = kv["groups"],
                        users = kv["users"],
                        maximized = kv["maximized"],
                        minimized = kv["minimized"],
                        hide = kv["hide"],
                        all_users = kv["all_users"],
                        folder = kv["folder"],
                        customiconpath = kv["customiconpath"] ?? String.Empty,
                        servers = kv["servers"]
                    });
                }
            }
            return list;
        }

        // Function to remove all applications from the configuration file
        public static void RemoveApps()
        {
            // Receives the TryParse result inside the filter lambda below; only names whose number
            // is above zero are collected, so "App0" stays.
            int appNum; // Variablen deklarieren

            // Öffnen Sie die INI-Datei
            AppControlIni appIni = new AppControlIni(true);

            // Finde alle Abschnitte, deren Namen mit "App" beginnen und gefolgt von einer ganzen Zahl sind
            var sectionsToRemove = appIni.Data.Sections
                .Where(sec => sec.SectionName.StartsWith("App") && int.TryParse(sec.SectionName.Replace("App", ""), out appNum) && appNum > 0)
                .Select(section => section.SectionName)
                .ToList();

            // Entfernen Sie die gefundenen Abschnitte und schreiben Sie die Änderungen zurück in die Datei
            AppControlIni.Modify(data =>
            {
                // The names come from the earlier load, while Modify works on a fresh load of the
                // file, so an App section added in between is not removed.
                for (int i = 0; i < sectionsToRemove.Count(); i++)
                {
                    data.Sections.RemoveSection(sectionsToRemove.ElementAt(i));
                }
            });
        }

        // Hilfsmethode zum Hinzufügen von Apps zur Konfigurationsdatei
        public static void AddApps(List<ApplicationIni> apps)
        {
            // The existing file contents are loaded first; new sections are added on top of them
            // and nothing is cleared here.
            AppControlIni appIni = new AppControlIni(true);
            // Numbering always starts at App1 and rises by one per list entry, whatever App
            // sections the file already holds.
            int appNum = 1;

            foreach (var app in apps)
            {
                var newSection = new SectionData($"App{appNum}");
                newSection.Keys["appname"] = app.appname;
                newSection.Keys["path"] = app.path;
                newSection.Keys["startup"] = app.startup;
                newSection.Keys["cmdline"] = app.cmdline;
                newSection.Keys["groups"] = app.groups;
                newSection.Keys["users"] = app.users;
                newSection.Keys["maximized"] = app.maximized;
                newSection.Keys["minimized"] = app.minimized;
                newSection.Keys["hide"] = app.hide;
                newSection.Keys["all_users"] = app.all_users;
                newSection.Keys["folder"] = app.folder;
                // customiconpath is the only value given an empty-string fallback; the others are
                // stored as they come from the object.
                newSection.Keys["customiconpath"] = app.customiconpath ?? String.Empty;
                newSection.Keys["servers"] = app.servers;

                appIni.Data.Sections.Add(newSection);
                appNum++;
            }
            // Write reloads the file, overlays these in-memory sections onto it, escapes cmdline
            // values, replaces the file through a temporary copy, and keeps offering Retry/Cancel
            // on failure until it succeeds or is cancelled.
            appIni.Write();
        }
    }
}
