using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Api.Models;
using IniParser.Model;
using log4net;

namespace Api.Applications.Repository
{
    /// <summary>
    /// Single shared catalogue. Applications are keyed by section name ("App7") and folders by
    /// GetFolderKey; servers, users and groups map each name to the section names of its
    /// applications. Nothing is loaded until Reload is called.
    /// </summary>
    internal class PublishedItemRepository
    {
        private static readonly ILog log = LogManager.GetLogger("PublishedItemRepository");

        // singleton instance
        private static readonly PublishedItemRepository _instance = new PublishedItemRepository();
        /// <summary>
        /// Stays null until the first Reload. GetAppNMax, TryGetIniValue, TrySetIniValue and
        /// RemoveApplicationFromlIni dereference it, so Reload must run first.
        /// </summary>
        private AppControlIni appControlIni;

        /// <summary>
        /// Applications and folders share this dictionary. The "App" and "Folder" key prefixes keep
        /// the two kinds apart: "App7" is an application and "FolderTools" is a folder.
        /// </summary>
        private Dictionary<string, PublishedItem> _items = new Dictionary<string, PublishedItem>();
        private Dictionary<string, Server> _assignedServers = new Dictionary<string, Server>();
        private Dictionary<string, User> _assignedUsers = new Dictionary<string, User>();
        private Dictionary<string, Group> _assignedGroups = new Dictionary<string, Group>();
        private HashSet<string> _folderNames = new HashSet<string>();
        /// <summary>
        /// Folders that exist only in memory because no section names them. Reload keeps them only
        /// when keepEmptyFolders is true, because the file has no folder sections.
        /// </summary>
        private HashSet<string> _emptyVirtualFolderNames = new HashSet<string>();
        // Section names of all "all users" applications
        private HashSet<string> _allUserApplications = new HashSet<string>();

        /// <summary>
        /// These expose the live collections and are not snapshots, so a caller sees every later
        /// change.
        /// </summary>
        internal IReadOnlyDictionary<string, PublishedItem> Items { get { return _items; } }
        internal IReadOnlyDictionary<string, Server> AssignedServers { get { return _assignedServers; } }
        internal IReadOnlyDictionary<string, User> AssignedUsers { get { return _assignedUsers; } }
        internal IReadOnlyDictionary<string, Group> AssignedGroups { get { return _assignedGroups; } }
        internal IReadOnlyCollection<string> FolderNames { get { return _folderNames; } }
        internal IReadOnlyCollection<string> EmptyVirtualFolderNames { get { return _emptyVirtualFolderNames; } }
        internal IReadOnlyCollection<string> AllUserApplications { get { return _allUserApplications; } }
        public static PublishedItemRepository Instance { get { return _instance; } }

        // hidden constructor
        private PublishedItemRepository()
        {
        }

