// Stand-in for the Android part of Xamarin.Essentials (Platform, MainThread), which takes the
// phone's types: the rest of the Xamarin.Essentials stand-in is in stubs/Plugins.
using System;
using System.Reflection;
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>AppInfo.VersionString becomes the version of the app, the assembly of this activity.</summary>
        public static void Init(Activity activity, Bundle bundle) =>
            AppInfo.VersionString = activity.GetType().Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion.Split('+')[0];

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }

    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action) => Looper.MainLooper.Post(action);
    }
}
