using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using log4net;
using IniParser;
using IniParser.Model;
using IniParser.Parser;

namespace Api
{
    /// <summary>
    /// <para>Maps "AppControl.ini" file into an object for easy manipulation.</para>
    /// <para>File is loaded when object is created.</para>
    /// <para>Changes done to the object must be persisted in the file by calling the "Write" function.</para>
    /// </summary>
    internal class AppControlIni
    {
        private static readonly ILog log = LogManager.GetLogger("AppControlIni");

        // Lock object for write operations
        private static readonly object writeLock = new object();

        private FileIniDataParser parser;
        internal IniData Data;
        private readonly string _appControlIniFilePath;
        // Data as last loaded from or saved to the file, so Write can tell what was removed since
        private IniData _loadedData;

        // =============================================================================
        // CMDLINE ESCAPING FOR AUTOIT COMPATIBILITY
        // =============================================================================

        /// <summary>
        /// Escapes cmdline value for AutoIT APIIni.au3 _IniRead which doubles quotes on read.
        /// If value is wrapped in quotes, we store it with doubled quotes so it reads back as single.
        /// </summary>
        internal static string EscapeForAutoItIniRead(string value)
        {
            // Null and empty values are returned unchanged. A value such as "x" (3 chars, quoted)
            // is stored as ""x"". A lone quote character fails the length check and is left as is.
            if (string.IsNullOrEmpty(value))
                return value;
            
            // If value starts and ends with quote, AutoIT will double it on read
            // So we store it pre-doubled: "\"path\"" becomes "\"\"path\"\"" which reads back as "\"path\""
            if (value.StartsWith("\"") && value.EndsWith("\"") && value.Length >= 2)
            {
                // Store with doubled quotes (reads back to single quotes)
                value = "\"" + value + "\"";
            }
            return value;
        }

        /// <summary>
        /// Unescapes cmdline value read from AppControl.ini.
        /// Removes the quote doubling applied by AutoIT _IniRead.
        /// </summary>
        internal static string UnescapeForAutoItIniRead(string value)
        {
            // Reverses the escaping: ""x"" (5 chars) becomes "x". Values shorter than 4 chars, or
            // wrapped in a single pair of quotes, are returned unchanged.
            if (string.IsNullOrEmpty(value))
                return value;
            
            // If value starts and ends with two quotes, it was doubled by AutoIT _IniRead
            // Reverse the doubling
            if (value.StartsWith("\"\"") && value.EndsWith("\"\"") && value.Length >= 4)
            {
                value = value.Substring(1, value.Length - 2);
            }
            return value;
        }

        /// <summary>
        /// Unescapes cmdline values in the Data after loading from file.
        /// </summary>
        private void UnescapeAllCmdLines()
        {
            if (Data == null) return;
            foreach (var section in Data.Sections)
            {
                if (section.Keys.ContainsKey("cmdline"))
                {
                    section.Keys["cmdline"] = UnescapeForAutoItIniRead(section.Keys["cmdline"]);
                }
            }
        }

        /// <summary>
        /// Escapes cmdline values in the Data before saving to file.
        /// </summary>
        private void EscapeAllCmdLines()
        {
            if (Data == null) return;
            foreach (var section in Data.Sections)
            {
                if (section.Keys.ContainsKey("cmdline"))
                {
                    section.Keys["cmdline"] = EscapeForAutoItIniRead(section.Keys["cmdline"]);
                }
            }
        }

        internal AppControlIni(string filePath, bool allowBadlyFormatedFile = false)
            : this(allowBadlyFormatedFile, filePath)
        { }

        internal AppControlIni(bool allowBadlyFormatedFile = false)
            : this(allowBadlyFormatedFile, Product.AppControlIniFilePath)
        { }

