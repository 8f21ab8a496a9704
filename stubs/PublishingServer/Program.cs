// STAND-IN for the publishing server's WebSocket API, which is not part of the Api library and
// can't be had. It is written from the library's side of the protocol (Api.WebSocket): each binary
// message is the JSON of a WebSocketMessage (Timestamp, Type, EncryptedMessage), EncryptedMessage
// being AES-CBC (zero IV, PKCS7) of the inner message's JSON in base64, keyed with the UTF-8 bytes
// of the lowercase hex MD5 of (server key + Timestamp). It answers Echo, DriveRequest and
// DirectoryContentRequest from this machine's disk. It also stands in for the local web server's
// settings reload call (GET /w0j3?settings.bin).
// Usage: PublishingServer <port> <server key>; it listens on 127.0.0.1 only.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length < 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: PublishingServer <port> <server key>");
    return 2;
}

string serverKey = args[1];
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Listening on 127.0.0.1:{port}");

while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    _ = Task.Run(() => HandleAsync(context));
}

async Task HandleAsync(HttpListenerContext context)
{
    try
    {
        if (context.Request.IsWebSocketRequest)
        {
            HttpListenerWebSocketContext webSocketContext = await context.AcceptWebSocketAsync(null);
            using (WebSocket socket = webSocketContext.WebSocket)
            {
                await ServeAsync(socket);
            }
            return;
        }

        bool isReload = context.Request.Url?.AbsolutePath == "/w0j3" && context.Request.Url.Query == "?settings.bin";
        Console.WriteLine($"GET {context.Request.RawUrl}: {(isReload ? "settings.bin reload requested" : "not found")}");
        context.Response.StatusCode = isReload ? 200 : 404;
        context.Response.Close();
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Request failed: {ex.Message}");
    }
}

async Task ServeAsync(WebSocket socket)
{
    var buffer = new byte[65536];
    while (socket.State == WebSocketState.Open)
    {
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);

        if (result.MessageType == WebSocketMessageType.Close)
        {
            Console.WriteLine("Client closed the connection");
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
            return;
        }

        JsonNode envelope = JsonNode.Parse(message.ToArray())!;
        uint timestamp = envelope["Timestamp"]!.GetValue<uint>();
        int type = envelope["Type"]!.GetValue<int>();
        if (Math.Abs((long)Now() - timestamp) >= 300)
        {
            Console.WriteLine($"Refused message of type {type}: timestamp {timestamp} is too old or too young");
            continue;
        }

        JsonNode request = JsonNode.Parse(Decrypt(timestamp.ToString(), envelope["EncryptedMessage"]!.GetValue<string>()))!;
        JsonObject? answer = type switch
        {
            1 => new JsonObject { ["Type"] = 1, ["Text"] = request["Text"]?.GetValue<string>() },
            5 => new JsonObject { ["Type"] = 4, ["DriveLetters"] = new JsonArray(Environment.GetLogicalDrives().Select(d => (JsonNode)TrimSeparators(d)).ToArray()) },
            2 => GetDirectoryContent(request),
            _ => null,
        };
        Console.WriteLine($"Message of type {type}{(answer == null ? " not handled" : $" answered with type {answer["Type"]}")}");
        if (answer == null)
        {
            continue;
        }

        uint answerTimestamp = Now();
        var answerEnvelope = new JsonObject
        {
            ["Timestamp"] = answerTimestamp,
            ["Type"] = answer["Type"]!.GetValue<int>(),
            ["EncryptedMessage"] = Encrypt(answerTimestamp.ToString(), answer.ToJsonString()),
        };
        await socket.SendAsync(Encoding.UTF8.GetBytes(answerEnvelope.ToJsonString()), WebSocketMessageType.Binary, true, CancellationToken.None);
    }
}

JsonObject GetDirectoryContent(JsonNode request)
{
    string requestedPath = request["DirectoryPath"]?.GetValue<string>() ?? string.Empty;
    bool forTreeView = request["ForTreeView"]?.GetValue<bool>() ?? false;
    var answer = new JsonObject
    {
        ["Type"] = 3,
        ["From"] = request["From"]?.GetValue<int>() ?? 0,
        ["RequestedDirectoryPath"] = requestedPath,
        ["DirectoryPath"] = string.Empty,
        ["DirectoryExists"] = false,
        ["ForTreeView"] = forTreeView,
        ["IconShasToBase64IconData"] = new JsonObject(),
        ["Files"] = new JsonArray(),
        ["Folders"] = new JsonArray(),
    };

    var directory = new DirectoryInfo(requestedPath);
    if (requestedPath.Length == 0 || !directory.Exists)
    {
        return answer;
    }

    answer["DirectoryPath"] = TrimSeparators(directory.FullName);
    answer["DirectoryExists"] = true;
    if (!forTreeView)
    {
        foreach (FileInfo file in directory.EnumerateFiles())
        {
            answer["Files"]!.AsArray().Add(new JsonObject
            {
                ["Name"] = file.Name,
                ["WorkingDirectory"] = file.DirectoryName,
                ["Size"] = file.Length,
                ["Extension"] = file.Extension,
                ["LastWriteTimeUtc"] = file.LastWriteTimeUtc,
            });
        }
    }

    foreach (DirectoryInfo folder in directory.EnumerateDirectories())
    {
        answer["Folders"]!.AsArray().Add(new JsonObject
        {
            ["Name"] = folder.Name,
            ["ContainsFolder"] = ContainsFolder(folder),
            ["LastWriteTimeUtc"] = folder.LastWriteTimeUtc,
        });
    }

    return answer;
}

static bool ContainsFolder(DirectoryInfo folder)
{
    try
    {
        return folder.EnumerateDirectories().Any();
    }
    catch (Exception)
    {
        return false;
    }
}

static string TrimSeparators(string path) => path.Length > 1 ? path.TrimEnd('\\', '/') : path;

static uint Now() => (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

byte[] CreateKey(string salt) => Encoding.UTF8.GetBytes(Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(serverKey + salt))));

string Encrypt(string salt, string plainText)
{
    using var aes = Aes.Create();
    aes.Key = CreateKey(salt);
    return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), new byte[16], PaddingMode.PKCS7));
}

string Decrypt(string salt, string cipherText)
{
    using var aes = Aes.Create();
    aes.Key = CreateKey(salt);
    return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipherText), new byte[16], PaddingMode.PKCS7));
}
