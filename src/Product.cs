using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using log4net;
using Microsoft.Win32;

namespace Api
{
    /// <summary>
    /// The product's names, folders and registry values. The product folder is the folder that
    /// holds Api.dll.
    /// </summary>
    public static class Product
    {
        private static readonly ILog log = LogManager.GetLogger("Product");

        private const string RegistryKeyName = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Digital River";

        /// <summary>
        /// The name that replaces %PRODUCT%
        /// </summary>
        public const string Name = "AppPublisher";
        public const string DisplayName = "App Publisher";

        internal static readonly string ProductPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        public static readonly string UserDesktopFilesPath = Path.Combine(ProductPath, "UserDesktop", "files");
        public static readonly string AppControlIniFilePath = Path.Combine(UserDesktopFilesPath, "AppControl.ini");
        public static readonly string WebRootPath = Path.Combine(ProductPath, "Clients", "www");
        public static readonly string ClientsWebserverPath = Path.Combine(ProductPath, "Clients", "webserver");

        /// <summary>
        /// The local web server's port, read from the registry each time (80 when it is not set)
        /// </summary>
        public static int HTTPPort => Convert.ToInt32(RegRead(RegistryKeyName, "HTTPPort", 80));

        /// <summary>
        /// The admin PIN hash, empty when there is none
        /// </summary>
        public static string PinCode => (string)RegRead(RegistryKeyName + "\\hashes", "admp", string.Empty);

        /// <summary>
        /// Reads a value of a full key name, giving <paramref name="defaultValue"/> when the key or
        /// the value is missing
        /// </summary>
        public static object RegRead(string keyName, string valueName, object defaultValue)
        {
            return Registry.GetValue(keyName, valueName, defaultValue) ?? defaultValue;
        }

        public static void RegWrite(string keyName, string valueName, object value, RegistryValueKind valueKind)
        {
            Registry.SetValue(keyName, valueName, value, valueKind);
        }

        /// <summary>
        /// Creates the HKEY_LOCAL_MACHINE <paramref name="subKey"/> and restricts it to the
        /// administrators. Where the platform cannot set access rules, the error is logged and the
        /// key stays as it is.
        /// </summary>
        internal static void SecureKeyPathForAdmins(string subKey)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKey))
            {
                try
                {
                    var security = new RegistrySecurity();
                    security.SetAccessRuleProtection(true, false);
                    security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                                                                  RegistryRights.FullControl,
                                                                  InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                                  PropagationFlags.None,
                                                                  AccessControlType.Allow));
                    key.SetAccessControl(security);
                }
                catch (PlatformNotSupportedException e)
                {
                    log.Error("Cannot restrict registry key " + subKey + " to administrators", e);
                }
            }
        }
    }
}
