using Api.Applications.Helpers;
using log4net;
using System;
using System.Collections.Generic;
using System.Drawing;
using IO = System.IO;

namespace Api.Applications.Repository
{
    /// <summary>
    /// Contain all information about a given application
    /// </summary>
    class PublishedApplication : PublishedItem
    {
        #region Remote ID Section Keys

        /// <summary>
        /// The application N index
        /// </summary>
        internal int N;

        /// <summary>
        /// Get the remote id section key (eg: App1)
        /// </summary>
        internal string AppN { get { return "App" + N; } }

        /// <summary>
        /// Path to the application executable file
        /// </summary>
        internal string Path;

        /// <summary>
        /// Startup Directory
        /// </summary>
        internal string Startup;

        /// <summary>
        /// Application Command Line
        /// </summary>
        internal string CmdLine;

        /// <summary>
        /// Open the application with its window maximized ("yes" or "no")
        /// </summary>
        internal string Maximized;

        /// <summary>
        /// Open the application with its window minimized ("yes" or "no")
        /// </summary>
        internal string Minimized;

        /// <summary>
        /// Open the application with its window hidden
        /// </summary>
        internal string Hide;

        #endregion

        /// <summary>
        /// Application grouping (aka: node within the tree view)
        /// </summary>
        internal string Folder;

        /// <summary>
        /// Any custom custom icon path to get displayed producing this application
        /// </summary>
        internal string CustomIconPath;

        /// <summary>
        /// Retrieve the application icon path
        /// </summary>
        internal string IconPath
        {
            get
            {
                // Falls back to the executable path when no custom icon is set or the file does
                // not exist.
                if (string.IsNullOrEmpty(CustomIconPath) || !IO.File.Exists(CustomIconPath))
                {
                    return Path;
                }

                return CustomIconPath;
            }
        }

        /// <summary>
        /// The servers of this application
        /// </summary>
        internal HashSet<string> Servers = new HashSet<string>();

        /// <summary>
        /// Default constructor see <see cref="PublishedItem"/> and <see cref="PublishedApplication"/> for more details
        /// </summary>
        internal PublishedApplication()
        {
            N = 0;
            Folder = string.Empty;
        }

        /// <summary>
        /// Instantiate a copy constructor of the given <paramref name="publishedApplication"/>
        /// </summary>
        /// <param name="publishedApplication">The published application to copy from</param>
        internal PublishedApplication(PublishedApplication publishedApplication)
        {
            // Users, Groups and Servers are copied into new sets so changes on the copy do not
            // affect the source.
            N = publishedApplication.N;
            AllUsers = publishedApplication.AllUsers;
            Name = publishedApplication.Name;
            Path = publishedApplication.Path;
            Startup = publishedApplication.Startup;
            CmdLine = publishedApplication.CmdLine;
            Maximized = publishedApplication.Maximized;
            Minimized = publishedApplication.Minimized;
            Hide = publishedApplication.Hide;
            Folder = publishedApplication.Folder;
            CustomIconPath = publishedApplication.CustomIconPath;

            Users = new HashSet<string>(publishedApplication.Users);
            Groups = new HashSet<string>(publishedApplication.Groups);
            Servers = new HashSet<string>(publishedApplication.Servers);
        }

        private static readonly ILog log = LogManager.GetLogger(nameof(PublishedApplication));

        /// <summary>
        /// The internal cached icon (so we don't fetch it randomly many times)
        /// </summary>
        private Icon icon = null;

        internal override Icon Icon
        {
            get
            {
                // The icon is loaded once and cached; the first successful load is kept for the
                // object's lifetime.
                if(this.icon == null)
                {
                    string iconPath = IconPath;
                    // N from 1 to 5 replaces the icon path with a fixed product icon, ignoring
                    // Path and CustomIconPath.
                    switch (N)
                    {
                        case 1:
                            iconPath = IO.Path.Combine(Product.UserDesktopFilesPath, @"icons\desktop.ico");
                            break;

                        case 2:
                            iconPath = IO.Path.Combine(Product.UserDesktopFilesPath, @"icons\taskbar.ico");
                            break;

                        case 3:
                            iconPath = IO.Path.Combine(Product.UserDesktopFilesPath, @"icons\floatingpanel.ico");
                            break;

                        case 4:
                            iconPath = IO.Path.Combine(Product.UserDesktopFilesPath, @"icons\application_panel.ico");
                            break;

                        case 5:
                            iconPath = IO.Path.Combine(Product.UserDesktopFilesPath, @"icons\folder.ico");
                            break;
                    }

                    try
                    {
                        if (iconPath.EndsWith(".ico"))
                        {
                            // The icon is cloned before the temporary instance is disposed.
                            using (Icon fileIcon = new Icon(iconPath))
                            {
                                this.icon = (Icon)fileIcon.Clone();
                            }
                        }
                        else if (iconPath.EndsWith(".png") || iconPath.EndsWith(".jpg") || iconPath.EndsWith(".jpeg") || iconPath.EndsWith(".bmp") || iconPath.EndsWith(".gif"))
                        {
                            // Image files are converted into a 512 by 512 icon.
                            using (Image image = Image.FromFile(iconPath))
                            {
                                this.icon = ImageHelper.IconFromImage(image, 512, 512);
                            }
                        }
                        else
                        {
                            this.icon = Icon.ExtractAssociatedIcon(iconPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("failed to find icon", ex);

                        // Checks IconPath, not the overridden iconPath, so a folder path gets the
                        // large folder icon.
                        if (IO.Directory.Exists(IconPath))
                        {
                            log.Debug("IconPath directory exists => icon = DefaultIcons.FolderLarge");
                            this.icon = DefaultIcons.FolderLarge;
                        }
                        else
                        {
                            log.Debug("IconPath directory does not exist => default.ico");
                            // This fallback is not wrapped, so a missing default.ico throws out of
                            // the getter.
                            this.icon = Icon.ExtractAssociatedIcon(IO.Path.Combine(Product.UserDesktopFilesPath, @"icons\default.ico"));
                        }
                    }
                }

                return this.icon;
            }
        }

        public override bool Equals(PublishedItem other)
        {
            if (other != null)
            {
                PublishedApplication publishedApplication = other as PublishedApplication;
                if (publishedApplication != null)
                {
                    // Equality uses Name, Path, Startup and CmdLine only; N, Folder, users, groups
                    // and servers are ignored.
                    return publishedApplication.Name == Name && publishedApplication.Path == Path &&
                        publishedApplication.Startup == Startup && publishedApplication.CmdLine == CmdLine;
                }
            }

            return false;
        }
    }
}
