/*
 * Sets up Firebase push notifications when the process starts. Tapped notifications open
 * MainActivity, and on newer Android a default high-importance channel is configured before the
 * plugin is initialized. Handlers then log received and opened notifications to debug output.
 */
using System;
using Android.App;
using Android.OS;
using Android.Runtime;
using Plugin.FirebasePushNotification;

namespace VPNAPP3.Droid
{
	[Application]
	public class MainApplication : Application
	{
		/// <summary>
		/// Constructor that Xamarin.Android calls when creating the managed Application from its
		/// Java peer.
		/// </summary>
		public MainApplication(IntPtr handle, JniHandleOwnership transer)
		  : base(handle, transer)
		{
		}

		public override void OnCreate()
		{
			base.OnCreate();

			FirebasePushNotificationManager.NotificationActivityType = typeof(MainActivity);

			// Notification channels exist only from Android 8.0 (API 26), so the channel settings
			// apply only there.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
				FirebasePushNotificationManager.DefaultNotificationChannelId = "FirebasePushNotificationChannel";
				FirebasePushNotificationManager.DefaultNotificationChannelName = "General";
				FirebasePushNotificationManager.DefaultNotificationChannelImportance = NotificationImportance.Max;
			}

			FirebasePushNotificationManager.Initialize(this, false, true, true);
			
			CrossFirebasePushNotification.Current.OnNotificationReceived += (s, p) =>
			{
				System.Diagnostics.Debug.WriteLine("Received ");
			};

			CrossFirebasePushNotification.Current.OnNotificationOpened += (s, p) =>
			{
				System.Diagnostics.Debug.WriteLine("Opened ");
			};
		}
	}
}
