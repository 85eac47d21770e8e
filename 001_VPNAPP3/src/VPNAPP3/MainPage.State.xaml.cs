/*
 * Keeps MainPage's shared state for the VPN connection, session timeout, data usage and ads, and
 * loads a rewarded interstitial ad while showing a countdown on a button. Every field here is
 * static, so all MainPage instances and any static caller share the same values. RewardIntAd
 * chooses which button shows progress and requests the ad. It then polls once a second on the main
 * thread until adLoaded reads true, when it clears the loading flag and resets the connection
 * buttons.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using MarcTron.Plugin;
using System.Data;

namespace VPNAPP3
{
    public partial class MainPage : ContentPage
    {
        private static bool startTimer = false;
        private static bool checkTokenTimer = false;
        private static bool reconnectVpnTimer = false;
        private static int _countSeconds = 0;

        public static bool IsInForeground { get; set; } = false;

        public static string serviceIdFileLocation { get; set; } = string.Empty;
        public static string appURL { get; set; } = string.Empty;
        public static string fcmToken { get; set; } = string.Empty;
        private static List<string> lstConnection = new List<string>();
        private static List<string> lstApprovedConnections = new List<string>();
        private static List<string> lstVpnStatus = new List<string>();

        /// <summary>
        /// Both tables are static and created empty, so they hold whatever rows were last stored
        /// across page instances.
        /// </summary>
        private static DataTable dtResult =new DataTable();
        private static DataTable dtServersConnectionList = new DataTable(); 

        public static string approvedConnectionIndex { get; set; } = string.Empty;
        public static int attemptedConnections { get; set; } = 0;
        public static string approvedConnectionIPAddress { get; set; } = string.Empty;
        /// <summary>
        /// Starts at -1, below any real megabyte count.
        /// </summary>
        public static double currentUsageMB = -1;
        public static string autoSelectServer { get; set; } = string.Empty;
        public static string connectionAction { get; set; } = "0";
        public static bool updateFCMToken { get; set; } = false;
        public static string userId { get; set; } = string.Empty;
        public static System.Net.IPAddress PublicIp { get; set; } = null;
        public static string NoConnectionDataError { get; set; } = "NCD";

        public static int attempts { get; set; } = 0;
        public static bool cancellationRequest { get; set; } = false;
        public static bool checkTimerConnecting { get; set; } = false;
        public static string connectionTimeoutOperation { get; set; } = string.Empty;
        public static bool rewardGained { get; set; } = false;
        public static int vpnSessionTimeout { get; set; } = 0;
        public static int storedVPNSessionTimeout { get; set; } = 0;

        /// <summary>
        /// Set once when the type is first initialized, not when a session starts.
        /// </summary>
        public static DateTime vpnSessionTimeoutCountDown { get; set; } = DateTime.UtcNow;
        public static bool vpnSessionTimeoutCountDownVibrated { get; set; } = false;
        public static bool vpnSessionTimeoutCountDownInitialized { get; set; } = false;
        public static bool checkTimerConnectedSession { get; set; } = false;
        public static string vpnSessionTimeoutRewardType { get; set; } = string.Empty; 
        
        public static int vpnSessionDuration { get; set; } = 0;
        public static List<int> lst_vpnSessionDuration { get; set; } = new List<int>();
        
        public static bool adLoaded { get; set; } = false;
        public static bool checkTimerLoadingAd { get; set; } = false;

        public static List<DateTime> lst_watchedAdTimes { get; set; } = new List<DateTime>();

        /// <summary>
        /// Returns immediately as async void, so callers cannot await the ad load or see its
        /// exceptions; failures only reach the alert in the catch block.
        /// </summary>
        private async void RewardIntAd(string popupOperation)
        {
            try
            {

                // The exact value "ME" drives the manual-extend button; any other value, including
                // null, drives the duration button.
                if (popupOperation == "ME")
                {
                    btnExtendSessionManually.Text = "بارگذاری...";
                    btnExtendSessionManually.IsEnabled = false;
                }
                else
                {
                    BtnExtendDuration.IsEnabled = false;
                    BtnExtendDuration.Text = "بارگذاری...";
                }

                // The load request is sent before the polling flag is set, so the timer below only
                // starts after the request is made.
                CrossMTAdmob.Current.LoadRewardedInterstitial("ca-app-pub-0000000000000000/0000000000", null);

                // This flag is the timer's return value; clearing it stops the polling.
                checkTimerLoadingAd = true;
                int timeoutSeconds = 30;

                // Device.StartTimer callbacks change button text, so the timer is started from the
                // main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                    {
                        //display the timer on the button
                        timeoutSeconds--;
                        if (popupOperation == "ME")
                        {
                            btnExtendSessionManually.Text = $"{timeoutSeconds} بارگذاری....";
                        }
                        else
                        {
                            BtnExtendDuration.Text = $"{timeoutSeconds} بارگذاری....";
                        }
                        // The countdown does not end at zero; it restarts at 30, so the text runs
                        // 29 down to 0, then 29 again.
                        if (timeoutSeconds == 0)
                        {
                            timeoutSeconds = 30;
                        }
                        // Once adLoaded is true, clearing the flag makes this tick return false,
                        // which stops the timer after the buttons are reset.
                        if (adLoaded)
                        {
                            checkTimerLoadingAd = false;
                            ResetConnectionButtons();
                        }
                        return checkTimerLoadingAd;

                    });
                });

            }
            catch (Exception ex) { await DisplayAlert("", "مدت دسترسی شما ملغی شده است", "بستن"); }
        }
    }
}
