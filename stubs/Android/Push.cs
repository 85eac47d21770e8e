// Stand-in for the Android part of Plugin.FirebasePushNotification: reaches no push service. It
// obtains a token (a random id, as the service would give), hands it to the app once the app has
// started, delivers the messages the phone receives, and reports the notification the user tapped.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;

namespace Plugin.FirebasePushNotification
{
    public static class FirebasePushNotificationManager
    {
        public static Type NotificationActivityType { get; set; }

        public static string DefaultNotificationChannelId { get; set; }

        public static string DefaultNotificationChannelName { get; set; }

        public static NotificationImportance DefaultNotificationChannelImportance { get; set; }

        public static void Initialize(Context context, bool resetToken, bool createDefaultNotificationChannel = true, bool autoRegistration = true)
        {
            if (createDefaultNotificationChannel && DefaultNotificationChannelId != null)
                Console.WriteLine($"push: channel {DefaultNotificationChannelId} ({DefaultNotificationChannelName}, {DefaultNotificationChannelImportance})");
            CrossFirebasePushNotification.Current.Token = Guid.NewGuid().ToString("N");
            if (autoRegistration)
                Looper.MainLooper.Post(CrossFirebasePushNotification.Current.RefreshToken);
        }

        /// <summary>Reports the tapped notification when the intent carries its data.</summary>
        public static void ProcessIntent(Activity activity, Intent intent)
        {
            var extras = intent?.Extras;
            if (extras != null)
                CrossFirebasePushNotification.Current.Opened(extras.KeySet().ToDictionary(key => key, extras.Get));
        }

        /// <summary>A message arrives from the push service.</summary>
        public static void Deliver(IDictionary<string, object> data) => Looper.MainLooper.Post(() => CrossFirebasePushNotification.Current.Received(data));
    }
}
