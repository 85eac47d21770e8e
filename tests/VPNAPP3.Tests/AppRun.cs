using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace VPNAPP3.Tests;

/// <summary>The app as its user runs it: the servers stand-in with the test's own data, then
/// example/Phone pointed at it, each a child process. Commands go to the phone; the tests wait for
/// what the phone and the servers print.</summary>
sealed class AppRun : IDisposable
{
    /// <summary>
    /// Both processes use this folder as their working directory, so the relative names data.json
    /// and preferences.json passed to the servers resolve here.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("vpnapp3-").FullName;
    /// <summary>
    /// Each builder is appended to from the process's output thread and read from the test thread,
    /// so every access locks on the builder itself.
    /// </summary>
    readonly StringBuilder phoneOutput = new(), serversOutput = new();
    readonly Process servers, phone;

    public AppRun(JsonObject data, Dictionary<string, string> preferences = null, string display = null, bool mirrorGone = false)
    {
        // Written before the servers start, because the servers read this file, add appURL and sv,
        // and write it back.
        if (preferences != null)
            File.WriteAllText(PreferencesFile, JsonSerializer.Serialize(preferences));
        File.WriteAllText(Path.Combine(folder, "data.json"), data.ToJsonString());
        servers = Start("Servers.dll", "data.json --preferences preferences.json", serversOutput, null);
        // The servers print this line only after updating the preferences, so the phone started
        // next already sees their address.
        Wait(serversOutput, "listening on");
        // The servers are killed after the preferences name them, leaving the phone pointed at an
        // address that no longer answers.
        if (mirrorGone)
            servers.Kill();
        phone = Start("Phone.dll", "", phoneOutput, display);
    }

    string PreferencesFile => Path.Combine(folder, "preferences.json");

    public string PhoneOutput => Text(phoneOutput);

    public string ServersOutput => Text(serversOutput);

    Process Start(string program, string arguments, StringBuilder output, string display)
    {
        var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, program)}\" {arguments}")
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        info.Environment["VPNAPP3_PREFERENCES"] = PreferencesFile;
        if (display != null)
            info.Environment["VPNAPP3_DISPLAY"] = display;
        var process = Process.Start(info);
        // A null line marks the end of the stream and is skipped. Every other line gets its
        // newline back, so a blank line the phone prints shows up as two newlines in a row.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null)
                lock (output)
                    output.Append(e.Data).Append('\n');
        };
        process.BeginOutputReadLine();
        return process;
    }

    static string Text(StringBuilder output)
    {
        lock (output)
            return output.ToString();
    }

    public void Send(string command) => phone.StandardInput.WriteLine(command);

    /// <summary>Waits until the output shows the text (the given number of times) after from.</summary>
    static string Wait(StringBuilder output, string text, int seconds = 30, int from = 0, int times = 1)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // Split gives one more piece than there are occurrences, so the loop ends once the text
        // appears at least times times after from. With times 5, it ends when Length reaches 6.
        while (Text(output)[from..].Split(text).Length <= times)
        {
            Assert.True(DateTime.UtcNow < deadline, $"never printed: {text}\n--- printed:\n{Text(output)}");
            Thread.Sleep(200);
        }
        return Text(output);
    }

    public string PhonePrints(string text, int seconds = 30, int times = 1) => Wait(phoneOutput, text, seconds, times: times);

    public string ServersPrint(string text, int seconds = 30) => Wait(serversOutput, text, seconds);

    /// <summary>Asks for the screen until it shows every line given; returns that screen.</summary>
    public string ScreenShows(params string[] lines) => Screen(screen => lines.All(screen.Contains));

    public string Screen(Func<string, bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            // Only output after this point counts. The screen dump is the text from here up to the
            // first blank line, and it can include other lines printed in between.
            var from = PhoneOutput.Length;
            Send("screen");
            var printed = Wait(phoneOutput, "\n\n", seconds, from);
            var screen = printed[from..printed.IndexOf("\n\n", from, StringComparison.Ordinal)];
            if (condition(screen))
                return screen;
            Assert.True(DateTime.UtcNow < deadline, $"the screen never showed what was expected:\n{screen}\n--- printed:\n{PhoneOutput}");
            Thread.Sleep(300);
        }
    }

    /// <summary>The preference once it satisfies the condition.</summary>
    public string Preference(string key, Func<string, bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            string value = null;
            try
            {
                // The file can be missing, or half-read while the phone replaces it; value then
                // stays null and the read is tried again, so the condition must accept null.
                JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PreferencesFile)).TryGetValue(key, out value);
            }
            catch (Exception e) when (e is JsonException || e is IOException)
            {
            }
            if (condition(value))
                return value;
            Assert.True(DateTime.UtcNow < deadline, $"preference {key} is {value}");
            Thread.Sleep(200);
        }
    }

    public void Dispose()
    {
        try
        {
            // Writing quit throws IOException if the phone has already exited and its input pipe
            // is closed. The kills and the folder deletion happen in either case.
            Send("quit");
            phone.WaitForExit(10000);
        }
        catch (IOException)
        {
        }
        phone.Kill();
        servers.Kill();
        Directory.Delete(folder, true);
    }
}

/// <summary>Data files for the servers stand-in, each server on a free port of this machine.</summary>
static class Data
{
    /// <summary>
    /// The exact status lines the phone prints for the two connection states; tests match them as
    /// substrings of a screen.
    /// </summary>
    public const string Connected = "lblConnectionStatus: ارتباط برقرار است";
    public const string Disconnected = "lblConnectionStatus: خارج از شبكه";

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static JsonObject Row(string id, string backup = "N", string start = "00:00", string end = "23:59") => new()
    {
        ["id"] = id,
        ["access_key"] = "vh://" + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"endpoint\":\"127.0.0.1:{FreePort()}\"}}")),
        ["whitelist_apps_perform"] = "N",
        ["whitelist_apps"] = "",
        ["express"] = "10",
        ["analogue"] = "20",
        ["timeout"] = "30",
        ["app_version"] = "1.0.0",
        ["skip_app_version_check"] = "N",
        ["manual_session_extension"] = "Y",
        ["manual_session_wait_seconds"] = "30",
        ["max_usage"] = "500",
        ["allowed_countries"] = "IR",
        ["backup"] = backup,
        ["StartTime"] = start,
        ["EndTime"] = end,
    };

    public static string Endpoint(JsonNode row) =>
        (string)JsonNode.Parse(Convert.FromBase64String(((string)row["access_key"])[5..]))["endpoint"];

    /// <summary>The servers with these rows; the rows named in down have no VPN server answering.</summary>
    public static JsonObject Servers(JsonObject[] rows, params string[] down)
    {
        var port = FreePort();
        // ??= keeps any servers value a test already set; the other rows point at the mirror list
        // on this data file's own port.
        foreach (var row in rows)
            row["servers"] ??= $"http://127.0.0.1:{port}/list";
        // traffic is how many bytes each VPN server sends per second. countries answers the API's
        // country lookup for the client address 127.0.0.1. down holds the endpoints of the rows
        // whose id was named, so no listener is started for them.
        return new JsonObject
        {
            ["port"] = port,
            ["traffic"] = 20480,
            ["countries"] = new JsonObject { ["127.0.0.1"] = "IR" },
            ["down"] = new JsonArray(rows.Where(r => down.Contains((string)r["id"])).Select(r => (JsonNode)Endpoint(r)).ToArray()),
            ["rows"] = new JsonArray(rows),
        };
    }
}
