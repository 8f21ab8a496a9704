/*
 * Placeholder item that GetAll puts under the key "Parent" when it lists a folder's contents, so a
 * view can offer a way back up. It supplies only a cached icon and an equality that matches any
 * other instance of this type.
 */
using System.Drawing;
using System.IO;

namespace Api.Applications.Repository
{
    /// <summary>
    /// Used as "special" item to align content with folders aspect
    /// </summary>
    internal class PublishedVirtualParentFolder : PublishedItem
    {
        private Icon icon;

        // image is small app image
        internal override Icon Icon
        {
            get
            {
                if(icon == null)
                {
                    try
                    {
                        icon = Icon.ExtractAssociatedIcon(Path.Combine(Product.UserDesktopFilesPath, "icons\\arrow_up.ico"));
                    }
                    catch
                    {
                        // If the arrow icon cannot be loaded, the default icon is used instead; an
                        // exception from this second load propagates to the caller.
                        icon = Icon.ExtractAssociatedIcon(Path.Combine(Product.UserDesktopFilesPath, "icons\\default.ico"));
                    }
                }

                return icon;
            }
        }

        public override bool Equals(PublishedItem other)
        {
            if (other != null && other is PublishedVirtualParentFolder)
            {
                return true;
            }

            return false;
        }
    }
}