        // clear the repository from all data
        // then fills the repository with all Applications stored in Appcontrol.ini file
        internal void Reload(bool keepEmptyFolders = false)
        {
            // reload appControlIni data
            appControlIni = new AppControlIni(false);

            // Every index is rebuilt from the file. The empty virtual folder names are the only
            // state that can survive a reload.
            _items.Clear();
            _assignedServers.Clear();
            _assignedUsers.Clear();
            _assignedGroups.Clear();
            _allUserApplications.Clear();
            _folderNames.Clear();

            // if not keepEmptyFolder, delete virtual empty folders since there are no application containing them
            if (!keepEmptyFolders)
            {
                _emptyVirtualFolderNames.Clear();
            }

            // for each section App1, App2, etc
            foreach (SectionData section in appControlIni.Data.Sections)
            {
                string sectionName = section.SectionName;
                int n;

                // Only sections named "App" followed by an integer count. For example, "App12"
                // gives n = 12, while "App" alone or "AppX" is skipped.
                if (sectionName.StartsWith("App") && sectionName.Length > 3 && int.TryParse(sectionName.Substring(3), out n))
                {
                    // A section without an appname is skipped entirely. It adds no folder, server,
                    // user or group.
                    string appName = section.Keys["appname"] ?? string.Empty;

                    // there is an application name (and as a consequence a section) to analyse
                    if (!string.IsNullOrEmpty(appName))
                    {
                        string folderName = section.Keys["folder"] ?? string.Empty;

                        string allUsers = section.Keys["all_users"] ?? string.Empty;
                        // Only the exact lowercase "yes" marks an all-users application, so "Yes"
                        // or "YES" does not.
                        bool isAllUsers = "yes".Equals(allUsers);
                        string serverNames = section.Keys["servers"] ?? string.Empty;
                        string userNames = section.Keys["users"] ?? string.Empty;
                        string groupNames = section.Keys["groups"] ?? string.Empty;

                        HashSet<string> servers = new HashSet<string>();
                        HashSet<string> users = new HashSet<string>();
                        HashSet<string> groups = new HashSet<string>();

                        if (!string.IsNullOrEmpty(serverNames))
                        {
                            // Names are separated by ';' and duplicates collapse in the set. For
                            // example, "s1;s2;s1" gives {s1, s2}, and "s1;" also yields an empty
                            // name.
                            servers = new HashSet<string>(serverNames.Split(';'));
                        }

                        if (!string.IsNullOrEmpty(userNames))
                        {
                            users = new HashSet<string>(userNames.Split(';'));
                        }

                        if (!string.IsNullOrEmpty(groupNames))
                        {
                            groups = new HashSet<string>(groupNames.Split(';'));
                        }

                        // Store Application in items list
                        _items.Add("App" + n.ToString(), new PublishedApplication
                        {
                            N = n,
                            Name = appName,
                            Path = section.Keys["path"],
                            Startup = section.Keys["startup"],
                            CmdLine = section.Keys["cmdline"],
                            Users = users,
                            Groups = groups,
                            Servers = servers,
                            Maximized = section.Keys["maximized"],
                            Minimized = section.Keys["minimized"],
                            Hide = section.Keys["hide"],
                            AllUsers = allUsers,
                            Folder = folderName,
                            CustomIconPath = section.Keys["customiconpath"] ?? string.Empty,
                        });

                        // if folder is specified, add application to the folder list
                        if (!string.IsNullOrEmpty(folderName))
                        {
                            PublishedItem virtualFolder;
                            PublishedFolder folder;

                            // A folder object is created the first time a section names it. Later
                            // sections with the same folder reuse it, so one folder gathers all
                            // its applications.
                            if (!_items.TryGetValue(GetFolderKey(folderName), out virtualFolder) ||
                                (folder = virtualFolder as PublishedFolder) == null)
                            {
                                folder = new PublishedFolder() { Name = folderName };
                                _items.Add(GetFolderKey(folderName), folder);
                                _folderNames.Add(folderName);
                            }

                            // Folders hold section names such as "App7", not item keys.
                            folder.ContainedApplicationSectionNames.Add(sectionName);
                        }

                        // add servers in the server list
                        foreach (string server in servers)
                        {
                            Server serverObj;
                            // Each server name maps to one shared object, created on first use.
                            if (!_assignedServers.TryGetValue(server, out serverObj))
                            {
                                serverObj = new Server() { Name = server };
                                _assignedServers.Add(serverObj.Name, serverObj);
                            }

                            // add app name to the server's associated app list
                            if (!serverObj.AssociatedApplicationNames.Contains(sectionName))
                            {
                                serverObj.AssociatedApplicationNames.Add(sectionName);
                            }
                        }

                        // add users in the user list
                        foreach (string user in users)
                        {
                            User userObj;
                            // Users are created on first use, as with servers, so every user named
                            // in a section is indexed.
                            if (!_assignedUsers.TryGetValue(user, out userObj))
                            {
                                userObj = new User() { Name = user };
                                _assignedUsers.Add(userObj.Name, userObj);
                            }

                            // add app name to the user's associated app list
                            if (!userObj.AssociatedApplicationNames.Contains(sectionName))
                            {
                                userObj.AssociatedApplicationNames.Add(sectionName);
                            }
                        }

                        // add groups in the group list
                        foreach (string group in groups)
                        {
                            Group groupObj;
                            if (!_assignedGroups.TryGetValue(group, out groupObj))
                            {
                                groupObj = new Group() { Name = group };
                                _assignedGroups.Add(groupObj.Name, groupObj);
                            }

                            // add app name to the group's associated app list
                            if (!groupObj.AssociatedApplicationNames.Contains(sectionName))
                            {
                                groupObj.AssociatedApplicationNames.Add(sectionName);
                            }
                        }

                        // update all user applications list
                        if (isAllUsers)
                        {
                            // An application flagged "yes" is listed here by its section name.
                            if (!_allUserApplications.Contains(sectionName))
                            {
                                _allUserApplications.Add(sectionName);
                            }
                        }
                    }
                }
            }

            // add empty virtual folders to the repository
            if (keepEmptyFolders)
            {
                // Runs after the loop so folders that now also appear in a section are not added
                // twice. The ContainsKey and Contains checks keep Add from throwing in that case.
                foreach (string emptyFolder in _emptyVirtualFolderNames)
                {
                    string key = GetFolderKey(emptyFolder);
                    if (!_items.ContainsKey(key))
                    {
                        _items.Add(key, new PublishedFolder() { Name = emptyFolder });
                    }

                    if (!_folderNames.Contains(emptyFolder))
                    {
                        _folderNames.Add(emptyFolder);
                    }
                }
            }
        }

