// Stand-in for Xamarin.Forms.Platform.Android: Forms runs headless on the phone stand-in. Forms.Init
// gives Forms the main thread, its timers and animation ticker; LoadApplication shows the app's main
// page, printing each alert it raises until the user answers it; the back button goes to the page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(global::Android.Content.Context activity, Bundle bundle)
        {
            Device.PlatformServices = new PlatformServices();
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
        }
    }

    class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    class PlatformServices : IPlatformServices
    {
        static Looper Main => Looper.MainLooper;

        public bool IsInvokeRequired => !Main.IsCurrentThread;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Main.Post(action);

        public Ticker CreateTicker() => new MainThreadTicker();

        /// <summary>Runs the callback on the main thread after each interval while it returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback) => Main.Post(async () =>
        {
            do await Task.Delay(interval);
            while (callback());
        });

        public System.Reflection.Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 12,
            NamedSize.Medium => 16,
            NamedSize.Large => 20,
            _ => 14,
        };

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri) => Console.WriteLine("open: " + uri);

        public void QuitApplication() => Environment.Exit(0);

        /// <summary>Nothing is drawn, so a view has no size of its own.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new(Size.Zero);
    }

    /// <summary>Drives animations from the main thread, about sixty times a second while enabled.</summary>
    class MainThreadTicker : Ticker
    {
        int generation;

        protected override void EnableTimer()
        {
            var run = ++generation;
            Looper.MainLooper.Post(async () =>
            {
                while (run == generation)
                {
                    await Task.Delay(16);
                    SendSignals();
                }
            });
        }

        protected override void DisableTimer() => generation++;
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        static readonly List<AlertArguments> alerts = new();
        Application application;

        /// <summary>The alerts shown and not yet answered, the oldest first.</summary>
        public static IReadOnlyList<AlertArguments> Alerts => alerts;

        protected void LoadApplication(Application application)
        {
            this.application = application;
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) => Looper.MainLooper.Run(() =>
            {
                alerts.Add(alert);
                Console.WriteLine($"alert: {alert.Title} | {alert.Message} | {alert.Accept} / {alert.Cancel}");
            }));
            application.MainPage.IsPlatformEnabled = true;
        }

        /// <summary>Answers the oldest alert with its accept (true) or cancel button; false if it has no such button.</summary>
        public static bool AnswerAlert(bool accept)
        {
            if (alerts.Count == 0 || (accept && alerts[0].Accept == null))
                return false;
            var alert = alerts[0];
            alerts.RemoveAt(0);
            alert.SetResult(accept);
            return true;
        }

        public override void OnBackPressed()
        {
            if (!application.MainPage.SendBackButtonPressed())
                base.OnBackPressed();
        }
    }
}
