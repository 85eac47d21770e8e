// Stand-in for Xamarin.Essentials: the phone's services that the real package only offers on a
// phone (off one it throws). Only the members the app calls, doing that work on this machine.
// Platform and MainThread, which take Android types, are in stubs/Android.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    /// <summary>Kept as a JSON file, like a phone's shared preferences: VPNAPP3_PREFERENCES names it.</summary>
    public static class Preferences
    {
        static readonly object gate = new object();

        static string FilePath => Environment.GetEnvironmentVariable("VPNAPP3_PREFERENCES") ?? "preferences.json";

        public static string Get(string key, string defaultValue)
        {
            lock (gate)
                return Load().TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static void Set(string key, string value)
        {
            lock (gate)
            {
                var all = Load();
                all[key] = value;
                // Written beside it, then put in its place: the app closing mid-write leaves the file whole.
                File.WriteAllText(FilePath + ".tmp", JsonConvert.SerializeObject(all, Formatting.Indented));
                if (File.Exists(FilePath))
                    File.Replace(FilePath + ".tmp", FilePath, null);
                else
                    File.Move(FilePath + ".tmp", FilePath);
            }
        }

        static Dictionary<string, string> Load() =>
            File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();
    }

    public enum NetworkAccess { None, Internet }

    public enum ConnectionProfile { Unknown, Cellular, Ethernet, WiFi }

    /// <summary>Read from this machine's network interfaces.</summary>
    public static class Connectivity
    {
        static IEnumerable<NetworkInterface> Up => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

        public static NetworkAccess NetworkAccess => Up.Any() ? NetworkAccess.Internet : NetworkAccess.None;

        public static IEnumerable<ConnectionProfile> ConnectionProfiles => Up.Select(n =>
        {
            switch (n.NetworkInterfaceType)
            {
                case NetworkInterfaceType.Wireless80211: return ConnectionProfile.WiFi;
                case NetworkInterfaceType.Ppp:
                case NetworkInterfaceType.Wwanpp:
                case NetworkInterfaceType.Wwanpp2: return ConnectionProfile.Cellular;
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.GigabitEthernet:
                case NetworkInterfaceType.FastEthernetT: return ConnectionProfile.Ethernet;
                default: return ConnectionProfile.Unknown;
            }
        }).Distinct().ToList();
    }

    public static class AppInfo
    {
        /// <summary>Set by Platform.Init from the app assembly's version.</summary>
        public static string VersionString { get; internal set; } = string.Empty;
    }

    /// <summary>Prints the address it would open in the browser.</summary>
    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            Console.WriteLine("open: " + uri);
            return Task.CompletedTask;
        }

        public static Task OpenAsync(Uri uri) => OpenAsync(uri.ToString());
    }

    public enum DisplayOrientation { Portrait, Landscape }

    public enum DisplayRotation { Rotation0 }

    public struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        public double Width { get; }
        public double Height { get; }
        public double Density { get; }
        public DisplayOrientation Orientation => Height >= Width ? DisplayOrientation.Portrait : DisplayOrientation.Landscape;
        public DisplayRotation Rotation => DisplayRotation.Rotation0;
    }

    /// <summary>1080x2340 at density 3, unless VPNAPP3_DISPLAY says otherwise (e.g. 720x1280@2).</summary>
    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo
        {
            get
            {
                var parts = (Environment.GetEnvironmentVariable("VPNAPP3_DISPLAY") ?? "1080x2340@3").Split('x', '@');
                return new DisplayInfo(double.Parse(parts[0]), double.Parse(parts[1]), double.Parse(parts[2]));
            }
        }
    }

    /// <summary>Prints each vibration.</summary>
    public static class Vibration
    {
        public static void Vibrate() => Console.WriteLine("vibrate");
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
    }
}
