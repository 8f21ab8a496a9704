using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// The tests share one product folder and the registry
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Api.Tests
{
    /// <summary>
    /// Puts the shipped product files back before each test that changes them
    /// </summary>
    internal static class ProductFiles
    {
        internal static readonly string SettingsBinPath = Path.Combine(Product.ClientsWebserverPath, "settings.bin");
        internal static readonly string SettingsJsPath = Path.Combine(Product.WebRootPath, "software", "html5", "settings.js");

        private static readonly Dictionary<string, byte[]> Shipped = new[]
        {
            Product.AppControlIniFilePath, SettingsBinPath, SettingsJsPath, Path.Combine(Product.ProductPath, "log4net.config")
        }.ToDictionary(path => path, File.ReadAllBytes);

        internal static void Reset()
        {
            foreach (var file in Shipped)
            {
                File.WriteAllBytes(file.Key, file.Value);
            }

            File.Delete(Path.Combine(Product.UserDesktopFilesPath, "lockout.ini"));
            File.Delete(Path.Combine(Product.UserDesktopFilesPath, "vpsettings.ini"));
        }

        /// <summary>
        /// The shipped AppControl.ini (App1 to App5 and [Config]) followed by <paramref name="sections"/>
        /// </summary>
        internal static void WriteAppControlIni(string sections)
        {
            string shipped = Encoding.Unicode.GetString(Shipped[Product.AppControlIniFilePath]).TrimStart('\uFEFF');
            File.WriteAllText(Product.AppControlIniFilePath, shipped + sections.Replace("\n", "\r\n"), Encoding.Unicode);
        }

        internal static string ReadAppControlIni()
        {
            return File.ReadAllText(Product.AppControlIniFilePath, Encoding.Unicode);
        }
    }
}
