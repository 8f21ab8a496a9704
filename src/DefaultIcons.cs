using System.Drawing;
using System.IO;

namespace Api
{
    /// <summary>
    /// Icons of the product's icons folder that stand for items without an icon of their own
    /// </summary>
    internal static class DefaultIcons
    {
        private static Icon folderLarge;

        /// <summary>
        /// The large folder icon, loaded once
        /// </summary>
        internal static Icon FolderLarge
        {
            get
            {
                if (folderLarge == null)
                {
                    folderLarge = new Icon(Path.Combine(Product.UserDesktopFilesPath, "icons", "folder.ico"));
                }

                return folderLarge;
            }
        }
    }
}
