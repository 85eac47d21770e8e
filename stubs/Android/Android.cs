// Stand-in for the phone (Mono.Android): the Android types and members the app's activities call,
// run on this machine. One main thread runs the app's work in order; activities are created and
// driven through their lifecycle as Android does; toasts are printed; there is nothing to draw.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.OS
{
    /// <summary>The main thread: runs what is posted to it one at a time, in order, and is that
    /// thread's SynchronizationContext, so an await on it resumes on it.</summary>
    public sealed class Looper : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new();
        readonly Thread thread;

        public static Looper MainLooper { get; } = new();

        Looper()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                // Unlike Android, where an uncaught exception on the main thread ends the app,
                // this stub prints it and goes on with the next queued action.
                try { action(); }
                catch (Exception e) { Console.WriteLine("error: " + e); }
            }
        }

        public bool IsCurrentThread => Thread.CurrentThread == thread;

        public void Post(Action action) => queue.Add(action);

        public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));

        /// <summary>Runs the callback on the main thread and waits for it.</summary>
        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsCurrentThread)
            {
                d(state);
                return;
            }
            using var done = new ManualResetEventSlim();
            ExceptionDispatchInfo error = null;
            Post(() =>
            {
                try { d(state); }
                catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                finally { done.Set(); }
            });
            done.Wait();
            error?.Throw();
        }

        public override SynchronizationContext CreateCopy() => this;

        internal void Run(Action action)
        {
            if (IsCurrentThread)
                action();
            else
                Post(action);
        }
    }

    public class Bundle
    {
        readonly Dictionary<string, object> values = new();

        public ICollection<string> KeySet() => values.Keys;

        public object Get(string key) => values.TryGetValue(key, out var value) ? value : null;

        public void PutString(string key, string value) => values[key] = value;

        public void PutAll(Bundle bundle)
        {
            foreach (var pair in bundle.values)
                values[pair.Key] = pair.Value;
        }
    }

    public enum BuildVersionCodes { O = 26, R = 30, Tiramisu = 33 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always API 33 in this stub, while on Android it is the level of the device the app
            /// runs on.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        public Context ApplicationContext => Application.Context;

        public virtual Resources Resources { get; } = new();

        public void StartActivity(Intent intent) => Activity.Start(intent, null, 0);
    }

    [Flags]
    public enum ActivityFlags { SingleTop = 0x20000000 }

    public class Intent
    {
        public Intent(Context packageContext, Type type) => Component = type;

        internal Type Component { get; }

        public Bundle Extras { get; private set; }

        public Intent PutExtras(Bundle extras)
        {
            (Extras ??= new Bundle()).PutAll(extras);
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            (Extras ??= new Bundle()).PutString(name, value);
            return this;
        }

        /// <summary>The stand-in starts activities by their launch mode alone, so the flags change nothing.</summary>
        public Intent SetFlags(ActivityFlags flags) => this;
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Standard, SingleTop, SingleTask, SingleInstance }

    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }

    public enum ScreenOrientation { Unspecified = -1, Portrait = 1 }

    public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.Content.Res
{
    public class Resources
    {
        public DisplayMetrics DisplayMetrics { get; } = new();

        /// <summary>
        /// Does nothing here, while Android applies the configuration and metrics to the resources.
        /// </summary>
        public void UpdateConfiguration(Configuration config, DisplayMetrics metrics)
        {
        }
    }

    public class Configuration
    {
        /// <summary>
        /// Leaves the configuration unchanged here, unlike Android, which resets every field to its
        /// default.
        /// </summary>
        public void SetToDefaults()
        {
        }
    }
}

namespace Android.Util
{
    public class DisplayMetrics
    {
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    public enum Result { Canceled = 0, Ok = -1 }

    public enum NotificationImportance { Default = 3, High = 4, Max = 5 }

    public class Application : Context
    {
        public Application(IntPtr javaReference, JniHandleOwnership transfer) => Context = this;

        public static Context Context { get; private set; }

        public virtual void OnCreate()
        {
        }
    }

    public class Activity : Context
    {
        static readonly List<Activity> running = new();
        List<View> views = new();
        Activity caller;
        int requestCode;

        /// <summary>The running activities, the one in front last.</summary>
        public static IReadOnlyList<Activity> Running => running;

        public Intent Intent { get; set; }

        public Window Window { get; } = new();