        /// <summary>
        /// For example, "Tools" gives "FolderTools". The prefix stops a folder key from matching an
        /// "AppN" key.
        /// </summary>
        internal static string GetFolderKey(string folderName)
        {
            return "Folder" + folderName;
        }

        /// <summary>
        /// Returns all appliations AND folders
        /// If folderName is not null, return all appliations AND folders contained in the folder
        /// WARNING: if folderName is not null, also return a keyed item corresponding to the parent folder
        /// </summary>
        internal Dictionary<string, PublishedItem> GetAll(string folderName)
        {
            // Keys differ by kind: applications use AppN, folders use their plain Name, and the
            // back entry uses "Parent".
            Dictionary<string, PublishedItem> result = new Dictionary<string, PublishedItem>();

            // folder parameter is filled, return all application contained in the folder
            if(!string.IsNullOrEmpty(folderName))
            {
                // add a returning value
                // this virtual akward object returns to parent folder
                result.Add("Parent", new PublishedVirtualParentFolder());

                PublishedItem virtualFolder;
                PublishedFolder folder;
                // An unknown folder name returns only the "Parent" entry.
                if (!FolderNames.Contains(folderName) || !_items.TryGetValue(GetFolderKey(folderName), out virtualFolder) ||
                    (folder = virtualFolder as PublishedFolder) == null)
                {
                    return result;
                }

                foreach (string appN in folder.ContainedApplicationSectionNames)
                {
                    // Every contained section name must be a key in _items, or the indexer throws.
                    result.Add(appN, _items[appN]);
                }

                return result;
            }
            
            // if folder parameter is null, return all applications and folders
            foreach (PublishedItem item in _items.Values)
            {
                PublishedApplication application = item as PublishedApplication;
                if(application != null)
                {
                    // Only top-level applications are returned here. Applications inside a folder
                    // are reached through that folder.
                    if (string.IsNullOrEmpty(application.Folder))
                    {
                        result.Add(application.AppN, application);
                    }
                }
                else
                {
                    PublishedFolder folder = item as PublishedFolder;
                    if (folder != null)
                    {
                        result.Add(folder.Name, folder);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// An empty name, an unknown name or any other assignment type gives an empty list. Each
        /// listed section name must be a key in _items.
        /// </summary>
        internal List<PublishedItem> GetAllAssignedTo(Assignment assignment)
        {
            List<PublishedItem> associatedItem = new List<PublishedItem>();
            if (string.IsNullOrEmpty(assignment.Name))
            {
                return associatedItem;
            }

            switch (assignment.Type)
            {
                case AssignmentType.User:
                    User user;
                    if (!_assignedUsers.TryGetValue(assignment.Name, out user))
                    {
                        return associatedItem;
                    }

                    foreach (string appN in user.AssociatedApplicationNames)
                    {
                        associatedItem.Add(_items[appN]);
                    }

                    break;
                case AssignmentType.Group:
                    Group group;
                    if (!_assignedGroups.TryGetValue(assignment.Name, out group))
                    {
                        return associatedItem;
                    }

                    foreach (string appN in group.AssociatedApplicationNames)
                    {
                        associatedItem.Add(_items[appN]);
                    }

                    break;
                case AssignmentType.Server:
                    Server server;
                    if (!_assignedServers.TryGetValue(assignment.Name, out server))
                    {
                        return associatedItem;
                    }

                    foreach (string appN in server.AssociatedApplicationNames)
                    {
                        associatedItem.Add(_items[appN]);
                    }

                    break;
            }

            return associatedItem;
        }

        /// <summary>
        /// The users and groups of the applications that the folder holds (UpdateIni gives them
        /// all the same ones). An unknown or empty folder gives an empty list.
        /// </summary>
        internal List<Assignment> GetAssignementsOfFolder(string folderName)
        {
            List<Assignment> assignments = new List<Assignment>();
            PublishedItem virtualFolder;
            PublishedFolder folder;
            if (string.IsNullOrEmpty(folderName) || !_items.TryGetValue(GetFolderKey(folderName), out virtualFolder) ||
                (folder = virtualFolder as PublishedFolder) == null)
            {
                return assignments;
            }

            foreach (string appN in folder.ContainedApplicationSectionNames)
            {
                PublishedItem item;
                if (_items.TryGetValue(appN, out item))
                {
                    IEnumerable<Assignment> itemAssignments = item.Users.Select(user => new Assignment() { Name = user, Type = AssignmentType.User })
                        .Concat(item.Groups.Select(group => new Assignment() { Name = group, Type = AssignmentType.Group }));
                    foreach (Assignment assignment in itemAssignments)
                    {
                        if (!assignments.Contains(assignment))
                        {
                            assignments.Add(assignment);
                        }
                    }
                }
            }

            return assignments;
        }

        // add a new application to Ini File and repository
        internal void Add(PublishedApplication application)
        {
            // add application to Ini file
            AddNewApplicationToIni(application);
            //update repository
            Instance._items.Add(application.AppN, application);
            // UpdateRepository links the new application to its users, groups, servers and folder.
            // It relies on N having been set by AddNewApplicationToIni, which happens first.
            UpdateRepository(application);
        }

        /// <summary>
        /// This changes only the in-memory ini data. Nothing reaches the file until WriteIni is
        /// called. Unlike Add, it keeps the application's own users, groups and all_users values.
        /// </summary>
        internal void GenerateFullApplicationToIniData(PublishedApplication application)
        {
            // new AppN is derived from AppN max and is incremented
            // GetAppNMax never returns less than 5. For example, sections App2 and App9 give
            // App10, and only App1 to App3 give App6.
            int newIndex = GetAppNMax() + 1;

            application.N = newIndex;
            string newSectionName = application.AppN;

            appControlIni.Data.Sections.AddSection(newSectionName);

            appControlIni.Data[newSectionName].AddKey("appname", application.Name);
            appControlIni.Data[newSectionName].AddKey("path", application.Path);
            appControlIni.Data[newSectionName].AddKey("startup", application.Startup);
            appControlIni.Data[newSectionName].AddKey("cmdline", application.CmdLine);
            appControlIni.Data[newSectionName].AddKey("groups", string.Join(";", application.Groups));
            appControlIni.Data[newSectionName].AddKey("users", string.Join(";", application.Users));
            appControlIni.Data[newSectionName].AddKey("maximized", application.Maximized);
            appControlIni.Data[newSectionName].AddKey("minimized", application.Minimized);
            appControlIni.Data[newSectionName].AddKey("hide", application.Hide);
            appControlIni.Data[newSectionName].AddKey("all_users", application.AllUsers);
            appControlIni.Data[newSectionName].AddKey("folder", application.Folder);
            appControlIni.Data[newSectionName].AddKey("customiconpath", application.CustomIconPath);
        }

        internal void WriteIni()
        {
            appControlIni.Write();
        }

        /// <summary>
        /// The result of Modify replaces the cached ini. A new application always starts with no
        /// users or groups and all_users "no".
        /// </summary>
        private void AddNewApplicationToIni(PublishedApplication application)
        {
            // new AppN is derived from AppN max and is incremented
            int newIndex = GetAppNMax() + 1;

            application.N = newIndex;
            // This keeps the flag in line with the "no" written below, so UpdateRepository leaves
            // the application out of the all-users set.
            application.IsAllUsers = false;
            string newSectionName = application.AppN;

            appControlIni = AppControlIni.Modify(delegate (IniData data)
            {
                data.Sections.AddSection(newSectionName);

                data[newSectionName].AddKey("appname", application.Name);
                data[newSectionName].AddKey("path", application.Path);
                data[newSectionName].AddKey("startup", application.Startup);
                data[newSectionName].AddKey("cmdline", application.CmdLine);
                data[newSectionName].AddKey("groups", "");
                data[newSectionName].AddKey("users", "");
                data[newSectionName].AddKey("maximized", application.Maximized);
                data[newSectionName].AddKey("minimized", application.Minimized);
                data[newSectionName].AddKey("hide", application.Hide);
                data[newSectionName].AddKey("all_users", "no");
                data[newSectionName].AddKey("folder", application.Folder);
                data[newSectionName].AddKey("customiconpath", application.CustomIconPath);

                // if the folder has assignments, copy group and user share to the new app
                if (!string.IsNullOrEmpty(application.Folder))
                {
                    List<Assignment> assignments = GetAssignementsOfFolder(application.Folder);
                    if (assignments != null)
                    {
                        data[newSectionName]["groups"] = assignments.GetValue(AssignmentType.Group);
                        data[newSectionName]["users"] = assignments.GetValue(AssignmentType.User);
                    }
                }
            });
        }

        // update an application in Ini File and repository
        internal void Update(PublishedItem item)
        {
            // update application in Ini file (write to Ini and update CustomAppControl)
            UpdateIni(item);

            //update repository
            UpdateRepository(item);
        }

        /// <summary>
        /// An application has every key rewritten from its item. A folder has no section of its
        /// own, so its users, groups, all_users and name are copied onto each contained section.
        /// </summary>
        private void UpdateIni(PublishedItem item)
        {
            // creating common values
            string users = string.Join(";", item.Users);
            // These use the same ';' format that Reload splits. For example, {"a","b"} gives
            // "a;b".
            string groups = string.Join(";", item.Groups);

            PublishedApplication application;

            if ((application = item as PublishedApplication) != null)
            {
                // Update an application
                string servers = string.Join(";", application.Servers);

                // This is the same section name as AppN, rebuilt from N.
                string sectionName = "App" + application.N.ToString();

                string allUsers = application.AllUsers;

                appControlIni = AppControlIni.Modify(delegate (IniData data)
                {
                    data[sectionName]["appname"] = application.Name;
                    data[sectionName]["path"] = application.Path;
                    data[sectionName]["startup"] = application.Startup;
                    data[sectionName]["cmdline"] = application.CmdLine;
                    data[sectionName]["maximized"] = application.Maximized;
                    data[sectionName]["minimized"] = application.Minimized;
                    data[sectionName]["hide"] = application.Hide;
                    data[sectionName]["folder"] = application.Folder;
                    data[sectionName]["customiconpath"] = application.CustomIconPath;
                    data[sectionName]["groups"] = groups;
                    data[sectionName]["users"] = users;
                    data[sectionName]["servers"] = servers;
                    data[sectionName]["all_users"] = allUsers;
                });

            }
            else
            {
                PublishedFolder folder;

                // Update a folder
                if((folder = item as PublishedFolder) != null)
                {
                    appControlIni = AppControlIni.Modify(delegate (IniData data)
                    {
                        foreach (string appName in folder.ContainedApplicationSectionNames)
                        {
                            data[appName]["groups"] = groups;
                            data[appName]["users"] = users;
                            data[appName]["all_users"] = folder.AllUsers;
                            data[appName]["folder"] = folder.Name;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// A folder takes one of three paths: rename, membership sync of a known folder, or
        /// creation of a new empty virtual folder. An application has its all-users, user, group,
        /// server and folder indexes brought in line with the item.
        /// </summary>
        private void UpdateRepository(PublishedItem item)
        {
            PublishedFolder folder;
            if ((folder = item as PublishedFolder) != null)
            {
                // move folder or rename an existing folder to an existing folder (only possible to do so via GUI, not via file edition)
                // if there is a newName, check it doesn't already exists, moving all folders and app to and old folders to the new one
                if (!string.IsNullOrEmpty(folder.NewName))
                {
                    // check that new name does not already exist. If so it's like a merge which is not allowed
                    PublishedItem destinationItem;
                    // A rename onto an existing folder would be a merge. It is logged and nothing
                    // changes.
                    if (_folderNames.Contains(folder.NewName) || _items.TryGetValue(GetFolderKey(folder.NewName), out destinationItem))
                    {
                        log.Error("Cannot update folder " + folder.Name + " since " + folder.NewName + " already exists");
                        return;
                    }

                    // move apps to the new folder and update ini
                    foreach (string sectionName in folder.ContainedApplicationSectionNames)
                    {
                        PublishedItem containedItem;
                        PublishedApplication containedApp;
                        if (_items.TryGetValue(sectionName, out containedItem) && (containedApp = containedItem as PublishedApplication) != null)
                        {
                            // Each contained application is written back to the ini with the new
                            // folder name before the keys are swapped.
                            containedApp.Folder = folder.NewName;
                            UpdateIni(containedApp);
                        }
                    }

                    // add new folder to lists and remove old folder
                    _items.Add(GetFolderKey(folder.NewName), new PublishedFolder()
                    {
                        Name = folder.NewName,
                        ContainedApplicationSectionNames = new HashSet<string>(folder.ContainedApplicationSectionNames),
                    });
                    // The new folder is a fresh object holding a copy of the section names. The
                    // passed folder object is not stored.
                    _folderNames.Add(folder.NewName);

                    // The old key is removed only after the new entry exists.
                    _items.Remove(GetFolderKey(folder.Name));
                    _folderNames.Remove(folder.Name);
                    
                    // if it's a virtual empty folder, update its name
                    if(_emptyVirtualFolderNames.Contains(folder.Name))
                    {
                        _emptyVirtualFolderNames.Remove(folder.Name);
                        _emptyVirtualFolderNames.Add(folder.NewName);
                    }
                }
                // browse item's apps to see if there are added o removed apps to the folder.
                // this case is used when a folder is dragged in apps.
                else if (_folderNames.Contains(folder.Name))
                {
                    // update contained app folders
                    foreach (PublishedItem candidateItem in _items.Values)
                    {
                        // The folder's section name set is the authority here. Each application's
                        // Folder is set to match it, and every application is rewritten even when
                        // unchanged.
                        PublishedApplication candidate;
                        if ((candidate = candidateItem as PublishedApplication) != null)
                        {
                            // if contained in the folder but not referencing it, set its folder
                            if (folder.ContainedApplicationSectionNames.Contains(candidate.AppN) && !(folder.Name.Equals(candidate.Folder)))
                            {
                                candidate.Folder = folder.Name;
                            }

                            // if the app is not in the folder anymore but still referenced as a folder
                            if (!folder.ContainedApplicationSectionNames.Contains(candidate.AppN) && folder.Name.Equals(candidate.Folder))
                            {
                                candidate.Folder = string.Empty;
                            }

                            // update Ini even if there is no change to cover folder creation after an app has already been created
                            UpdateIni(candidate);
                        }
                    }

                    // if the folder was visible only because it was empty, remove it from the the virtual empty folder list
                    if (folder.ContainedApplicationSectionNames.Count > 0)
                    {
                        // Whether the folder stays a virtual empty folder depends only on its
                        // application count after the drop.
                        _emptyVirtualFolderNames.Remove(folder.Name);
                    }
                    // if by dnd the virtual empty folder becomes empty again, readd it to the virtual empty folder list
                    else
                    {
                        _emptyVirtualFolderNames.Add(folder.Name);
                    }
                }
                // if the folder doesn't exist yet, add the folder to the repository, as a virtual empty folder
                else
                {
                    // An empty name is ignored. The passed object itself is stored, and the folder
                    // lasts only in memory until an application names it.
                    if (!string.IsNullOrEmpty(folder.Name))
                    {
                        _emptyVirtualFolderNames.Add(folder.Name);
                        _folderNames.Add(folder.Name);
                        _items.Add(GetFolderKey(folder.Name), folder);
                    }
                }
            }

            PublishedApplication application;
            if ((application = item as PublishedApplication) != null)
            {
                // update user applications
                if (application.IsAllUsers)
                {
                    // Membership in the all-users set follows IsAllUsers, not the AllUsers string.
                    _allUserApplications.Add(application.AppN);
                }
                else
                {
                    _allUserApplications.Remove(application.AppN);
                }

                // update users
                foreach (User associatedUser in _assignedUsers.Values)
                {
                    // Only users already indexed are updated here. Unlike servers, a name in
                    // application.Users that has no User object is not created (see AddUser).
                    if (associatedUser.AssociatedApplicationNames.Contains(application.AppN) && !application.Users.Contains(associatedUser.Name))
                    {
                        associatedUser.AssociatedApplicationNames.Remove(application.AppN);
                    }

                    if (!associatedUser.AssociatedApplicationNames.Contains(application.AppN) && application.Users.Contains(associatedUser.Name))
                    {
                        associatedUser.AssociatedApplicationNames.Add(application.AppN);
                    }
                }

                // update groups
                foreach (Group associatedGroup in _assignedGroups.Values)
                {
                    if (associatedGroup.AssociatedApplicationNames.Contains(application.AppN) && !application.Groups.Contains(associatedGroup.Name))
                    {
                        associatedGroup.AssociatedApplicationNames.Remove(application.AppN);
                    }

                    if (!associatedGroup.AssociatedApplicationNames.Contains(application.AppN) && application.Groups.Contains(associatedGroup.Name))
                    {
                        associatedGroup.AssociatedApplicationNames.Add(application.AppN);
                    }
                }

                // update servers already listed
                foreach (Server associatedServer in _assignedServers.Values)
                {
                    if (associatedServer.AssociatedApplicationNames.Contains(application.AppN) && !application.Servers.Contains(associatedServer.Name))
                    {
                        associatedServer.AssociatedApplicationNames.Remove(application.AppN);
                    }

                    if (!associatedServer.AssociatedApplicationNames.Contains(application.AppN) && application.Servers.Contains(associatedServer.Name))
                    {
                        associatedServer.AssociatedApplicationNames.Add(application.AppN);
                    }
                }

                // add servers not listed yet
                foreach (string serverName in application.Servers)
                {
                    // An unknown server is created with this application as its only entry.
                    if (!_assignedServers.ContainsKey(serverName))
                    {
                        _assignedServers.Add(serverName, new Server() { Name=serverName, AssociatedApplicationNames = new HashSet<string> { application.AppN } });
                    }
                }

                // folders
                // update contained app folders
                foreach (string folderName in _folderNames)
                {
                    PublishedItem virtualfolder;
                    PublishedFolder candidate;
                    // Here the application's Folder is the authority, and each folder's set is
                    // adjusted to match. Emptiness is checked again for every folder, so a folder
                    // left by this move becomes a virtual empty folder.
                    if (_items.TryGetValue(GetFolderKey(folderName),out virtualfolder))
                    {
                        if((candidate = virtualfolder as PublishedFolder)!=null)
                        {
                            // if not contained in the folder anymore, remove from folder
                            if (candidate.ContainedApplicationSectionNames.Contains(application.AppN) && !(candidate.Name.Equals(application.Folder)))
                            {
                                candidate.ContainedApplicationSectionNames.Remove(application.AppN);
                            }

                            // if the app is not in the folder anymore but should be
                            if (!candidate.ContainedApplicationSectionNames.Contains(application.AppN) && candidate.Name.Equals(application.Folder))
                            {
                                candidate.ContainedApplicationSectionNames.Add(application.AppN);
                            }


                            // if an folder becomes not empty again without any renaming action, remove from empty virtual folder list
                            if (candidate.ContainedApplicationSectionNames.Count > 0)
                            {
                                _emptyVirtualFolderNames.Remove(folderName);
                            }
                            else
                            {
                                _emptyVirtualFolderNames.Add(folderName);
                            }
                        }
                    }
                }

                // if application has a new folder (created on drag'n drop) update data
                if (!string.IsNullOrEmpty(application.Folder) && !_folderNames.Contains(application.Folder))
                {
                    // A folder named by the application but not yet known is created holding it.
                    // Because it is not empty, it is not marked virtual.
                    _folderNames.Add(application.Folder);
                    _items.Add(GetFolderKey(application.Folder), new PublishedFolder()
                    {
                        Name = application.Folder,
                        ContainedApplicationSectionNames = new HashSet<string> { application.AppN },
                    });
                }
            }
        }

        /// <summary>
        /// Reload rebuilds every index from the file and drops empty virtual folders, since it uses
        /// the default keepEmptyFolders. With reloadRepository false, the in-memory indexes still
        /// list the removed section until a later Reload.
        /// </summary>
        internal void Remove(string appN, bool cleanReorderIniAfter = true, bool reloadRepository = true)
        {
            RemoveApplicationFromlIni(appN, cleanReorderIniAfter);
            if (reloadRepository)
            {
                Reload();
            }
        }

        /// <summary>
        /// Only an empty folder is removed. A folder that still holds applications, or an unknown
        /// name, is left alone without notice.
        /// </summary>
        internal void RemoveEmptyFolder(string folderName)
        {
            PublishedItem virtualFolder;
            PublishedFolder folder;

            string folderKey = GetFolderKey(folderName);
            if (!_folderNames.Contains(folderName) || !_items.TryGetValue(folderKey, out virtualFolder) ||
                (folder = virtualFolder as PublishedFolder) == null ||
                folder.ContainedApplicationSectionNames.Count > 0)
            {
                return;
            }

            _folderNames.Remove(folderName);
            _items.Remove(folderKey);
            _emptyVirtualFolderNames.Remove(folderName);
        }

        private void RemoveApplicationFromlIni(string appN, bool cleanReorderAfter = true)
        {
            // An unknown section changes nothing, and Clean is not run.
            if(appControlIni.Data.Sections.ContainsSection(appN))
            {
                appControlIni = AppControlIni.Modify(delegate (IniData data)
                {
                    data.Sections.RemoveSection(appN);
                });

                if (cleanReorderAfter)
                {
                    appControlIni = AppControlIni.Clean();
                }
            }
        }
        
        // get the highest AppN value from AppControl.ini
        internal int GetAppNMax()
        {
            // This is the floor, so new sections are never numbered below App6.
            int appNMax = 5;
            foreach(SectionData section in appControlIni.Data.Sections)
            {
                int appSectionIndex;
                // A bare "App" yields an empty string, which fails TryParse and is skipped.
                if(section.SectionName.StartsWith("App") && int.TryParse(section.SectionName.Substring(3, section.SectionName.Length - 3), out appSectionIndex) && appSectionIndex > appNMax)
                {
                    appNMax = appSectionIndex;
                }
            }

            return appNMax;
        }

        /// <summary>
        /// Get the app control value according to section name and key name
        /// </summary>
        internal bool TryGetIniValue(string sectionName, string keyName, out string keyValue)
        {
            bool isGot = true;
            keyValue = string.Empty;

            // Any exception while reading is logged and returns false, leaving keyValue empty.
            try
            {
                keyValue = appControlIni.Data[sectionName][keyName];
            }
            catch (Exception e)
            {
                log.Error("An error occurred while trying to get AppControl value [section $" + sectionName + ", key: " + keyName + "]", e);
                isGot = false;
            }

            return isGot;
        }

        /// <summary>
        /// Set the app control value according to section name and key name
        /// </summary>
        internal bool TrySetIniValue(string sectionName, string keyName, string keyValue, bool write = true)
        {
            bool isSet = true;

            try
            {
                // With write false, the value changes only in memory until WriteIni or a later
                // write. If the write fails, false is returned but the in-memory value has already
                // changed.
                appControlIni.Data[sectionName][keyName] = keyValue;
                if(write)
                {
                    appControlIni.Write();
                }
            }
            catch (Exception e)
            {
                log.Error("An error occurred while trying to set AppControl value [section $" + sectionName + ", key: " + keyName + ", value: " + keyValue + "]", e);
                isSet = false;
            }

            return isSet;
        }

        /// <summary>
        /// Add a new user to users list
        /// </summary>
        internal void AddUser(string name)
        {
            // do nothing if name is not valid or if the name is already used by a user
            if (string.IsNullOrEmpty(name) || _assignedUsers.ContainsKey(name))
            {
                return;
            }

            // add new user to the list
            _assignedUsers.Add(name, new User() { Name = name });
        }

        internal void AddGroup(string name)
        {
            // do nothing if name is not valid or if the name is already used by a group
            if (string.IsNullOrEmpty(name) || _assignedGroups.ContainsKey(name))
            {
                return;
            }

            // add new group to the list
            _assignedGroups.Add(name, new Group() { Name = name });
        }

        /// <summary>
        /// Only the file is reordered and cleaned. The in-memory items keep their old section names
        /// until the next Reload.
        /// </summary>
        internal void Reorder(List<SectionObject> objectsToReorder, SectionObject referenceObject, int direction)
        {
            // reference index is the apps visibility group index of the apps (it indentifies as well section key in AppControl.ini)
            // the new app value from reference index align with folder index value (if folder) (multiple new App Value <=> one folder index)
            int referenceIndex = 0;
            List<string> appsSectionNames = new List<string>();
            
            // find reference index
            if(SectionObjectType.Application.Equals(referenceObject.Type))
            {
                // For an application reference, the reference index is its N. For example, "App12"
                // gives 12.
                if(!referenceObject.Name.StartsWith("App") || referenceObject.Name.Length <= 3 || !int.TryParse(referenceObject.Name.Substring(3), out referenceIndex))
                {
                    return;
                }
            }
            else if(SectionObjectType.Folder.Equals(referenceObject.Type))
            {
                PublishedItem virtualFolder;
                PublishedFolder folder;

                // A folder reference needs at least one contained application, whose N is used as
                // the reference.
                if(!_items.TryGetValue(GetFolderKey(referenceObject.Name), out virtualFolder) || (folder = virtualFolder as PublishedFolder) == null || folder.ContainedApplicationSectionNames.Count <= 0)
                {
                    return;
                }

                // get the AppN values of the folder's applications
                IEnumerable<int> appNumbers = from appN in folder.ContainedApplicationSectionNames select int.Parse(appN.Substring(3));

                // if asked direction is bottom, reference is the last application of the folder
                if (direction >= 0)
                {
                    // A direction of zero is treated the same as a positive (bottom) direction.
                    referenceIndex = appNumbers.Max();
                }
                // if asked direction is top, reference is the first application of the folder
                else
                {
                    referenceIndex = appNumbers.Min();
                }
            }
            else
            {
                log.Error("Cannot reorder items from this reference object " + referenceObject?.ToString());
                return;
            }

            // get index of objets to reorder
            foreach(SectionObject objectToReorder in objectsToReorder)
            {
                // if the element to reorder is an application add the appControl SectionName
                if (SectionObjectType.Application.Equals(objectToReorder.Type))
                {
                    appsSectionNames.Add(objectToReorder.Name);
                }
                // if the element to reorder is a folder add all applications contained in aphabetical order
                else
                {
                    PublishedItem virtualFolder;
                    PublishedFolder folder;
                    if (SectionObjectType.Folder.Equals(objectToReorder.Type) &&
                        _items.TryGetValue(GetFolderKey(objectToReorder.Name), out virtualFolder) &&
                        (folder = virtualFolder as PublishedFolder) != null)
                    {
                        // Section names are sorted as strings, so "App10" comes before "App2".
                        IEnumerable<string> ordered = from appN in folder.ContainedApplicationSectionNames orderby appN select appN;
                        appsSectionNames.AddRange(ordered);
                    }
                }
            }

            // A reference index of 0 means none was found, so an "App0" reference is also ignored.
            if(appsSectionNames.Count==0 || referenceIndex == 0)
            {
                return;
            }

            // do reorder
            AppControlIni.Reorder(appsSectionNames, referenceIndex, direction);

            // and clean ini
            appControlIni = AppControlIni.Clean();
        }
    }   
}
