/*
 * Before each test, starts the PublishingServer program with dotnet on a free loopback port and
 * creates a temporary folder; after the test, it kills the process and deletes the folder. The
 * tests open a Client on the Server settings, browse drives and that folder, and check that after
 * closing it receives nothing and sends nothing. Others check that disposal ends the sending
 * thread and that an empty key gives no client. One checks that SettingsBin calls the web server
 * at the port held in the registry.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Api.WebSocket.Messages;
using Api.WebSocket.Models;
using Microsoft.Win32;
using Xunit;

namespace Api.Tests
{
    /// <summary>
    /// Runs the Client against the stand-in publishing server (stubs/PublishingServer), built beside the tests
    /// </summary>
    public class ClientTests : IDisposable
    {
        private readonly Process stub;
        private readonly ConcurrentQueue<string> stubOutput = new ConcurrentQueue<string>();
        private readonly Server server = new Server { Name = "stub", Hostname = "127.0.0.1", Key = "secret" };
        private readonly string folder = Path.Combine(Path.GetTempPath(), "api-browse-" + Guid.NewGuid().ToString("N"));

        public ClientTests()
        {
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for the server process to listen on.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            server.ApiPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string stubPath = Path.Combine(Path.GetDirectoryName(typeof(ClientTests).Assembly.Location), "PublishingServer", "PublishingServer.dll");
            stub = new Process { StartInfo = new ProcessStartInfo("dotnet", $"\"{stubPath}\" {server.ApiPort} {server.Key}") { UseShellExecute = false, RedirectStandardOutput = true } };
            var listening = new ManualResetEventSlim();
            // Every output line is kept for the reload test. The "Listening" line signals that the
            // server accepts connections, so no test connects before it.
            stub.OutputDataReceived += (sender, line) =>
            {
                stubOutput.Enqueue(line.Data);
                if (line.Data?.StartsWith("Listening") == true) listening.Set();
            };
            stub.Start();
            stub.BeginOutputReadLine();
            // The wait lasts up to 30 seconds; failing here fails the constructor and with it the
            // test.
            Assert.True(listening.Wait(30000), "the stand-in server did not start");

            // The browse test expects exactly this content: one empty subfolder, a.txt of three
            // bytes and an empty b.log.
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "abc");
            File.WriteAllText(Path.Combine(folder, "b.log"), "");
        }

        public void Dispose()
        {
            stub.Kill();
            stub.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public async Task The_client_browses_the_drives_and_a_folder_of_the_server()
        {
            Assert.True(Client.TryCreateClient(server, out Client client));
            using (client)
            {
                // Both requests go out before any answer is read, and the answers are expected in
                // the same order, drives first.
                Assert.True(client.TrySendMessage(new DriveRequestMessage()));
                Assert.True(client.TrySendMessage(new DirectoryContentRequestMessage { DirectoryPath = folder }));

                var drives = Assert.IsType<DriveMessage>(await client.ReceiveMessageAsync());
                Assert.Contains(Path.GetPathRoot(folder), drives.DriveLetters);
                var content = Assert.IsType<DirectoryContentMessage>(await client.ReceiveMessageAsync());
                Assert.True(content.DirectoryExists);
                Assert.Equal(folder, content.DirectoryPath);
                Assert.Equal(new[] { "a.txt", "b.log" }, content.Files.Select(file => file.Name).OrderBy(name => name));
                Assert.Equal(3, content.Files.Single(file => file.Name == "a.txt").Size);
                Assert.Equal("sub", Assert.Single(content.Folders).Name);
                // sub holds no folder of its own, so ContainsFolder is false.
                Assert.False(content.Folders.Single().ContainsFolder);

                await client.CloseAsync();
                // Once closed, the client gives null from ReceiveMessageAsync and false from
                // TrySendMessage.
                Assert.Null(await client.ReceiveMessageAsync());
                Assert.False(client.TrySendMessage(new DriveRequestMessage()));
            }
        }

        [Fact]
        public void Disposing_a_client_ends_its_sending_thread()
        {
            Assert.True(Client.TryCreateClient(server, out Client client));
            // The private _sendingThread field is read by reflection so the test can join the
            // thread itself.
            var sendingThread = (Thread)typeof(Client).GetField("_sendingThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);

            client.Dispose();

            // Join returning true within five seconds shows that Dispose stopped the thread.
            Assert.True(sendingThread.Join(5000));
        }

        [Fact]
        public void A_server_without_key_gives_no_client()
        {
            // Only the key changes and host and port still reach the running server, so the
            // failure comes from the empty key.
            server.Key = string.Empty;

            Assert.False(Client.TryCreateClient(server, out Client client));
            Assert.Null(client);
        }

        [Fact]
        public void ReloadWebServerSettings_calls_the_web_server_at_HTTPPort()
        {
            // HTTPPort is set to the server process's port so the reload request reaches it. The
            // finally block removes the value even when the call throws.
            Product.RegWrite("HKEY_LOCAL_MACHINE\\SOFTWARE\\Digital River", "HTTPPort", server.ApiPort, RegistryValueKind.DWord);
            try
            {
                SettingsBin.ReloadWebServerSettings(true);
            }
            finally
            {
                Registry.LocalMachine.OpenSubKey("SOFTWARE\\Digital River", true).DeleteValue("HTTPPort");
            }

            // The server logs the request on its own thread, so the test polls the collected
            // output for up to five seconds before asserting.
            var watch = Stopwatch.StartNew();
            while (!stubOutput.Any(line => line?.Contains("settings.bin reload requested") == true) && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(50);
            }
            Assert.Contains(stubOutput, line => line?.Contains("settings.bin reload requested") == true);
        }
    }
}
