/*
 * Keeps an in-memory copy of a key=value settings file read by the web server, seeded with
 * defaults for known keys. The constructor loads the file over the defaults; GetValue and Update
 * work on the dictionary only, and nothing reaches disk until Save rewrites the whole file and
 * asks the local web server to reload it. Update accepts only keys listed in Keys and formats
 * values so that GetValue, which strips quotes, returns them in plain form.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace Api
{
    class SettingsBin
    {
        private readonly static ILog log = LogManager.GetLogger("SettingsBin");
        private static readonly string FilePath = Path.Combine(Product.ClientsWebserverPath, "settings.bin");

        /// <summary>
        /// Whitelist for Update and GetValue; keys found in the file but absent here are kept and
        /// saved, yet cannot be read or changed through this class.
        /// </summary>
        internal static class Keys
        {
            internal const string DisableHttpOnly = "disable_http_only";
            internal const string DisableRdp = "disable_rdp";
            internal const string ApproveByCookie = "approve_by_cookie";
            internal const string ApproveByClientCookie = "approve_by_client_cookie";
            internal const string TimingEqualityCheck = "timing_equality_check";
            internal const string CheckTicketReferer = "check_ticket_referer";
            internal const string BrowserUserAgentCheck = "browser_user_agent_check";
            internal const string IpEqualityCheck = "ip_equality_check";
            internal const string XIpForwardHeaderMatch = "x_ip_forward_header_match";
            internal const string CheckCgiReferer = "check_cgi_referer";
            internal const string DownloadByIframeRefererRequired = "download_by_iframe_referer_required";
            internal const string DownloadFolderAnyRefererRequired = "download_folder_any_referer_required";
            internal const string RefererRequired = "jwng_referer_required";
            internal const string PageRefreshFromSameIp = "page_refresh_from_same_ip";
            internal const string WebsocketsOriginHostMatch = "websockets_origin_host_match";
            internal const string StrictWebsocketsOriginHostIntranetMatch = "strict_websockets_origin_host_intranet_match";


            static List<string> AllKeys = new List<string>() { DisableHttpOnly, DisableRdp, ApproveByCookie, ApproveByClientCookie,
                                                               TimingEqualityCheck, CheckTicketReferer, BrowserUserAgentCheck, 
                                                               IpEqualityCheck, XIpForwardHeaderMatch, CheckCgiReferer,
                                                               DownloadByIframeRefererRequired, DownloadFolderAnyRefererRequired, RefererRequired,
                                                               PageRefreshFromSameIp, WebsocketsOriginHostMatch, 
                                                               StrictWebsocketsOriginHostIntranetMatch };

            internal static bool IsValid(string key) => AllKeys.Contains(key);
        }

        /// <summary>
        /// Every listed key defaults to "false"; IsDefaultValue compares against this table.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultSettings = new Dictionary<string, string>()
        {
            { "disable_http_only", "false" },
            { "disable_rdp", "false" },
            { "approve_by_cookie", "false" },
            { "approve_by_client_cookie", "false" },
            { "timing_equality_check", "false" },
            { "check_ticket_referer", "false" },
            { "browser_user_agent_check", "false" },
            { "ip_equality_check", "false" },
            { "x_ip_forward_header_match", "false" },
            { "check_cgi_referer", "false" },
            { "download_by_iframe_referer_required", "false" },
            { "download_folder_any_referer_required", "false" },
            { "jwng_referer_required", "false" },
            { "page_refresh_from_same_ip", "false" },
            { "websockets_origin_host_match", "false" },
            { "strict_websockets_origin_host_intranet_match", "false" },
        };

        /// <summary>
        /// Copied from the defaults, so changes made by an instance never alter the shared table.
        /// </summary>
        private Dictionary<string, string> Settings = new Dictionary<string, string>(DefaultSettings);

        internal SettingsBin()
        {
            Load();
        }

        private void Load()
        {
            // Search for key-value pairs in the form of
            // key=value
            string regex = @"^([A-Za-z0-9_]+?)=([^\r\n]+)\r?$";

            // File.ReadAllText throws when the file is missing, so construction fails. In
            // Multiline mode ^ and $ match at each line, the optional \r lets CRLF files parse,
            // and lines without = or with an empty value are ignored; "disable_rdp=true" sets
            // disable_rdp to "true".
            var fileContent = File.ReadAllText(FilePath);
            var matches = Regex.Matches(fileContent, regex, RegexOptions.Multiline);

            string key = string.Empty;
            string value = string.Empty;
            foreach (Match match in matches)
            {
                // The pattern has exactly two groups, so this holds for every match.
                if (match.Groups.Count == 3)
                {
                    key = match.Groups[1].Value;
                    value = match.Groups[2].Value;

                    // Later lines override earlier ones and the defaults; unknown keys are added
                    // as well.
                    if (Settings.ContainsKey(key))
                    {
                        Settings[key] = value;
                    }
                    else
                    {
                        Settings.Add(key, value);
                    }
                }
            }
        }

        internal bool Update(string key, object rawValue)
        {
            if (!Keys.IsValid(key))
            {
                log.Error($"Unknown key: {key}");
                return false;
            }

            var updateValue = string.Empty;
            // Booleans and the strings "true" and "false" are stored bare; other strings and ints
            // are quoted, so 5 becomes "\"5\""; any other type is refused.
            if (rawValue is bool b)
            {
                updateValue = b ? "true" : "false";
            }
            else if (rawValue is string s)
            {
                if("true".Equals(s) || "false".Equals(s))
                {
                    updateValue = s;
                }
                else
                {
                    updateValue = $"\"{s}\"";
                }
            }
            else if (rawValue is int i)
            {
                updateValue = $"\"{i}\"";
            }
            else
            {
                log.Error($"Cannot update [{key}] since value [{rawValue}] is neither a string, int or a bool");
                return false;
            }

            // Only the dictionary changes here; Save must follow to persist.
            if (Settings.TryGetValue(key, out var value))
            {
                Settings[key] = updateValue;
            }
            else
            {
                Settings.Add(key, updateValue);
            }

            return true;
        }

        internal void Save()
        {
            var fileContent = string.Empty;
            foreach (var setting in Settings)
            {
                // Entries are written in dictionary order, each ending with the platform newline,
                // replacing the whole file.
                fileContent += $"{setting.Key}={setting.Value}{Environment.NewLine}";
            }

            File.WriteAllText(FilePath, fileContent);
            // The reload request goes out only after the file is written.
            ReloadWebServerSettings();
        }

        internal string GetValue(string key)
        {
            if (!Keys.IsValid(key))
            {
                log.Error($"Invalid key {key}");
                return string.Empty;
            }

            if (!Settings.TryGetValue(key, out string value))
            {
                log.Error($"Cannot retrieve value of key {key}");
                return string.Empty;
            }

            // Surrounding quotes added by Update are stripped, so a stored "\"5\"" comes back as
            // "5"; unknown keys yield an empty string.
            return value.Trim('\"');
        }

        internal bool IsDefaultValue(string key, string value)
        {
            // A key with no default, or a value differing even in case, counts as non-default.
            return DefaultSettings.TryGetValue(key, out string defaultValue) && defaultValue.Equals(value);
        }

        /// <summary>
        /// The request runs on a new thread; with wait false the caller returns at once, with true
        /// it blocks until the request ends. Any error, such as the server being down, is
        /// swallowed.
        /// </summary>
        internal static void ReloadWebServerSettings(bool wait=false)
        {
            var t = new Thread(() =>
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        // Bypassing the cache makes each reload request reach the server.
                        client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                        client.DownloadString("http://127.0.0.1:" + Product.HTTPPort.ToString() + "/w0j3?settings.bin");
                    }
                }
                catch { }
            });
            t.Start();

            if (wait)
            {
                t.Join();
            }
        }
    }
}
