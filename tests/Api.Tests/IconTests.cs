/*
 * Tests the icon helpers against the shipped icons folder and a private temporary folder. The
 * constructor creates the temporary folder and Dispose deletes it, so each test gets an empty
 * folder of its own. The tests cover single-icon extraction, base64 listing by file name, the
 * background filling of missing icons for a directory listing, and the icon a published
 * application falls back to.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Api.Applications.Helpers;
using Api.Applications.Repository;
using Api.WebSocket.Messages;
using Xunit;

namespace Api.Tests
{
    public class IconTests : IDisposable
    {
        private static readonly string IconsPath = Path.Combine(Product.UserDesktopFilesPath, "icons");
        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no hyphens, so runs never share or reuse a
        /// folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "api-icons-" + Guid.NewGuid().ToString("N"));

        public IconTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The delete is recursive because tests copy files into the folder.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void IconExtractor_gives_a_single_png_image_ico_or_null()
        {
            byte[] bytes = IconExtractor.GetIconBytes(Path.Combine(IconsPath, "default.ico"));

            Assert.Equal(new byte[] { 0, 0, 1, 0, 1, 0, 32, 32 }, new ArraySegment<byte>(bytes, 0, 8));
            // 22 is the 6-byte ICO header plus one 16-byte directory entry, so the size field read
            // at offset 14 must equal everything after it, which is one embedded image.
            Assert.Equal(bytes.Length - 22, BitConverter.ToUInt16(bytes, 14));
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new ArraySegment<byte>(bytes, 22, 4));
            // A file that does not exist gives null instead of throwing.
            Assert.Null(IconExtractor.GetIconBytes(Path.Combine(folder, "missing.exe")));
        }

        [Fact]
        public void GetIconsFromDirectory_gives_each_file_in_base64_by_name()
        {
            var icons = ImageHelper.GetIconsFromDirectory(IconsPath);

            // The shipped icons folder is expected to hold exactly 8 files, so adding or removing
            // an icon changes this count.
            Assert.Equal(8, icons.Count);
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(IconsPath, "folder.ico"))), icons["folder.ico"]);
            // A folder that does not exist gives an empty result instead of throwing.
            Assert.Empty(ImageHelper.GetIconsFromDirectory(Path.Combine(folder, "missing")));
        }

        [Fact]
        public void IconManager_fills_in_the_icons_that_a_directory_content_lacks()
        {
            File.Copy(Path.Combine(IconsPath, "default.ico"), Path.Combine(folder, "tool.ico"));
            // The copied icon has no icon data yet, so it is the only path reported as lacking
            // one.
            DirectoryContentMessage.GetDirectoryContent(folder, false, out var withoutIcon);
            Assert.Equal(new[] { Path.Combine(folder, "tool.ico") }, withoutIcon);

            foreach (string path in withoutIcon)
            {
                IconManager.Instance.FilePathsWithoutIcon.Add(path);
            }
            // The manager fills icons asynchronously, so the test polls every 50 ms for up to 10
            // seconds; if the icon never arrives, the checks below fail.
            var watch = Stopwatch.StartNew();
            while (!IconManager.Instance.TryGetFileWithIcon(withoutIcon[0], out _) && watch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(50);
            }

            var content = DirectoryContentMessage.GetDirectoryContent(folder, false, out withoutIcon);
            Assert.Empty(withoutIcon);
            FileModel file = Assert.Single(content.Files);
            // The icon is not sent inline; it is shared through the map keyed by its SHA-256.
            Assert.Null(file.Base64IconData);
            Assert.True(content.IconShasToBase64IconData.ContainsKey(file.Sha256IconData));
        }

        [Fact]
        public void A_published_application_takes_its_fixed_icon_or_the_folder_icon_for_a_folder()
        {
            // A missing path still yields a 32-pixel icon.
            Assert.Equal(32, new PublishedApplication { N = 1, Path = "/missing" }.Icon.Width);
            // Assert.Same requires the very same FolderLarge instance, not just an equal icon.
            Assert.Same(DefaultIcons.FolderLarge, new PublishedApplication { N = 6, Path = folder }.Icon);
        }
    }
}
