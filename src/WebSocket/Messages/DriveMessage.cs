using System;
using System.Collections.Generic;

namespace Api.WebSocket.Messages
{
    /// <summary>
    /// The message containing all local machine drives
    /// </summary>
    public class DriveMessage : GenericMessage
    {
        /// <summary>
        /// Returns available drives
        /// </summary>
        public HashSet<string> DriveLetters { get; set; } = new HashSet<string>();

        public override MessageType Type
        {
            get { return MessageType.Drive; }
        }

        /// <summary>
        /// Returns an up-to-date instance of <see cref="DriveMessage"/>
        /// </summary>
        /// <returns>returns an up-to-date instance of <see cref="DriveMessage"/></returns>
        public static DriveMessage GetDrives()
        {
            string[] logicalDrives = Environment.GetLogicalDrives();

            DriveMessage drives = new DriveMessage();
            foreach (string drive in logicalDrives)
            {
                // Removes the third character, turning "C:\" into "C:".
                drives.DriveLetters.Add(drive.Remove(2, 1));
            }

            return drives;
        }
    }
}