        public ScreenOrientation RequestedOrientation { get; set; }

        /// <summary>Creates the intent's activity, or hands a running SingleInstance one the intent,
        /// on the main thread.</summary>
        internal static void Start(Intent intent, Activity caller, int requestCode) => Looper.MainLooper.Run(() =>
        {
            var singleInstance = intent.Component.GetCustomAttribute<ActivityAttribute>()?.LaunchMode == LaunchMode.SingleInstance;
            var activity = singleInstance ? running.FirstOrDefault(a => a.GetType() == intent.Component) : null;
            if (activity != null)
            {
                running.Remove(activity);
                running.Add(activity);
                // Unlike Android, the activity is not paused and resumed around OnNewIntent, and
                // the one that was in front is not paused.
                activity.OnNewIntent(intent);
                return;
            }
            activity = (Activity)Activator.CreateInstance(intent.Component);
            activity.Intent = intent;
            activity.caller = caller;
            activity.requestCode = requestCode;
            running.Add(activity);
            // Unlike Android, the activity that was in front gets no OnPause, and OnCreate is
            // followed straight by OnResume with no OnStart between.
            activity.OnCreate(null);
            activity.OnResume();
        });

        public void StartActivityForResult(Intent intent, int requestCode) => Start(intent, this, requestCode);

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public virtual void OnBackPressed() => Finish();

        public void Finish()
        {
            if (!running.Remove(this))
                return;
            Console.WriteLine("finished: " + GetType().Name);
            // Unlike Android, which pauses and destroys a finished activity later on the main
            // thread, this stub does both at once inside Finish, and the activity left in front
            // gets no OnResume.
            OnPause();
            OnDestroy();
            caller?.OnActivityResult(requestCode, Result.Canceled, null);
        }

        /// <summary>Finishes every running activity: the app is closed.</summary>
        public void FinishAffinity()
        {
            foreach (var activity in running.AsEnumerable().Reverse().ToList())
                activity.Finish();
        }

        /// <summary>Inflates the layout shipped in Resources/layout, giving each view its R id.</summary>
        public void SetContentView(int layoutResID)
        {
            var resource = GetType().Assembly.GetTypes().First(t => t.Name == "Resource");
            FieldInfo[] Fields(string kind) => resource.GetNestedType(kind).GetFields();
            var name = Fields("Layout").First(f => (int)f.GetValue(null) == layoutResID).Name;
            XNamespace android = "http://schemas.android.com/apk/res/android";
            views = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "layout", name + ".xml"))
                .Descendants().Where(e => e.Attribute(android + "id") != null).Select(e =>
                {
                    var view = (View)Activator.CreateInstance(typeof(View).Assembly.GetType("Android.Widget." + e.Name.LocalName) ?? typeof(View));
                    var id = e.Attribute(android + "id").Value.Split('/').Last();
                    view.Id = (int)Fields("Id").First(f => f.Name == id).GetValue(null);
                    return view;
                }).ToList();
        }

        public T FindViewById<T>(int id) where T : View => views.OfType<T>().FirstOrDefault(v => v.Id == id);
    }
}

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    public class View
    {
        public int Id { get; set; }

        public ViewStates Visibility { get; set; }
    }

    public class Window
    {
        public void SetStatusBarColor(Color color)
        {
        }

        public void SetBackgroundDrawable(Drawable drawable)
        {
        }
    }
}

namespace Android.Widget
{
    public class ImageView : View
    {
    }

    public enum ToastLength { Short, Long }

    /// <summary>Printed instead of shown.</summary>
    public class Toast
    {
        readonly string text;

        Toast(string text) => this.text = text;

        public static Toast MakeText(Context context, string text, ToastLength duration) => new(text);

        public void Show() => Console.WriteLine("toast: " + text);
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public int A, R, G, B;

        public static Color Argb(int alpha, int red, int green, int blue) => new() { A = alpha, R = red, G = green, B = blue };
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable
    {
    }
}

namespace Android.Net
{
    public class VpnService
    {
        /// <summary>Null: the user has already given the app consent to run a VPN.</summary>
        public static Intent Prepare(Context context) => null;
    }
}

namespace Android.Gms.Ads
{
    /// <summary>Reaches no ad network.</summary>
    public static class MobileAds
    {
        public static void Initialize(Context context)
        {
        }
    }
}
