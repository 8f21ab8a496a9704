using System.Collections.Generic;
using System.Drawing;
using IO = System.IO;

namespace Api.Applications.Repository
{
    class PublishedFolder : PublishedItem
    {
        /// <summary>
        /// The new directory name to display on generated application
        /// </summary>
        internal string NewName { get; set; } = string.Empty;

        /// <summary>
        /// Default constructor
        /// </summary>
        internal PublishedFolder()
        {
            // This set is also created by the field initializer, so it is created twice.
            this.ContainedApplicationSectionNames = new HashSet<string>();
        }

        /// <summary>
        /// Contains the application unique sections (aka: no duplicated application - containing more than 1 publishing server -
        /// will have more than 1 reference within this HashSet)
        /// </summary>
        internal HashSet<string> ContainedApplicationSectionNames = new HashSet<string>();

        /// <summary>
        /// The cached folder icon
        /// </summary>
        private Icon icon = null;

        internal override Icon Icon
        {
            get
            {
                if(this.icon == null)
                {
                    try
                    {
                        this.icon = Icon.ExtractAssociatedIcon(IO.Path.Combine(Product.UserDesktopFilesPath, @"icons\folder_table.ico"));
                    }
                    catch
                    {
                        // If default.ico is also missing, the exception leaves the getter.
                        this.icon = Icon.ExtractAssociatedIcon(IO.Path.Combine(Product.UserDesktopFilesPath, @"icons\default.ico"));
                    }
                }

                return this.icon;
            }
        }

        public override bool Equals(PublishedItem other)
        {
            if (other != null)
            {
                PublishedFolder publishedFolder = other as PublishedFolder;
                if (publishedFolder != null)
                {
                    // Folders are equal by Name only.
                    return publishedFolder.Name == Name;
                }
            }

            return false;
        }
    }
}
