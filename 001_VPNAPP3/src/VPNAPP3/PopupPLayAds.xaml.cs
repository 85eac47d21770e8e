/*
 * Shows a two-button popup whose results depend on the operation string passed in. For any
 * operation other than "ME", each button dismisses at once with a result string ("try_15" or
 * "watch_ad"). For "ME", the ad button sets the requestToDisplayAd preference to "Y" and then
 * polls the adLoaded preference once a second. It dismisses with that status once the status is
 * "Y" or "E". Popup_Dismissed sets a flag that stops this polling if the popup closes another way.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.CommunityToolkit.UI.Views;
using System.Runtime.CompilerServices;

namespace VPNAPP3
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupPLayAds : Popup
    {
        /// <summary>
        /// Seconds shown in the ad-loading countdown; a value of zero is replaced by 30 when the ad
        /// button is clicked.
        /// </summary>
        private int watchAdsWaitingSeconds;
        private string viewingOperation = string.Empty;
        private bool dismissed;

        public PopupPLayAds(string timeout, string operation, int extendSessionWatchAdWaitingSeconds, List<DateTime> lst_watchedAdTimes)
        {
            InitializeComponent();
            viewingOperation = operation;
            watchAdsWaitingSeconds = extendSessionWatchAdWaitingSeconds;

            // Button texts are set on the main thread, because Xamarin.Forms views must be updated
            // there.
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (viewingOperation == "ME")
                    this.btn_15_minutes.Text = "بستن";
                else
                    this.btn_15_minutes.Text = "استفاده فقط برای ۱۰ دقیقه";

                // Both branches give the ad button the same text and enable it, so an empty list
                // and a non-empty one look alike.
                if (lst_watchedAdTimes.Count > 0)
                {
                    this.btn_watch_Ad.Text = "نمایش آگهی";
                    btn_watch_Ad.IsEnabled = true;
                    if ((DateTime.UtcNow - lst_watchedAdTimes[lst_watchedAdTimes.Count - 1]).TotalSeconds > 30)
                    {
                    }
                }
                else
                {
                    this.btn_watch_Ad.Text = "نمایش آگهی";
                    btn_watch_Ad.IsEnabled = true;
                }
            });
        }

        private void Button_Clicked(object sender, EventArgs e)
        {

        }

        private void btn_15_minutes_Clicked(object sender, EventArgs e)
        {
            if (viewingOperation == "ME")
                this.Dismiss("");
            else
                this.Dismiss("try_15");
        }

        private void btn_watch_Ad_Clicked(object sender, EventArgs e)
        {
            if (viewingOperation == "ME")
            {
                Preferences.Set("requestToDisplayAd", "Y");

                bool checkTimerLoadingAd = true;
                if (watchAdsWaitingSeconds == 0)
                    watchAdsWaitingSeconds = 30;

                // Countdown copy that restarts instead of ending. With 3 seconds, the ticks show
                // 3, 2, 1, and then the count resets to 3, so polling runs until a status arrives
                // or the popup closes.
                int timeoutSeconds = watchAdsWaitingSeconds;
                btn_watch_Ad.IsEnabled = false;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                    {
                        // Closing the popup another way stops the timer too.
                        if (dismissed)
                            return false;
                        this.btn_watch_Ad.Text = timeoutSeconds-- + " بارگذاری..";
                        this.btn_watch_Ad.TextColor = Color.FromHex("#ffff");

                        // A missing key reads as "N", which keeps the timer polling.
                        string adLoadedStatus = Preferences.Get("adLoaded", "N");
                        if (timeoutSeconds == 0)
                            timeoutSeconds = watchAdsWaitingSeconds;
                        // "Y" and "E" both end the wait; the request flag is reset to "N" before
                        // the status is returned as the dismiss result.
                        if (adLoadedStatus == "Y" || adLoadedStatus == "E")
                        {
                            Preferences.Set("requestToDisplayAd", "N");
                            checkTimerLoadingAd = false;
                            btn_watch_Ad.IsEnabled = true;
                            this.Dismiss(adLoadedStatus);
                        }

                        // Returning false makes Device.StartTimer stop calling this callback.
                        return checkTimerLoadingAd;
                    });
                });
            }
            else
                this.Dismiss("watch_ad");
        }

        private void btn_close_popup_Clicked(object sender, EventArgs e)
        {
            this.Dismiss("");
        }

        private void Popup_Dismissed(object sender, PopupDismissedEventArgs e)
        {
            dismissed = true;
        }
    }
}
