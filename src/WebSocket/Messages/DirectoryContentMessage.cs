using Api.WebSocket.Models;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Api.WebSocket.Messages
{
    /// <summary>
    /// Represent a message containing all file and folder from directory <see cref="RequestedDirectoryPath"/>
    /// </summary>
    public class DirectoryContentMessage : GenericMessage
    {
        /// <summary>
        /// For logging purpose
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(nameof(DirectoryContentMessage));

        /// <summary>
        /// The message type, for JSON deserialization purpose
        /// </summary>
        public override MessageType Type
        {
            get { return MessageType.DirectoryContent; }
        }

        /// <summary>
        /// The request type
        /// </summary>
        public DirectoryContentRequestMessage.RequestAction From { get; set; }

        /// <summary>
        /// The directory being content inside this message
        /// </summary>
        public string RequestedDirectoryPath { get; set; } = string.Empty;

        /// <summary>
        /// If not empty, this returned the proper case directory path (eg: requested 'c:/Windows/System32' could return 'C:\Windows\SYSTEM32',
        /// so to ensure equality between path comparison we could keep this raw value)
        /// </summary>
        public string DirectoryPath { get; set; } = string.Empty;

        /// <summary>
        /// True if the requested directory exists
        /// </summary>
        public bool DirectoryExists { get; set; }

        /// <summary>
        /// Icon data shared by files, each icon is sent only once.
        /// This returns shas and base64 icon data
        /// </summary>
        public Dictionary<string, string> IconShasToBase64IconData { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Returns all files (if <see cref="ForTreeView"/> is false)
        /// </summary>
        public HashSet<FileModel> Files { get; set; } = new HashSet<FileModel>();

        /// <summary>
        /// Returns all folders
        /// </summary>
        public HashSet<FolderModel> Folders { get; set; } = new HashSet<FolderModel>();

        /// <summary>
        /// If true, tells the controller to only send directory information so the tree view
        /// </summary>
        public bool ForTreeView { get; set; }

        /// <summary>
        /// Retrieve a <see cref="DirectoryContentMessage"/> instance
        /// </summary>
        /// <param name="path">the path where to analyse its content</param>
        /// <param name="forTreeView">if true, this message will only contain folder information</param>
        /// <returns>a fully loaded directory content message</returns>
        public static DirectoryContentMessage GetDirectoryContent(string path, bool forTreeView, out List<string> fileWithoutIconPaths)
        {
            fileWithoutIconPaths = new List<string>();
            DirectoryContentMessage directoryContentMessage = new DirectoryContentMessage()
            {
                RequestedDirectoryPath = path,
                ForTreeView = forTreeView,
            };

            // Builds a result for any path: if the directory is missing, DirectoryExists stays
            // false and both lists stay empty.
            var d = new DirectoryInfo(path);
            if (!Directory.Exists(path))
            {
                return directoryContentMessage;
            }

            DirectoryInfo directoryInfo = new DirectoryInfo(path);
            // The trailing backslash is trimmed so the full name matches paths without one; e.g.
            // "C:\Temp\" becomes "C:\Temp". A drive root such as "C:\" keeps it.
            directoryContentMessage.DirectoryPath = directoryInfo.Parent == null ? directoryInfo.FullName : directoryInfo.FullName.TrimEnd('\\');
            directoryContentMessage.DirectoryExists = true;

            try
            {
                // Tree view requests skip files entirely and list only folders.
                if (!forTreeView) // not optimized for only tree view
                {
                    foreach (string subFilePath in GetSubFiles(directoryInfo.FullName))
                    {
                        try
                        {
                            FileInfo fileInfo = new FileInfo(subFilePath);

                            /*~~Icon~~*/
                            FileModel file = null;
                            // Files whose icon is not yet known go out without one; their paths are
                            // returned so the icon can be sent later.
                            if (!IconManager.Instance.TryGetFileWithIcon(fileInfo.FullName, out FileModel fileWithIcon))
                            {
                                file = new FileModel()
                                {
                                    Name = fileInfo.Name,
                                    WorkingDirectory = Path.GetDirectoryName(fileInfo.FullName),
                                    LastWriteTimeUtc = fileInfo.LastWriteTimeUtc,
                                    Size = fileInfo.Length,
                                    Extension = fileInfo.Extension,
                                    Description = IconManager.GetFileDescription(fileInfo.FullName),
                                };
                                fileWithoutIconPaths.Add(fileInfo.FullName);
                            }
                            else
                            {
                                // A copy is made because the Base64 data is cleared below and must
                                // stay intact in the icon manager.
                                file = new FileModel(fileWithIcon);
                            }

                            // Identical icons are sent once: each file keeps only the SHA-256 key and
                            // the data sits in IconShasToBase64IconData.
                            if (!string.IsNullOrEmpty(file.Base64IconData))
                            {
                                string sha = IconManager.GetSha256(file.Base64IconData);
                                if (!directoryContentMessage.IconShasToBase64IconData.ContainsKey(sha))
                                {
                                    directoryContentMessage.IconShasToBase64IconData.Add(sha, file.Base64IconData);
                                }
                                file.Base64IconData = null;
                                file.Sha256IconData = sha;
                            }

                            directoryContentMessage.Files.Add(file);
                        }
                        catch (Exception ex)
                        {
                            // A file deleted or locked since it was listed is logged and left out.
                            log.Error("Couldn't read file [path: " + subFilePath + "]", ex);
                        }
                    }
                }
                /*~~Folders~~*/
                foreach (string folderPath in GetSubDirectories(directoryInfo.FullName))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(folderPath);
                    directoryContentMessage.Folders.Add(new FolderModel()
                    {
                        Name = Path.GetFileName(dirInfo.FullName),
                        ContainsFolder = GetSubDirectories(folderPath).Any(),
                        LastWriteTimeUtc = dirInfo.LastWriteTimeUtc
                    });
                }
            }
            catch (Exception ex)
            {
                // Entries gathered before the failure are kept and still returned.
                log.Error("An error occurred while retrieving directory content [path: " + path + "]", ex);
            }

            return directoryContentMessage;
        }

        /// <summary>
        /// Just a safe way to retrieve all folders (not throwing any exception if occurs)
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <returns></returns>
        private static List<string> GetSubDirectories(string directoryPath)
        {
            List<string> folders = new List<string>();
            try
            {
                // Each MoveNext is wrapped on its own so one unreadable entry is logged and
                // skipped without ending the listing; an enumerator that keeps failing ends it.
                using (var enumerator = Directory.EnumerateDirectories(directoryPath).GetEnumerator())
                {
                    bool enumerating = true;
                    bool failedBefore = false;
                    while (enumerating)
                    {
                        try
                        {
                            // After a failed MoveNext the loop tries once more; a second
                            // failure in a row ends the listing.
                            enumerating = enumerator.MoveNext();
                            failedBefore = false;
                            if (!enumerating)
                            {
                                break;
                            }

                            string current = enumerator.Current;
                            folders.Add(current);
                        }
                        catch (Exception ex)
                        {
                            log.Error("Couldn't retrieve folder", ex);
                            enumerating = !failedBefore;
                            failedBefore = true;
                        }
                    }
                }
            }
            catch (Exception ex) // if it occurs the reason is because we have no right to access the directoryPath
            {
                log.Error("An error occurred while retrieving folders [path: " + directoryPath + "]", ex);
            }

            return folders;
        }

        /// <summary>
        /// Just a safe way to retrieve all files (not throwing any exception if occurs)
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <returns></returns>
        private static List<string> GetSubFiles(string directoryPath)
        {
            List<string> files = new List<string>();
            try
            {
                // Each MoveNext is wrapped on its own so one unreadable entry is logged and
                // skipped without ending the listing; an enumerator that keeps failing ends it.
                using (var enumerator = Directory.EnumerateFiles(directoryPath).GetEnumerator())
                {
                    bool enumerating = true;
                    bool failedBefore = false;
                    while (enumerating)
                    {
                        try
                        {
                            enumerating = enumerator.MoveNext();
                            failedBefore = false;
                            if (!enumerating)
                            {
                                break;
                            }

                            string current = enumerator.Current;
                            files.Add(current);
                        }
                        catch (Exception ex)
                        {
                            log.Error("Couldn't retrieve file", ex);
                            enumerating = !failedBefore;
                            failedBefore = true;
                        }
                    }
                }
            }
            catch (Exception ex) // if it occurs the reason is because we have no right to access the directoryPath
            {
                log.Error("An error occurred while retrieving files [path: " + directoryPath + "]", ex);
            }

            return files;
        }
    }
}
