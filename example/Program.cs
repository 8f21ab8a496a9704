/*
 * Prints the applications read through ApplicationIni and every setting from Setting.GetAll. A
 * setting of type "Other" shows a placeholder because its value is a whole file. It then sets
 * MaxFailedAttempts of the lockout settings to 3 and reports whether Write succeeded. Given host,
 * port, key and folder, it opens a Client, sends one DirectoryContentRequestMessage and waits for
 * one answer. It prints that answer's folders and then its files, each sorted by name, before
 * closing the client.
 */
using System;
using System.Linq;
using Api;
using Api.WebSocket.Messages;
using Api.WebSocket.Models;

namespace Example
{
    /// <summary>
    /// Lists the published applications and the settings, changes one setting and, given a
    /// publishing server (host, port, key) and a folder, lists that folder through it.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("Published applications:");
            foreach (ApplicationIni app in ApplicationIni.GetApps())
            {
                Console.WriteLine($"  {app.appname}");
            }

            Console.WriteLine("Settings:");
            var settings = Setting.GetAll();
            foreach (Setting setting in settings)
            {
                Console.WriteLine($"  {setting.Title} = {(setting.Type == "Other" ? "(the whole file)" : setting.Value)}");
            }

            // Single throws where no setting, or more than one, has this name, so the program
            // stops here if the settings list lacks it.
            Setting lockout = settings.Single(setting => setting.Name == "Lockout>Lockout>MaxFailedAttempts");
            lockout.Value = "3";
            Console.WriteLine($"Set '{lockout.Title}' to {lockout.Value}: {(lockout.Write() ? "written" : "failed")}");

            // Without all four arguments the run ends after the local work, returning 0; only a
            // failed connection returns 1.
            if (args.Length < 4)
            {
                return 0;
            }

            // Name and Hostname both take the first argument, and int.Parse throws on a port that
            // is not a number.
            var server = new Server { Name = args[0], Hostname = args[0], ApiPort = int.Parse(args[1]), Key = args[2] };
            if (!Client.TryCreateClient(server, out Client client))
            {
                Console.WriteLine($"Cannot connect to {args[0]}:{args[1]}");
                return 1;
            }

            using (client)
            {
                client.TrySendMessage(new DirectoryContentRequestMessage { DirectoryPath = args[3] });
                // Result blocks until one message arrives; an answer of another type prints
                // nothing, and the client is still closed below.
                if (client.ReceiveMessageAsync().Result is DirectoryContentMessage content)
                {
                    Console.WriteLine($"{content.DirectoryPath} on {args[0]}:");
                    foreach (FolderModel folder in content.Folders.OrderBy(folder => folder.Name))
                    {
                        Console.WriteLine($"  {folder.Name}/");
                    }
                    foreach (FileModel file in content.Files.OrderBy(file => file.Name))
                    {
                        Console.WriteLine($"  {file.Name} ({file.Size} bytes)");
                    }
                }
                // The close is waited for before the using block disposes the client.
                client.CloseAsync().Wait();
            }

            return 0;
        }
    }
}
