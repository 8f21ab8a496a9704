/*
 * File entry that adds location, size, timestamps, icon data, extension and description to the
 * shared name and last-write fields, with a copy constructor.
 */
using System;
using System.IO;

namespace Api
{
    public class FileModel : FolderFileModel
    {
        public string WorkingDirectory { get; set; } = String.Empty;
        public long Size { get; set; }
        /// <summary>
        /// Computed on each read; Path.Combine returns Name alone when Name is already a rooted
        /// path.
        /// </summary>
        public String FullPath { get { return Path.Combine(WorkingDirectory, Name); } }
        public DateTime AddedOn { get; set; } = DateTime.MinValue;
        public String Base64IconData { get; set; } = String.Empty;
        public String Sha256IconData { get; set; } = String.Empty;
        public String Extension { get; set; } = String.Empty;
        public String Description { get; set; } = String.Empty;

        public FileModel()
        {
        }

        public FileModel(FileModel fileModel)
        {
            // Every settable property is copied; FullPath needs no copy because it is derived from
            // WorkingDirectory and Name.
            Name = fileModel.Name;
            LastWriteTimeUtc = fileModel.LastWriteTimeUtc;
            WorkingDirectory = fileModel.WorkingDirectory;
            Size = fileModel.Size;
            AddedOn = fileModel.AddedOn;
            Base64IconData = fileModel.Base64IconData;
            Sha256IconData = fileModel.Sha256IconData;
            Extension = fileModel.Extension;
            Description = fileModel.Description;
        }
    }
}