        /// <summary>
        /// If the first parse fails, the file on disk is renumbered under the write lock and parsed
        /// once more. A second failure is logged, reported to the user and rethrown as
        /// InvalidOperationException.
        /// </summary>
        private AppControlIni(bool allowBadlyFormatedFile, string filePath)
        {
            _appControlIniFilePath = filePath;
            try
            {
                // ParseFile unescapes the cmdline values (strips AutoIT doubled quotes)
                ParseFile(allowBadlyFormatedFile);
            }
            catch (Exception)
            {
                try
                {
                    // if error, try to clean the ini file and read again
                    lock (writeLock)
                    {
                        PerformClean(_appControlIniFilePath);
                    }
                    ParseFile(allowBadlyFormatedFile);
                }
                catch (Exception ex2)
                {
                    log.Error($"Failed to load '{_appControlIniFilePath}'. The file might be corrupted.", ex2);
                    ShowError($"Failed to load '{_appControlIniFilePath}'. The file might be corrupted.\r\n\r\n" + ex2.Message,
                              Lang.Translate("V15", "ErrorLoadingConfiguration"));
                    throw new InvalidOperationException($"Failed to load '{_appControlIniFilePath}'. The file might be corrupted.", ex2);
                }
            }
        }

        /// <summary>
        /// Reads the file as UTF-16 first and falls back to UTF-8 only when no section is found.
        /// Zero sections in both encodings throws.
        /// </summary>
        private void ParseFile(bool allowBadlyFormatedFile)
        {
            // ini-parser doesn't handle duplicate keys, so we need to concatenate duplicate keys instead
            var dataParser = new IniDataParser();
            // In lenient mode, repeated keys are joined with "\n" and repeated sections are
            // merged, so no value is dropped.
            if (allowBadlyFormatedFile)
            {
                dataParser = new ConcatenateDuplicatedKeysIniDataParser();
                ((ConcatenateDuplicatedKeysIniDataParser)dataParser).Configuration.ConcatenateSeparator = "\n";
                dataParser.Configuration.AllowDuplicateSections = true; // without it, last section wins
            }

            dataParser.Configuration.SkipInvalidLines = true;
            // An empty spacer writes key=value with no spaces around the '='.
            dataParser.Configuration.AssigmentSpacer = "";

            parser = new FileIniDataParser(dataParser);
            Encoding encoding = Encoding.Unicode; // v15 supports special chars for app names
            Data = parser.ReadFile(_appControlIniFilePath, encoding);
            if (Data.Sections.Count <= 0) // backwards compatibility
            {
                encoding = Encoding.UTF8;
                Data = parser.ReadFile(_appControlIniFilePath, encoding);
                if (Data.Sections.Count <= 0)
                {
                    throw new Exception("Failed to parse 'AppControl.ini' file");
                }
            }
            
            // Unescape cmdline values after loading
            UnescapeAllCmdLines();
            _loadedData = (IniData)Data.Clone();
        }

        /// <summary>
        /// <para>Atomically loads AppControlIni, executes 'modifier', then persists changes.</para>
        /// <para>This ensures thread-safety and prevents lost updates caused by Load-Clone-Save patterns.</para>
        /// </summary>
        /// <param name="modifier">Action to modify AppControlIni instance</param>
        /// <returns>The newly loaded and modified AppControlIni instance</returns>
        public static AppControlIni Modify(Action<IniData> modifier)
        {
            return ModifyFile(Product.AppControlIniFilePath, modifier);
        }
        

        /// <summary>
        /// <para>Atomically loads a custom AppControlIni file, executes 'modifier', then persists changes.</para>
        /// <para>This ensures thread-safety and prevents lost updates caused by Load-Clone-Save patterns.</para>
        /// </summary>
        /// <param name="filePath">Custom ini file path</param>
        /// <param name="modifier">Action to modify AppControlIni instance</param>
        /// <returns>The newly loaded and modified AppControlIni instance</returns>
        public static AppControlIni ModifyFile(string filePath, Action<IniData> modifier)
        {
            // Load, modify and save run under one lock, so no other writer in this process can
            // save between the read and the write.
            lock (writeLock)
            {
                var appControlIni = new AppControlIni(filePath, false);
                modifier(appControlIni.Data);
                appControlIni.PerformWriteOperationInternal();
                return appControlIni;
            }
        }

