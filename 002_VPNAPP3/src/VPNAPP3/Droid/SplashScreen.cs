using Android.App;
using Android.Content.PM;
using System.Threading.Tasks;

namespace VPNAPP3.Droid
{
    /// <summary>
    /// This is the launch entry point. A screen size change does not recreate the activity.
    /// </summary>
    [Activity(Label = "Mahsa VPN", Icon = "@mipmap/icon", Theme = "@style/SplashScreenTheme", MainLauncher = true,
        ConfigurationChanges = ConfigChanges.ScreenSize)]
    public class SplashScreen : Activity
    {
        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // This layout must be set before the loading image can be found by id.
            SetContentView(Resource.Layout.splash);

            // Prevent orientation change 
            this.RequestedOrientation = ScreenOrientation.Portrait;
        }

        //Prevents the black screen on startup of some android devices.
        protected override void OnResume()
        {
            base.OnResume();

            // This will remove the black screen in later releases. You could just set the Window's background color
            if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.R)
            {
                // Only applies below Android 11 (API 30).
                Window.SetBackgroundDrawable(null);
            }

            Android.Content.Intent intent = new(Android.App.Application.Context, typeof(MainActivity));

            // Start-up data, such as a notification payload, is copied across so MainActivity
            // receives it.
            if (Intent.Extras != null)
                intent.PutExtras(Intent.Extras);

            // SingleTop reuses a MainActivity already at the top of the stack instead of stacking
            // a second copy.
            intent.SetFlags(Android.Content.ActivityFlags.SingleTop);
            StartActivity(intent);


            //SPLashScreen
            _ = PerformTask();
        }

        private async Task PerformTask()
        {
            // The await resumes on the UI thread, so the view can be hidden after the 2000 ms
            // delay.
            await Task.Delay(2000);
            var splashImageLoading = FindViewById<Android.Widget.ImageView>(Resource.Id.splashImageLoading);
            splashImageLoading.Visibility = Android.Views.ViewStates.Gone;
        }

        // Simulates background work that happens behind the splash screen
        private async void SimulateStartup()
        {
            await Task.Delay(8000); // Simulate a bit of startup work.
            Android.Content.Intent intent = new(Android.App.Application.Context, typeof(MainActivity));

            if (Intent.Extras != null)
                intent.PutExtras(Intent.Extras);

            intent.SetFlags(Android.Content.ActivityFlags.SingleTop);
            StartActivity(intent);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
