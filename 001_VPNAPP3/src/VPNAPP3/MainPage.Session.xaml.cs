/*
 * Event handlers and helpers for the main VPN page, sharing the page's fields with its other
 * parts. Choosing a server fills the shared lstConnection list with one connection string and
 * broadcasts it through MessagingCenter. adjustDesigns shrinks logos, fonts and margins in two
 * height tiers. Extending a session reads the first row of dtServersConnectionList, starts a
 * one-second timer that loads a rewarded ad once a preference flag asks for it, and shows
 * PopupPLayAds. The popup's result either resets the countdown or, through
 * checkingVPNSessionTimeoutCountDown, reopens the same popup.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using MarcTron.Plugin;
using Xamarin.Essentials;
using System.Net.Http;
using MarcTron.Plugin.Interfaces;
using System.Runtime.CompilerServices;
using Xamarin.Forms.Internals;
using Xamarin.CommunityToolkit.Extensions;

namespace VPNAPP3
{
    public partial class MainPage : ContentPage
    {
        //connectivity selection
        private void btnServerListTesting_Clicked_2(object sender, EventArgs e)
        {
            // lstConnection is a shared field, so it is cleared first; otherwise entries from
            // earlier selections would be sent again.
            lstConnection.Clear();

            // The branches are independent checks against one selected item. If nothing matches,
            // the list stays empty and is still broadcast.
            if (liname.SelectedItem == "option_1A")
            {
                lstConnection.Add("vh://ACCESS_KEY_PLACEHOLDER_1A");
            }

            if (liname.SelectedItem == "option_1B")
            {
                lstConnection.Add("vh://ACCESS_KEY_PLACEHOLDER_1B");
            }

            if (liname.SelectedItem == "option_1C")
            {
                lstConnection.Add("vh://ACCESS_KEY_PLACEHOLDER_1C");
            }

            if (liname.SelectedItem == "option_2A")
            {
                lstConnection.Add("vh://ACCESS_KEY_PLACEHOLDER_2A");
            }

            if (liname.SelectedItem == "option_3A")
            {
                lstConnection.Add("vh://ACCESS_KEY_PLACEHOLDER_3A");
            }

            if (liname.SelectedItem == "option_3B")
            {
                lstConnection.Add("vh://ACCESS_KEY_PLACEHOLDER_3B");
            }

            if (liname.SelectedItem == "option_3C")
            {
                lstConnection.Add("vh://ACCESS_KEY_PLACEHOLDER_3C");
            }

            if (liname.SelectedItem == "option_4A")
            {
                lstConnection.Add("vh://ACCESS_KEY_PLACEHOLDER_4A");
            }

            if (liname.SelectedItem == "option_5A")
            {
                lstConnection.Add("vh://ACCESS_KEY_PLACEHOLDER_5A");
            }

            if (liname.SelectedItem == "option_5B")
            {
                lstConnection.Add("vh://ACCESS_KEY_PLACEHOLDER_5B");
            }

            if (liname.SelectedItem == "option_5C")
            {
                lstConnection.Add("vh://ACCESS_KEY_PLACEHOLDER_5C");
            }

            // Subscribers to "connectvpn_testing" receive the page as sender and this same list
            // instance as the argument.
            MessagingCenter.Send<object, List<string>>(this, "connectvpn_testing", lstConnection);
        }

        //privacy policy
        private async void lnkPrivacy_Clicked(object sender, EventArgs e)
        {
            await Xamarin.Essentials.Launcher.OpenAsync(new Uri("https://privacy.example/privacy-policy/"));
        }

        private void btnGetScreenSize_Clicked(object sender, EventArgs e)
        {
            // Width and height come from the display in raw pixels, shown together with the
            // density factor.
            DisplayInfo di = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo;

            var width = di.Width;
            var height = di.Height;
            var density = di.Density;

            // DisplayAlert is UI work, so it is queued on the main thread.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                await DisplayAlert("screen size", "Width:" + width.ToString() + "\n height:" + height.ToString() + "\n D:" + density.ToString(), "OK");
            });
        }

        protected void adjustDesigns()
        {
            DisplayInfo di = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo;

            var width = di.Width;
            var height = di.Height;
            var density = di.Density;

            // Dividing pixels by density gives device-independent units. For example, 2340 pixels
            // at density 3 gives 780, which falls in the first tier only.
            var heightPixel = height / density;
            var widthPixel = width / density;

            // Every change below touches page controls, so the whole block runs on the main
            // thread.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                // The tiers stack: a height of 600 or less also passes this check. Its block then
                // overrides shared values, for example btnAutoSelectServer.Scale goes from 0.83 to
                // 0.7 and FontSize from 24 to 20. Heights above 780 keep the layout's own values.
                if (heightPixel <= 780)
                {
                    imgLogo.WidthRequest = 190;
                    imgConnectionFlowLogo.WidthRequest = 190;
                    imgLogoConnectingServers.WidthRequest = 190;

                    btnAutoSelectServer.FontSize = 24;
                    btnServerListDisconnect.FontSize = 24;
                    btnServerListDisconnectAuto.FontSize = 24;

                    btnAutoSelectServerExpress.Scale = 0.9;
                    btnAutoSelectServer.Scale = 0.83;
                }

                if (heightPixel <= 600)
                {
                    imgLogo.WidthRequest = 130;
                    imgConnectionFlowLogo.WidthRequest = 130;
                    imgLogoConnectingServers.WidthRequest = 130;
                    lblConnectionStatus.Scale = 0.8;
                    lblConfiguringServers.Scale = 0.8;
                    btnAutoSelectServer.Scale = 0.7;
                    btnAutoSelectServerExpress.Scale = 0.8;
                    btnServerListDisconnect.Scale = 0.8;
                    btnServerListDisconnectAuto.Scale = 0.8;
                    activityLoadingServers.Scale = 0.8;
                    vpnURL.Scale = 0.8;
                    lnkPrivacy.Scale = 0.8;
                    grdSocialMedia.Scale = 0.8;
                    lnkTwitter.Scale = 0.8;
                    lnkIG.Scale = 0.8;
                    lnkTelegram.Scale = 0.8;
                    grdSocialMedia.Margin = new Thickness(0, 10, 0, 0);
                    grdSocialMediaFlow.Scale = 0.8;
                    lnkTwitterFlow.Scale = 0.8;
                    lnkIGFlow.Scale = 0.8;
                    lnkTelegramFlow.Scale = 0.8;
                    grdSocialMediaFlow.Margin = new Thickness(0, 10, 0, 0);
                    vpnURLConnectionFlow.Scale = 0.8;
                    lnkPrivacyConnectionFlow.Scale = 0.8;
                    vpnURLWaitingToBuildConnection.Scale = 0.8;
                    lnkPrivacyWaitingToBuildConnection.Scale = 0.8;

                    imgLogo.Margin = new Thickness(0, 5, 0, 0);
                    imgConnectionFlowLogo.Margin = new Thickness(0, 5, 0, 0);
                    imgLogoConnectingServers.Margin = new Thickness(0, 5, 0, 0);

                    lblConnectionStatus.FontSize = 25;
                    lblConfiguringServers.FontSize = 20;
                    btnAutoSelectServer.FontSize = 20;
                    btnServerListDisconnect.FontSize = 20;
                    lblNumberOfAttempts.FontSize = 18;
                    lblTotalUsage.FontSize = 11;
                    btnServerListDisconnectAuto.FontSize = 18;
                    btnServerListDisconnect.Margin = new Thickness(20, 10, 20, 0);
                    lblConfiguringServers.Margin = new Thickness(30, 0, 30, 0);
                    lblNumberOfAttempts.Margin = new Thickness(30, 0, 30, 0);
                }
            });
        }

        private async void imgBtnTwitter_Clicked(object sender, EventArgs e)
        {
            await Xamarin.Essentials.Launcher.OpenAsync(new Uri("https://twitter.com/exampleapp"));
        }

        private async void imgBtnTelegram_Clicked(object sender, EventArgs e)
        {
            await Xamarin.Essentials.Launcher.OpenAsync(new Uri("https://t.me/exampleapp"));
        }
        private async void imgBtnInstgram_Clicked(object sender, EventArgs e)
        {
            await Xamarin.Essentials.Launcher.OpenAsync(new Uri("https://www.instagram.com/exampleapp/"));
        }

        private async void BtnExtendDuration_Clicked(object sender, EventArgs e)
        {
            // The "ME" operation is passed to the popup. It is also kept so that a "watch_ad"
            // result can reopen the popup with the same value.
            showExtendVPNSessionPopup("ME");
        }

        protected async void showExtendVPNSessionPopup(string popupOperation)
        {
            string timeout = "0";

            // With no server rows, the method does nothing and no popup or timer starts.
            if (dtServersConnectionList.Rows.Count > 0)
            {
                string version = AppInfo.VersionString;

                string app_version = dtServersConnectionList.Rows[0]["app_version"].ToString();

                timeout = dtServersConnectionList.Rows[0]["timeout"].ToString();

                // int.Parse throws if the column does not hold integer text.
                int remainingWaitSeconds = int.Parse(dtServersConnectionList.Rows[0]["manual_session_wait_seconds"].ToString());

                // Once the user has taken the "try_15" option, the popup gets a fixed timeout of
                // "10" instead of the server's value.
                if (vpnSessionTimeoutRewardType == "try_15")
                {
                    timeout = "10";
                }

                // Clearing the loaded flag in memory and in Preferences means a load from an
                // earlier popup is not treated as current.
                adLoaded = false;
                Preferences.Set("adLoaded", "N");

                checkTimerLoadingAd = true;

                // The timer checks the flag every second. When requestToDisplayAd becomes "Y", it
                // requests a rewarded interstitial once, resets the flag and returns false, which
                // stops the timer. Any other handler that sets checkTimerLoadingAd to false also
                // ends it on the next tick.
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    string requestToDisplayAd = Preferences.Get("requestToDisplayAd", "N");
                    if (requestToDisplayAd == "Y")
                    {
                        CrossMTAdmob.Current.LoadRewardedInterstitial("ca-app-pub-0000000000000000/0000000000", null);

                        checkTimerLoadingAd = false;

                        Preferences.Set("requestToDisplayAd", "N");
                    }

                    return checkTimerLoadingAd;
                });

                // The popup gets the timeout, operation, wait seconds and watched-ad list. Its
                // awaited result string decides which branch runs next.
                var resultPopup = await Application.Current.MainPage.Navigation.ShowPopupAsync(new PopupPLayAds(timeout, popupOperation, remainingWaitSeconds, lst_watchedAdTimes));

                if (resultPopup.ToString() == "try_15")
                {
                    // The countdown method is called without awaiting it, so this handler finishes
                    // while the reset runs.
                    vpnSessionTimeoutRewardType = "try_15";
                    checkingVPNSessionTimeoutCountDown("R");
                }
                else if (resultPopup.ToString() == "watch_ad")
                {
                    vpnSessionTimeoutRewardType = "watch_ad";
                    // With "E", the countdown method reopens this popup while the session has time
                    // left. Each "watch_ad" result therefore leads to another popup until a
                    // different result is returned.
                    checkingVPNSessionTimeoutCountDown("E", popupOperation);
                }
                else
                {
                    // Any other result stops the ad-loading timer without changing the countdown.
                    checkTimerLoadingAd = false;
                }
            }
        }

        protected async Task checkingVPNSessionTimeoutCountDown(string operation, string popupOperation="")
    {

            // ts is the time left until the deadline, and vpnTiming is the full session length in
            // milliseconds. For example, with 30 minutes and 10 minutes left, 600000 * 100 /
            // 1800000 = 33.3, so 66.7 percent has elapsed.
            TimeSpan ts = vpnSessionTimeoutCountDown - DateTime.UtcNow;

            long vpnTiming = vpnSessionTimeout * 60 * 1000;

            double percentage = ts.TotalMilliseconds * 100 / vpnTiming;
            percentage = 100 - percentage;

            // Below 100 the session is still running. After the deadline, ts is negative and the
            // percentage goes above 100.
            if (percentage < 100)
            {
                // "R" restarts the countdown through resetVPNSessionTimeoutCountDown with false as
                // its argument.
                if (operation == "R")
                {
                    resetVPNSessionTimeoutCountDown(false);
                }

                if (operation == "E")
                {
                    // Reopening the popup is UI work, so it is queued on the main thread.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        showExtendVPNSessionPopup(popupOperation);

                    });
                }
            }
            else
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                });
            }
        }

        private void lblConnectionSessionCountDown_Clicked(object sender, EventArgs e)
        {
            // Tapping the countdown label opens the same extension flow as the extend button.
            showExtendVPNSessionPopup("ME");
        }
    }
}
