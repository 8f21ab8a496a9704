/*
 * Name and UTC last-write time shared by file and folder models.
 */
using System;

namespace Api
{
    public class FolderFileModel
    {
        public String Name { get; set; } = String.Empty;
        public DateTime LastWriteTimeUtc { get; set; } = DateTime.MinValue;
    }
}