        /// <summary>
        /// Atomically loads AppControlIni from disk (to get latest state), applies modifier, and saves.
        /// Ensures thread safety for RMW sequences while preventing overwrites of recent external changes.
        /// </summary>
        internal void PerformAtomicReadModifyWrite(Action<IniData> modifier)
        {
            lock (writeLock)
            {
                // Re-reads from disk before applying the change, so the change is made to the
                // latest file content rather than to a stale copy.
                ReloadFileData();
                modifier(Data);
                PerformWriteOperationInternal();
            }
        }

        /// <summary>
        /// Uses the parser created by ParseFile, so it must only run on an instance that has
        /// finished construction.
        /// </summary>
        private void ReloadFileData()
        {
            Encoding encoding = Encoding.Unicode; // v15 supports special chars for app names
            Data = parser.ReadFile(_appControlIniFilePath, encoding);
            if (Data.Sections.Count <= 0) // backwards compatibility
            {
                encoding = Encoding.UTF8;
                Data = parser.ReadFile(_appControlIniFilePath, encoding);
                if (Data.Sections.Count <= 0)
                {
                    throw new Exception("Failed to parse 'AppControl.ini' file");
                }
            }
            UnescapeAllCmdLines();
        }

        /// <summary>
        /// Writes to a .tmp file and then swaps it in with File.Replace, which keeps the previous
        /// file as .bak. File.Move is used when no target file exists yet. The caller must hold
        /// writeLock.
        /// </summary>
        private void PerformWriteOperationInternal()
        {
            string tempPath = _appControlIniFilePath + ".tmp";
            string backupPath = _appControlIniFilePath + ".bak";

            try
            {
                // Escape cmdline values before saving (for AutoIT compatibility)
                EscapeAllCmdLines();
                
                // Write to temp file first
                parser.WriteFile(tempPath, Data, Encoding.Unicode);

                // Atomic replacement
                if (File.Exists(_appControlIniFilePath))
                {
                    File.Replace(tempPath, _appControlIniFilePath, backupPath, true);
                }
                else
                {
                    File.Move(tempPath, _appControlIniFilePath);
                }
                _loadedData = (IniData)Data.Clone();
            }
            finally
            {
                // Data keeps the values as read, so a later save does not escape them twice
                UnescapeAllCmdLines();
                // Removes a leftover temp file when writing or replacing fails. Errors while
                // deleting are ignored so the original exception is kept.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }

        internal void PerformWriteOperation()
        {
            lock (writeLock)
            {
                PerformWriteOperationInternal();
            }
        }

        private DialogResult ShowError(string message, string title)
        {
            // Any loaded assembly whose name contains "test" switches to console output and
            // returns Cancel without showing a dialog, so no save is retried without a user.
            bool isTest = AppDomain.CurrentDomain.GetAssemblies()
                .Any(a => a.FullName.ToLowerInvariant().Contains("test"));
            
            if (isTest)
            {
                Console.WriteLine($"[ERROR] {title}: {message}");
                return DialogResult.Cancel;
            }

            return MessageBox.Show(message, title, MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// Thread-safe atomic file write operation. Uses Record-and-Replay pattern.
        /// NOTE: This should be deprecated in favor of AppControlIni.Modify()
        /// </summary>
        [Obsolete("Use AppControlIni.Modify() instead to ensure thread-safety and prevent lost updates in concurrent scenarios.")]
        internal void Write()
        {
            DialogResult res = DialogResult.Retry;
            // Repeats the whole record-and-replay save for as long as the user answers Retry in
            // the error dialog.
            while (res == DialogResult.Retry)
            {
                try
                {
                    lock (writeLock)
                    {
                        // RECORD phase: Capture user modifications
                        var currentModifications = new Dictionary<string, Dictionary<string, string>>();
                        // Snapshots every key currently in memory before Data is replaced by the
                        // copy on disk.
                        foreach (var section in Data.Sections)
                        {
                            currentModifications[section.SectionName] = new Dictionary<string, string>();
                            foreach (var key in section.Keys)
                            {
                                currentModifications[section.SectionName][key.KeyName] = key.Value;
                            }
                        }

                        // REPLAY phase: Load latest from disk and reapply modifications
                        ReloadFileData();

                        // Overlays the snapshot on the freshly loaded data: sections and keys are
                        // added or overwritten here, and those removed since the last load are
                        // removed again below.
                        foreach (string sectionName in currentModifications.Keys)
                        {
                            if (!Data.Sections.ContainsSection(sectionName))
                            {
                                Data.Sections.AddSection(sectionName);
                            }

                            foreach (var kvp in currentModifications[sectionName])
                            {
                                Data[sectionName][kvp.Key] = kvp.Value;
                            }
                        }

                        foreach (var section in _loadedData.Sections)
                        {
                            if (!currentModifications.ContainsKey(section.SectionName))
                            {
                                Data.Sections.RemoveSection(section.SectionName);
                                continue;
                            }

                            foreach (var key in section.Keys)
                            {
                                if (!currentModifications[section.SectionName].ContainsKey(key.KeyName))
                                {
                                    Data[section.SectionName].RemoveKey(key.KeyName);
                                }
                            }
                        }

                        PerformWriteOperationInternal();
                    }
                    res = DialogResult.OK;
                }
                catch (IOException ex)
                {
                    log.Error(Lang.Translate("V15", "ErrorSavingConfiguration"), ex);
                    res = ShowError(ex.Message, Lang.Translate("V15", "ErrorSavingConfiguration"));
                }
                catch (Exception ex)
                {
                    log.Error(Lang.Translate("V15", "ErrorSavingConfiguration"), ex);
                    res = ShowError(ex.Message, Lang.Translate("V15", "ErrorSavingConfiguration"));
                }
            }
        }

        /// <summary>
        /// Cleans up empty [AppX] sections and renumbers the rest of the apps.
        /// </summary>
        /// <returns>An instance of AppControlIni representing the cleaned configuration.</returns>
        public static AppControlIni Clean()
        {
            // Renumbers the sections, then drops empty trailing apps. Any failure is swallowed and
            // a plain fresh load is returned instead.
            try
            {
                lock (writeLock)
                {
                    // Ensure any loose app sections are numbered properly
                    PerformClean(Product.AppControlIniFilePath);

                    // Remove any empty app entirely from the file
                    var appControlIni = new AppControlIni();
                    appControlIni.RemoveEmptyAndFollowingSections();
                    return appControlIni;
                }
            }
            catch { }
            return new AppControlIni();
        }

        /// <summary>
        /// Thread-safe performing clean logic on the given file path.
        /// </summary>
        internal static void PerformClean(string filePath)
        {
            // The caller must hold writeLock. A missing file throws from File.Copy.
            string tempPath = filePath + ".cleaning.tmp";
            string backupPath = filePath + ".clean.bak";

            try
            {
                // Backup the original AppControl.ini for 11.0.X to v12.X migration
                string backup = filePath + ".v11.backup";
                // The .v11.backup copy is made only once and is never overwritten.
                if (!File.Exists(backup))
                {
                    File.Copy(filePath, backup);
                }

                var lineArray = File.ReadAllLines(filePath);
                var sb = new StringBuilder();
                var appNumber = 1;
                // Every line that starts with "[App" is renamed in file order: [App3], [App7]
                // become [App1], [App2]. All other lines are copied unchanged, and the result is
                // always written as UTF-16.
                foreach (string line in lineArray)
                {
                    var itemRead = line;
                    if (itemRead.StartsWith("[App"))
                    {
                        itemRead = "[App" + appNumber + "]";
                        appNumber++;
                    }

                    sb.AppendLine(itemRead);
                }

                File.WriteAllText(tempPath, sb.ToString(), Encoding.Unicode);
                File.Replace(tempPath, filePath, backupPath, true);
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Scans App1..App1000. The first section that is missing or has a blank appname causes it
        /// and every later numbered section to be removed. Example: App1, App2, App4 present means
        /// App4 is removed. The file is saved only if something was removed.
        /// </summary>
        internal bool RemoveEmptyAndFollowingSections()
        {
            var removed = false;
            var removeFollowingSections = false;

            // Identify and remove empty or reset-due-to-empty sections, up to 1000.
            for (var i = 1; i <= 1000; i++)
            {
                if (!Data.Sections.ContainsSection($"App{i}") || 
                    !Data[$"App{i}"].ContainsKey("appname") || 
                    string.IsNullOrEmpty(Data[$"App{i}"]["appname"].Trim()))
                {
                    removeFollowingSections = true;
                }

                if (removeFollowingSections && Data.Sections.ContainsSection($"App{i}"))
                {
                    Data.Sections.RemoveSection($"App{i}");
                    removed = true;
                }
            }

            if (removed)
            {
                PerformWriteOperation();
            }

            return removed;
        }

        /// <summary>
        /// Retrieves a list of applications from the AppControl configuration file that
        /// have an application number greater than the specified minimum application value.
        /// </summary>
        /// <param name="minApp">The minimum application number to filter by. Only applications with a number greater than this value will be returned.</param>
        /// <param name="filePath">The file path to the AppControl.ini file. If null or empty, uses the default path.</param>
        /// <returns>A list of ApplicationIni objects representing the filtered applications.</returns>
        internal static List<ApplicationIni> GetAppsGreaterThan(int minApp, string filePath = null)
        {
            var list = new List<ApplicationIni>();
            if (String.IsNullOrEmpty(filePath))
                filePath = Product.AppControlIniFilePath;
            AppControlIni appIni = new AppControlIni(filePath, true);
            int appNum;

            // The section name minus "App" must parse as an int, so "App07" counts as 7. Keys that
            // are absent come back null, except customiconpath, which becomes empty.
            var filteredSections = appIni.Data.Sections.Where(sec => sec.SectionName.StartsWith("App") && int.TryParse(sec.SectionName.Replace("App", ""), out appNum) && appNum > minApp);
            foreach (var section in filteredSections)
            {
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
                    customiconpath = kv["customiconpath"] ?? String.Empty
                });
            }
            return list;
        }

        /// <summary>
        /// Moves a section up or down by a specified number of positions.
        /// </summary>
        /// <param name="sectionNamesToMove"> The list of section name to move </param>
        /// <param name="N"> The number N </param>
        /// <param name="direction"> Should be -1 when moving up and 1 when moving down </param>
        /// <returns> Returns an instance of AppControlIni. </returns>
        public static AppControlIni Reorder(List<string> sectionNamesToMove, int N, int direction)
        {
            // Perform the reordering operation on the AppControlIni object
            PerformReorder(Product.AppControlIniFilePath, sectionNamesToMove, N, direction);
            return new AppControlIni(); // Return the updated AppControlIni object
        }

        /// <summary>
        /// Rewrites the file line by line. The first five App sections and any lines before the
        /// first header stay in place. Sections are not renumbered here, and every exception is
        /// swallowed.
        /// </summary>
        internal static void PerformReorder(string filePath, List<string> sectionNamesToMove, int N, int direction)
        {
            try
            {
                lock (writeLock)
                {
                    string tempPath = filePath + ".reorder.tmp";
                    string backupPath = filePath + ".reorder.bak";

                    try
                    {
                        int remaining = sectionNamesToMove.Count;
                        var lineArray = File.ReadAllLines(filePath);

                        var sb = new StringBuilder();
                        var added = new HashSet<string>();

                        var toKeep = new StringBuilder();
                        var toMove = new StringBuilder();
                        var posDetermined = new StringBuilder();

                        // Counts [App headers in file order, so the position is taken from the
                        // order in the file, not from the number in the header.
                        var appNumber = 0;
                        // At least once, we are in toKeep section.
                        var keep = false;
                        // At least once, we are in toMove sections.
                        var move = false;
                        // At least once, we are in the posDetermined section.
                        var pos = false;

                        // On the last section N, we turn posByNumber to True
                        bool posByNumber = false;
                        // We are done, we add everything.
                        bool done = false;

                        foreach (string line in lineArray)
                        {
                            if (line.StartsWith("[App"))
                            {
                                appNumber++;
                                keep = false;
                                move = false;
                                pos = false;
                            }

                            if (keep || done)
                            {
                                sb.AppendLine(line);
                            }
                            else if (move)
                            {
                                toMove.AppendLine(line);
                            }
                            else if (pos)
                            {
                                posDetermined.AppendLine(line);
                            }
                            else
                            {
                                // Skip the first 5 app
                                if (appNumber <= 5)
                                {
                                    keep = true;
                                    sb.AppendLine(line);
                                    continue;
                                }
                                var currentSection = "App" + appNumber;

                                // We are in section we should move
                                if (sectionNamesToMove.Contains(currentSection) && added.Contains(currentSection) == false)
                                {
                                    added.Add(currentSection);
                                    toMove.AppendLine(line);
                                    move = true;
                                    continue;
                                }

                                // What if we are in a section where N < X, but it is the last one.
                                if (appNumber == N)
                                {
                                    posByNumber = true;
                                }

                                // From section N onward, sections are held in posDetermined until
                                // every listed section has been collected.
                                if (posByNumber)
                                {
                                    // Once every listed section is collected, the buffers are
                                    // emitted and the rest of the file is copied unchanged.
                                    if (remaining.Equals(added.Count))
                                    {

                                        // Only move or shift section, not both (prevent index reloading)
                                        if (direction == -1) // Move up
                                        {
                                            sb.Append(toMove);
                                            sb.Append(posDetermined);
                                        }
                                        else if (direction == 1) // Move down
                                        {
                                            // When moving down and all targets were collected
                                            // before reaching N, section N itself stays in place,
                                            // and the following sections are handled as usual.
                                            if (appNumber == N) // Index can't get larger than N
                                            {
                                                keep = true;
                                                sb.AppendLine(line);
                                                continue;
                                            }
                                            else
                                            {
                                                sb.Append(posDetermined);
                                                sb.Append(toMove);
                                            }
                                        }

                                        sb.AppendLine(line);
                                        done = true;
                                    }
                                    else
                                    {
                                        posDetermined.AppendLine(line);
                                        pos = true;
                                    }
                                }
                                else
                                {
                                    keep = true;
                                    sb.AppendLine(line);
                                }
                            }
                        }

                        // The end of the file was reached before every target was found, so the
                        // buffers are flushed in the same order rules.
                        if (done == false)
                        {
                            if (direction == -1)
                            {
                                sb.Append(toMove);
                                sb.Append(posDetermined);
                            }
                            else if (direction == 1)
                            {
                                sb.Append(posDetermined);
                                sb.Append(toMove);
                            }
                        }

                        File.WriteAllText(tempPath, sb.ToString(), Encoding.Unicode);
                        File.Replace(tempPath, filePath, backupPath, true);
                    }
                    finally
                    {
                        if (File.Exists(tempPath))
                        {
                            try { File.Delete(tempPath); } catch { }
                        }
                    }
                }
            }
            catch { }
        }
    }
}
