// Stand-in for the app's servers, on 127.0.0.1 only: the mirror that hands out the encrypted
// server list, the web API (appURL + "/api/" + op) and the VPN servers the rows' access keys name.
// Usage: Servers DATA.json [--preferences FILE]. Each request is printed with its fields decrypted.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

var data = JsonNode.Parse(File.ReadAllText(args[0]));
var baseUrl = $"http://127.0.0.1:{(int)data["port"]}";
var rows = data["rows"].AsArray();
var down = data["down"]?.AsArray().Select(e => (string)e).ToList() ?? [];
var traffic = (int)data["traffic"];

var http = new HttpListener();
http.Prefixes.Add(baseUrl + "/");
http.Start();
foreach (var row in rows)
{
    var key = (string)row["access_key"];
    var endpoint = (string)JsonNode.Parse(Convert.FromBase64String(key.Substring("vh://".Length)))["endpoint"];
    if (!down.Contains(endpoint))
        _ = Vpn(IPEndPoint.Parse(endpoint));
    Console.WriteLine($"vpn {endpoint} {(down.Contains(endpoint) ? "down" : "up")}");
}

// The app reads its web API address and its mirror list from these preferences.
var preferences = args.SkipWhile(a => a != "--preferences").Skip(1).FirstOrDefault();
if (preferences != null)
{
    var values = File.Exists(preferences) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(preferences)) : [];
    values["appURL"] = baseUrl;
    values["sv"] = Crypto.Encrypt(baseUrl + "/list");
    File.WriteAllText(preferences, JsonSerializer.Serialize(values));
}
Console.WriteLine("listening on " + baseUrl);

while (true)
{
    var context = await http.GetContextAsync();
    var request = context.Request;
    string answer;
    if (!request.Url.AbsolutePath.StartsWith("/api/"))
    {
        Console.WriteLine("mirror: " + request.HttpMethod + " " + request.Url.AbsolutePath);
        answer = Crypto.Encrypt(rows.ToJsonString());
    }
    else
    {
        var op = request.Url.AbsolutePath.Substring("/api/".Length);
        var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
        var fields = form.AllKeys.ToDictionary(k => k, k => Crypto.Decrypt(form[k]) is var clear && clear != "" ? clear : form[k]);
        Console.WriteLine("api: " + op + string.Concat(fields.Select(f => $" {f.Key}={f.Value}")));
        answer = op switch
        {
            "country" => (string)data["countries"]?[fields.GetValueOrDefault("Token") ?? ""] ?? "",
            "add_user" or "alert_session_limit_user" => "OK",
            _ => "E",
        };
    }
    var body = Encoding.UTF8.GetBytes(answer);
    context.Response.ContentLength64 = body.Length;
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}

// A VPN server: answers the client's hello with the client's address as it sees it, then sends it
// the data file's traffic, that many bytes a second.
async Task Vpn(IPEndPoint endpoint)
{
    var listener = new TcpListener(endpoint);
    listener.Start();
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            using (client)
            {
                var stream = client.GetStream();
                var hello = await new StreamReader(stream).ReadLineAsync();
                var address = ((IPEndPoint)client.Client.RemoteEndPoint).Address.MapToIPv4().ToString();
                Console.WriteLine($"vpn {endpoint}: hello {hello} from {address}");
                try
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(address + "\n"));
                    while (true)
                    {
                        await stream.WriteAsync(new byte[traffic]);
                        await Task.Delay(1000);
                    }
                }
                catch (IOException)
                {
                    Console.WriteLine($"vpn {endpoint}: {address} left");
                }
            }
        });
    }
}

// The app's protocol with its servers: AES over UTF-16 text, keyed from its passphrase.
static class Crypto
{
    static readonly byte[] Derived = Rfc2898DeriveBytes.Pbkdf2("ENCRYPTION_KEY_PLACEHOLDER", new byte[8], 1000, HashAlgorithmName.SHA1, 48);

    static Aes Cipher()
    {
        var aes = Aes.Create();
        aes.Key = Derived[..32];
        aes.IV = Derived[32..];
        return aes;
    }

    public static string Encrypt(string text)
    {
        using var aes = Cipher();
        return Convert.ToBase64String(aes.EncryptCbc(Encoding.Unicode.GetBytes(text), aes.IV));
    }

    public static string Decrypt(string text)
    {
        try
        {
            using var aes = Cipher();
            return Encoding.Unicode.GetString(aes.DecryptCbc(Convert.FromBase64String(text), aes.IV));
        }
        catch (FormatException) { return ""; }
        catch (CryptographicException) { return ""; }
    }
}
