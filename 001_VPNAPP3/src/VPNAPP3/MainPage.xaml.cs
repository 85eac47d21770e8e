/*
 * Builds the main VPN screen and connects it to three event sources: ad callbacks from
 * CrossMTAdmob, Firebase push notifications, and MessagingCenter messages sent under
 * Application.Current. After each interstitial or rewarded ad, the ad handlers choose between
 * automatic server selection and renewing the session countdown. That choice uses rewardGained,
 * connectionTimeoutOperation and whether lblConnectionSessionCountDown is visible. Status messages
 * update the views and start Device timers whose callbacks keep running only while shared flags
 * such as startTimer, checkTimerConnecting and checkTokenTimer stay true, so clearing a flag stops
 * its timer on the next tick. The ConnectionInfo message turns byte counters into a daily quota
 * kept in Preferences and a session countdown, and either limit can end the connection.
 */
using MarcTron.Plugin;
using MarcTron.Plugin.Extra;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.FirebasePushNotification;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace VPNAPP3
{
    public partial class MainPage : ContentPage
    {
        Dictionary<string, string> dic_connectionInfo = new Dictionary<string, string>();
        /// <summary>
        /// Only its cancellation state is read here: once cancellation is requested, the
        /// five-second token timer stops and starts no more background tasks. Passing its Token to
        /// Task.Run only keeps a task from starting if cancellation was already requested; it does
        /// not stop one already running.
        /// </summary>
        private CancellationTokenSource tokenSource = new CancellationTokenSource();

        /// <summary>
        /// Ad and push handlers are attached before adjustDesigns, showLayoutOperation("D") and
        /// populateListServers("F") run. The MessagingCenter subscriptions come last, and
        /// MessagingCenter does not queue messages, so anything sent before they are registered is
        /// not seen by this page.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();

            // An interstitial is shown as soon as it loads. The adLoaded flag, the "adLoaded"
            // preference set to "Y" and the UTC time appended to lst_watchedAdTimes record that an
            // ad was served.
            CrossMTAdmob.Current.OnInterstitialLoaded += async (sender, args) =>
            {
                CrossMTAdmob.Current.ShowInterstitial();
                ResetConnectionButtons();
                adLoaded = true;
                Preferences.Set("adLoaded", "Y");
                lst_watchedAdTimes.Add(DateTime.UtcNow);
            };
            // A failed load sets the preference to "E" and the flow continues without an ad. With
            // the session countdown hidden, it goes straight to automatic server selection in the
            // current mode. With the countdown visible, it calls
            // checkingVPNSessionTimeoutCountDown("R") instead. A connectionTimeoutOperation other
            // than "E" or "N" starts no selection and only resets the buttons.
            CrossMTAdmob.Current.OnInterstitialFailedToLoad += async (sender, args) =>
            {
                Preferences.Set("adLoaded", "E");
                if (lblConnectionSessionCountDown.IsVisible == false)
                {
                    if (connectionTimeoutOperation == "E") { AutoSelectServerOperation("E"); }
                    if (connectionTimeoutOperation == "N") { AutoSelectServerOperation("N"); }
                    ResetConnectionButtons();
                }
                else
                {
                    checkingVPNSessionTimeoutCountDown("R");
                }
            };
            // Same branching as a failed load, but the "adLoaded" preference is left unchanged.
            CrossMTAdmob.Current.OnInterstitialFailedToShow += async (sender, args) =>
            {
                if (lblConnectionSessionCountDown.IsVisible == false)
                {
                    if (connectionTimeoutOperation == "E") { AutoSelectServerOperation("E"); }
                    if (connectionTimeoutOperation == "N") { AutoSelectServerOperation("N"); }
                    ResetConnectionButtons();
                }
                else
                {
                    checkingVPNSessionTimeoutCountDown("R");
                }
            };
            // For interstitials the impression itself counts as the reward, so the close handler
            // below treats any shown interstitial like an earned rewarded ad.
            CrossMTAdmob.Current.OnInterstitialImpression += async (sender, args) =>
            {
                rewardGained = true;
            };
            // If no impression was recorded, the close runs the express auto-select button handler
            // on the main thread instead. rewardGained is cleared after every close, so the next
            // ad starts from false.
            CrossMTAdmob.Current.OnInterstitialClosed += async (sender, args) =>
            {
                if (rewardGained)
                {
                    if (lblConnectionSessionCountDown.IsVisible == false)
                    {
                        if (connectionTimeoutOperation == "E") { AutoSelectServerOperation("E"); }
                        if (connectionTimeoutOperation == "N") { AutoSelectServerOperation("N"); }
                    }
                    else
                    {
                        checkingVPNSessionTimeoutCountDown("R");
                    }
                }
                else
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        btnAutoSelectServerExpress_Clicked(new object(), new EventArgs());
                    });
                }
                ResetConnectionButtons();
                rewardGained = false;
            };

            // Rewarded ads follow the interstitial pattern: shown on load and recorded in
            // adLoaded, the preference and lst_watchedAdTimes.
            CrossMTAdmob.Current.OnRewardedLoaded += async (sender, args) =>
            {
                CrossMTAdmob.Current.ShowRewardedInterstitial();
                ResetConnectionButtons();
                adLoaded = true;
                Preferences.Set("adLoaded", "Y");
                lst_watchedAdTimes.Add(DateTime.UtcNow);
            };
            // rewardGained is set only by OnUserEarnedReward here, so closing a rewarded ad before
            // the reward is earned takes the express auto-select path rather than continuing the
            // selected operation.
            CrossMTAdmob.Current.OnRewardedClosed += async (sender, args) =>
            {
                if (rewardGained)
                {
                    if (lblConnectionSessionCountDown.IsVisible == false)
                    {
                        if (connectionTimeoutOperation == "E") { AutoSelectServerOperation("E"); }
                        if (connectionTimeoutOperation == "N") { AutoSelectServerOperation("N"); }
                    }
                    else
                    {
                        checkingVPNSessionTimeoutCountDown("R");
                    }
                }
                else
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        btnAutoSelectServerExpress_Clicked(new object(), new EventArgs());
                    });
                }
                ResetConnectionButtons();
                rewardGained = false;
            };
            CrossMTAdmob.Current.OnRewardedFailedToLoad += async (sender, args) =>
            {
                // When no rewarded ad can be loaded, an interstitial is requested instead, and the
                // interstitial load or failure handler above then carries the flow on.
                CrossMTAdmob.Current.LoadInterstitial("ca-app-pub-XXXXXXXXXXXXXXXX/XXXXXXXXXX");
            };
            CrossMTAdmob.Current.OnRewardedFailedToShow += async (sender, args) =>
            {
            };
            CrossMTAdmob.Current.OnUserEarnedReward += async (sender, args) =>
            {
                rewardGained = true;
            };

            // The page binds to itself, so bindings in its markup resolve against members of this
            // class.
            BindingContext = this;

            // The service base address comes from the "appURL" preference, with a built-in default
            // when none is stored.
            appURL = Preferences.Get("appURL", "https://service.example");
            // Subscribing to the "all" topic lets the device receive notifications sent to that
            // topic, as well as messages addressed to its own token.
            CrossFirebasePushNotification.Current.Subscribe("all");
            CrossFirebasePushNotification.Current.OnTokenRefresh += Current_OnTokenRefresh;
            CrossFirebasePushNotification.Current.OnNotificationOpened += Current_OnNotificationOpened;
            CrossFirebasePushNotification.Current.OnNotificationReceived += Current_OnNotificationReceived;

            adjustDesigns();
            showLayoutOperation("D");
            populateListServers("F");
            fcmToken = CrossFirebasePushNotification.Current.Token;

            // The plugin may not have a token yet at startup. In that case the last one kept in
            // the "nt" preference is used, and an empty string remains if neither exists.
            if (string.IsNullOrEmpty(fcmToken))
            {
                fcmToken = Preferences.Get("nt", string.Empty);
            }

            MessagingCenter.Subscribe<Application, List<string>>(Application.Current, "ConnectionStatusList", async (sender, arg) =>
            {
                // Replaces lstVpnStatus with each list received; the reference is stored as sent,
                // not copied.
                lstVpnStatus = arg;
            });

            MessagingCenter.Subscribe<Application, string>(Application.Current, "close_vpn_connection", async (sender, arg) =>
            {
                // A close request runs the normal disconnect handler and then resets
                // connectionAction to "0". That makes the two ConnectionStatus handlers below
                // ignore later messages until connectionAction is "100" again.
                btnDisconnect_Clicked(new object(), new EventArgs());
                connectionAction = "0";
            });

            MessagingCenter.Subscribe<Application, List<string>>(Application.Current, "ConnectionStatus_0", async (sender, arg) =>
            {
                // Acts only while connectionAction is "100", and arg must hold at least two items,
                // with the state name at index 1. All logos and action buttons are hidden first,
                // then exactly one logo is shown for "Disconnected", "Connecting" or "Connected".
                // Any other value leaves all three logos hidden.
                if (connectionAction == "100")
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        imgLogoDisconnected.IsVisible = false;
                        imgLogoConnected.IsVisible = false;
                        imgLogoConnecting.IsVisible = false;
                        btnDisconnect.IsVisible = false;
                        btnOption3.IsVisible = false;
                        grdUsage.IsVisible = false;
                        vpnURL.IsVisible = true;

                        // Only the disconnected state shows btnOption3, re-enabled with its
                        // connect text; the two active states show btnDisconnect instead.
                        if (arg[1] == "Disconnected")
                        {
                            layoutLoading.IsVisible = false;
                            btnOption3.IsVisible = true;
                            imgLogoDisconnected.IsVisible = true;
                            btnOption3.IsEnabled = true;
                            btnOption3.Text = "اتصال به شبکه";
                        }
                        if (arg[1] == "Connecting")
                        {
                            imgLogoConnecting.IsVisible = true;
                            btnOption3.IsVisible = false;
                            btnDisconnect.IsVisible = true;
                        }
                        if (arg[1] == "Connected")
                        {
                            imgLogoConnected.IsVisible = true;
                            btnDisconnect.IsVisible = true;
                        }
                    });
                }
            });

            MessagingCenter.Subscribe<Application, List<string>>(Application.Current, "ConnectionStatus", async (sender, arg) =>
            {
                // Works like ConnectionStatus_0, but also copies the state into
                // lblConnectionStatus and shows the usage grid only when connected. On
                // "Disconnected" it clears userId and stops the ten-second connection-info poll by
                // clearing startTimer.
                if (connectionAction == "100")
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        lblConnectionStatus.Text = arg[1];
                        imgLogoDisconnected.IsVisible = false;
                        imgLogoConnected.IsVisible = false;
                        imgLogoConnecting.IsVisible = false;
                        grdUsage.IsVisible = false;

                        if (arg[1] == "Disconnected")
                        {
                            userId = string.Empty;
                            startTimer = false;
                        }
                        if (arg[1] == "Connecting")
                        {
                            imgLogoConnecting.IsVisible = true;
                            startTimer = false;
                        }
                        if (arg[1] == "Connected")
                        {
                            imgLogoConnected.IsVisible = true;
                            grdUsage.IsVisible = true;
                        }

                        if (arg[1] == "Disconnected")
                        {
                            layoutLoading.IsVisible = false;
                            vpnURL.IsVisible = false;
                            imgLogoDisconnected.IsVisible = true;
                            btnOption3.IsVisible = true;
                            btnDisconnect.IsVisible = false;
                            vpnURL.IsVisible = true;
                            // Resetting connectionAction here makes this handler and
                            // ConnectionStatus_0 drop further messages until connectionAction is
                            // set back to "100".
                            connectionAction = "0";
                        }
                        else
                        {
                            layoutLoading.IsVisible = false;
                            btnOption3.IsVisible = false;
                            btnDisconnect.IsVisible = true;
                        }
                    });
                }
            });

            MessagingCenter.Subscribe<Application, List<string>>(Application.Current, "ConnectionTestApprovedConnectionIndex", async (sender, arg) =>
            {
                // Records the index and IP of the connection that passed testing. The index later
                // selects the server row whose max_usage caps daily traffic, and a non-empty IP is
                // one of the conditions for the token timer to start registration.
                approvedConnectionIndex = arg[0];
                approvedConnectionIPAddress = arg[1];
            });

            MessagingCenter.Subscribe<Application, List<string>>(Application.Current, "ConnectionTestStatusList", async (sender, arg) =>
            {
                // Main status handler during server testing, with the state name in arg[1]. All
                // session and usage views are hidden first and each branch re-shows what it needs,
                // so a state matched by no branch leaves them hidden.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    BtnExtendDuration.IsVisible = false;
                    grdConnectionFlow.IsVisible = false;
                    scrollConnectionFlow.IsVisible = false;
                    lblConnectionSessionCountDown.IsVisible = false;
                    btnExtendSessionManually.IsVisible = false;

                    usagePercentage.IsVisible = false;
                    lblTotalUsage.IsVisible = false;
                    lblTotalUsagePercentage.IsVisible = false;


                    if (arg[1] == "Disconnected")
                    {
                        // Disconnection clears every ad and timer flag, so the connecting
                        // countdown and the connection-info poll stop on their next tick. The
                        // session length and its history are reset as well.
                        adLoaded = false;
                        Preferences.Set("adLoaded", "N");
                        checkTimerLoadingAd = false;
                        checkTimerConnecting = false;
                        startTimer = false;
                        lblConnectionStatus.Text = "خارج از شبكه";
                        framConnectionStatus.BackgroundColor = Color.FromHex("#F44236");
                        vpnSessionDuration = 0;
                        lst_vpnSessionDuration.Clear();
                        // An empty server table means the list has not arrived yet, so the waiting
                        // layout is shown instead of the server picker.
                        if (dtServersConnectionList.Rows.Count > 0)
                        {
                            // The picker is filled only while it is empty. As a result, the
                            // version check and the manual-extension setting below run once per
                            // page, on the first disconnected status after servers load, and read
                            // their settings from row 0 only.
                            if (liname.Items.Count == 0)
                            {
                                foreach (DataRow item in dtServersConnectionList.Rows)
                                {
                                    liname.Items.Add(item["id"].ToString());
                                }
                                liname.SelectedIndex = 0;

                                string appVersion = AppInfo.VersionString;
                                string serverSetupAppVersion = dtServersConnectionList.Rows[0]["app_version"].ToString();
                                string skip_app_version_check = dtServersConnectionList.Rows[0]["skip_app_version_check"].ToString();
                                string manual_session_extension = dtServersConnectionList.Rows[0]["manual_session_extension"].ToString();

                                // With skip_app_version_check set to "N", any difference between
                                // the installed version string and app_version raises the alert,
                                // whether older or newer. Its accept button is null, leaving only
                                // the close button, so DisplayAlert returns false and the process
                                // is killed once the alert is dismissed.
                                if (appVersion != serverSetupAppVersion && skip_app_version_check == "N")
                                {
                                    if (await DisplayAlert("برنامه نیاز به به روز رسانی دارد", "این نسخه از اپلیکیشن  منسوخ شده است. لطفا اپلیکیشن را به به روز کنید", null, "بستن برنامه") == false)
                                    {
                                        Process.GetCurrentProcess().Kill();
                                    }
                                }
                                // Manual extension is off when the server row disables it or when
                                // the session reward type is "try_15"; any other combination
                                // enables the button.
                                if (manual_session_extension == "N" || vpnSessionTimeoutRewardType == "try_15")
                                {
                                    btnExtendSessionManually.IsEnabled = false;
                                }
                                else
                                {
                                    btnExtendSessionManually.IsEnabled = true;
                                }
                            }
                            grdConnectToServer.IsVisible = true;
                            scrollConnectToServer.IsVisible = true;
                            grdWaitingToBuildConnection.IsVisible = false;
                            scrollWaitingToBuildConnection.IsVisible = false;
                        }
                        else
                        {
                            grdConnectToServer.IsVisible = false;
                            scrollConnectToServer.IsVisible = false;
                            grdWaitingToBuildConnection.IsVisible = true;
                            scrollWaitingToBuildConnection.IsVisible = true;
                        }
                    }
                    if (arg[1] == "Connecting")
                    {
                        startTimer = false;
                        framConnectionStatus.BackgroundColor = Color.FromHex("#F5BE01");
                        lblConnectionStatus.Text = "در حال اتصال...";

                        usagePercentage.IsVisible = true;
                        lblTotalUsage.IsVisible = true;
                        lblTotalUsagePercentage.IsVisible = true;
                        // Progress counts the server being tried now, one more than the failures
                        // so far. With attemptedConnections at 2 and 5 rows, the label reads 3 - 5
                        // and the integer percentage is 300 / 5 = 60, animated to 0.6. Rows.Count
                        // must be non-zero, since it is the integer divisor.
                        lblTotalUsage.Text = "سرور: " + (attemptedConnections + 1).ToString() + " - " + dtServersConnectionList.Rows.Count.ToString();
                        int convertedPercentage = ((attemptedConnections + 1) * 100) / dtServersConnectionList.Rows.Count;
                        lblTotalUsagePercentage.Text = convertedPercentage.ToString() + "%";
                        usagePercentage.ProgressTo(convertedPercentage * 0.01, 500, Easing.Linear);

                        // The checkTimerConnecting guard keeps a single connecting countdown alive
                        // even when "Connecting" arrives repeatedly. The countdown lasts 30
                        // seconds by default, or the analogue or express column of row 0 for "N"
                        // or "E", parsed as an integer.
                        if (checkTimerConnecting == false)
                        {
                            int timeoutSeconds = 30;
                            if (connectionTimeoutOperation == "N") { timeoutSeconds = int.Parse(dtServersConnectionList.Rows[0]["analogue"].ToString()); }
                            if (connectionTimeoutOperation == "E") { timeoutSeconds = int.Parse(dtServersConnectionList.Rows[0]["express"].ToString()); }
                            checkTimerConnecting = true;
                            // Each one-second tick decrements first, so with express set to 20 the
                            // label shows 19 down to 1, then the server-change text at 0, where
                            // the flag is cleared and the timer stops. The callback returns
                            // checkTimerConnecting, so the Connected and Disconnected branches
                            // stop this countdown on its next tick by clearing that flag.
                            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                            {
                                timeoutSeconds--;
                                if (arg[1] == "Connecting" && checkTimerConnecting == true)
                                {
                                    if (timeoutSeconds == 0)
                                    {
                                        lblConnectionStatus.Text = " تغییر سرور...";
                                    }
                                    else
                                    {
                                        lblConnectionStatus.Text = " در حال اتصال (" + timeoutSeconds.ToString() + ")...";
                                    }
                                }
                                else if (arg[1] == "Connected")
                                {
                                    lblConnectionStatus.Text = "ارتباط برقرار است";
                                }
                                else if (arg[1] == "Disconnected")
                                {
                                    lblConnectionStatus.Text = "خارج از شبكه";
                                }
                                if (timeoutSeconds == 0)
                                {
                                    checkTimerConnecting = false;
                                }
                                return checkTimerConnecting;
                            });
                        }
                    }
                    if (arg[1] == "Connected")
                    {
                        // On connection, the usage bar is reset to zero until the first
                        // connection-info update fills it, and the session countdown label and
                        // manual extension button appear.
                        checkTimerConnecting = false;
                        framConnectionStatus.BackgroundColor = Color.FromHex("#4CB25A");
                        lblConnectionStatus.Text = "ارتباط برقرار است";

                        usagePercentage.IsVisible = true;
                        lblTotalUsage.IsVisible = true;
                        lblTotalUsagePercentage.IsVisible = true;
                        lblTotalUsage.Text = "محاسبه روزانه مصرف دیتا...";
                        lblTotalUsagePercentage.Text = "0%";
                        usagePercentage.ProgressTo(0, 500, Easing.Linear);

                        lblConnectionSessionCountDown.Text = string.Empty;
                        lblConnectionSessionCountDown.IsVisible = true;
                        btnExtendSessionManually.IsVisible = true;
                        imgLogo.Margin = new Thickness(0, 20, 0, 10);

                        // startTimer prevents a second poll from starting when "Connected"
                        // repeats. The countdown is reset, and currentUsageMB is set to -1 so the
                        // next usage update reloads the stored daily total. Connection info is
                        // then requested once now and every ten seconds while startTimer stays
                        // true.
                        if (startTimer == false)
                        {
                            resetVPNSessionTimeoutCountDown(true);
                            startTimer = true;
                            currentUsageMB = -1;
                            getConnectionInfo(null);
                            Device.StartTimer(TimeSpan.FromSeconds(10), () =>
                            {
                                getConnectionInfo(null);
                                return startTimer;
                            });

                            // Every five seconds the stored token is read. Once the token and
                            // approvedConnectionIPAddress are both non-empty and the token source
                            // is not cancelled, the timer stops itself. It then starts the country
                            // lookup and token registration on the thread pool without awaiting
                            // them. Cancellation also stops the timer; otherwise it keeps polling.
                            checkTokenTimer = true;
                            Device.StartTimer(TimeSpan.FromSeconds(5), () =>
                            {
                                fcmToken = Preferences.Get("nt", string.Empty);
                                if (!string.IsNullOrEmpty(fcmToken))
                                {
                                    if (!string.IsNullOrEmpty(approvedConnectionIPAddress))
                                    {
                                        if (tokenSource.IsCancellationRequested == false)
                                        {
                                            checkTokenTimer = false;
                                            _ = Task.Run(() => getCountryNew(), tokenSource.Token);                                            
                                            _ = Task.Run(() => registerFCMToken(), tokenSource.Token);
                                        }
                                    }
                                }
                                if (tokenSource.IsCancellationRequested)
                                {
                                    checkTokenTimer = false;
                                }
                                return checkTokenTimer;
                            });
                        }
                    }
                    // Any state other than "Disconnected" switches to the server list layout and
                    // replaces the auto-select buttons with the disconnect button.
                    if (arg[1] == "Disconnected")
                    {
                        btnAutoSelectServer.IsVisible = true;
                        btnAutoSelectServerExpress.IsVisible = true;
                        btnServerListDisconnect.IsVisible = false;
                    }
                    else
                    {
                        grdWaitingToBuildConnection.IsVisible = false;
                        scrollWaitingToBuildConnection.IsVisible = false;
                        grdConnectToServer.IsVisible = true;
                        scrollConnectToServer.IsVisible = true;
                        btnAutoSelectServer.IsVisible = false;
                        btnAutoSelectServerExpress.IsVisible = false;
                        btnServerListDisconnect.IsVisible = true;
                    }
                });
            });
            MessagingCenter.Subscribe<Application, string>(Application.Current, "ConnectionTestStatusListError", async (sender, arg) =>
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    // Each failed server test counts as one attempt. With 2 failures out of 4
                    // rows, the label reads 2 - 4 and the bar moves to 50 percent. When the count
                    // reaches the number of rows, every server has failed, so the user is told and
                    // the server-list disconnect runs after the alert is dismissed.
                    attemptedConnections++;
                    lblConenctionProgress.Text = "سرور: " + attemptedConnections.ToString() + " - " + dtServersConnectionList.Rows.Count.ToString();
                    int convertedPercentage = (attemptedConnections * 100) / dtServersConnectionList.Rows.Count;
                    lblConenctionProgressPercentage.Text = convertedPercentage.ToString() + "%";
                    progressConnectionStepts.ProgressTo(convertedPercentage * 0.01, 500, Easing.Linear);

                    if (attemptedConnections >= dtServersConnectionList.Rows.Count)
                    {
                        await DisplayAlert("اتصال ناموفق بود", "متأسفیم، نتوانستیم به سرور متصل شویم", null, "ادامه");
                        btnServerListDisconnect_Clicked(new object(), new EventArgs());
                    }
                });
            });
            MessagingCenter.Subscribe<Application, string>(Application.Current, "pass_approvoed_connections", async (sender, arg) =>
            {
                // arg is a connection index string, and lstApprovedConnections lets each index act
                // only once, so a repeated message is ignored. Indexes "0" and "1" drive separate
                // steps of the connection progress; any other value is only recorded.
                if (lstApprovedConnections.Contains(arg) == false)
                {
                    lstApprovedConnections.Add(arg);
                    if (arg == "0")
                    {
                        // After ConfigureAwait(false) the handler no longer runs on the UI thread,
                        // which is why each view update below is posted with
                        // BeginInvokeOnMainThread. The first stored connection string is sent
                        // encrypted to the "update_buf" job without waiting for the reply.
                        await Task.Delay(500).ConfigureAwait(false);
                        if (lstConnection.Count > 0)
                        {
                            FormUrlEncodedContent postData = new FormUrlEncodedContent(new[]{
                                new KeyValuePair<string,string>("AToken", Encrypt(lstConnection[0]))
                            });
                            _ = postJob("update_buf", postData);
                        }

                        await Task.Delay(500).ConfigureAwait(false);
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                        {
                            progressConnectionStepts.ProgressTo(0.4, 500, Easing.Linear);
                            lblConenctionProgress.Text = " شماره سرور 2";
                            lblConenctionProgressPercentage.Text = "40%";
                        });

                        // Polls the "nt" preference every 200 ms with no time limit. Token
                        // registration and then the country lookup therefore run, in that order,
                        // only after a push token has been stored.
                        while (string.IsNullOrEmpty(Preferences.Get("nt", string.Empty)))
                        {
                            await Task.Delay(200).ConfigureAwait(false);
                        }
                        await registerFCMToken();
                        await getCountry();
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                        {
                            progressConnectionStepts.ProgressTo(0.6, 500, Easing.Linear);
                            lblConenctionProgress.Text = " شماره سرور 2";
                            lblConenctionProgressPercentage.Text = "60%";
                        });
                    }
                    if (arg == "1")
                    {
                        // Index "1" switches to the connected layout and starts the ten-second
                        // connection-info poll. It also reports one more connection through
                        // updateConnectionCount("add").
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                        {
                            progressConnectionStepts.ProgressTo(0.9, 500, Easing.Linear);
                            lblConenctionProgress.Text = " شماره سرور 4";
                            lblConenctionProgressPercentage.Text = "90%";
                        });
                        showLayoutOperation("C");
                        usagePercentage.ProgressTo(0, 500, Easing.Linear);

                        startTimer = true;
                        getConnectionInfo(null);
                        Device.StartTimer(TimeSpan.FromSeconds(10), () =>
                        {
                            getConnectionInfo(null);
                            return startTimer;
                        });
                        updateConnectionCount("add");
                    }
                }
            });

            MessagingCenter.Subscribe<Application, string>(Application.Current, "SendNotificationToB", async (sender, arg) =>
            {
            });
            MessagingCenter.Subscribe<Application, List<string>>(Application.Current, "reconnect_vpn", async (sender, arg) =>
            {
                // Each reconnect message increments attempts and shows the count on btnAttempt.
                // arg must hold at least three entries, since indexes 0 to 2 are read and
                // encrypted.
                attempts++;
                FormUrlEncodedContent postData = new FormUrlEncodedContent(new[]{
                    new KeyValuePair<string,string>("Token", Encrypt(arg[0])),
                    new KeyValuePair<string,string>("Error", Encrypt(arg[1])),
                    new KeyValuePair<string,string>("Stack", Encrypt(arg[2]))
                });
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    btnAttempt.IsVisible = true;
                    btnAttempt.Text = " سرور شماره " + attempts.ToString();
                });
            });

            MessagingCenter.Subscribe<Application, List<long>>(Application.Current, "ConnectionInfo", async (sender, arg) =>
            {
                // Receives traffic counters as longs, and indexes 2 and 3 are summed as the
                // session's bytes. All work runs on the main thread, and only once a tested
                // connection index is known. Any exception, such as a stored value that fails to
                // parse, stops the connection-info poll by clearing startTimer.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () => {
                    try
                    {
                        if (arg.Count > 0)
                        {
                            if (string.IsNullOrEmpty(approvedConnectionIndex) == false)
                            {

                                // Daily quota window: the first-use time is stored as text and
                                // parsed back. Once more than 24 hours have passed, the start time
                                // moves to now and the stored and cached totals restart at zero.
                                // With no stored time, a new window starts now.
                                string firstUsage = Preferences.Get("first_use", string.Empty);
                                if (string.IsNullOrEmpty(firstUsage) == false)
                                {
                                    if ((DateTime.UtcNow - DateTime.Parse(firstUsage)).TotalHours > 24)
                                    {
                                        Preferences.Set("first_use", DateTime.UtcNow.ToString());
                                        Preferences.Set("usage", "0");
                                        currentUsageMB = 0;
                                    }
                                }
                                else
                                {
                                    Preferences.Set("first_use", DateTime.UtcNow.ToString());
                                    Preferences.Set("usage", "0");
                                }
                                // Bytes become megabytes in two steps: 52,428,800 bytes divided by
                                // 1024 in integer arithmetic gives 51,200, and dividing by 1024.0
                                // gives 50.0 MB. The quota comes from the max_usage of the row at
                                // approvedConnectionIndex.
                                double maxUsageInMB = double.Parse(dtServersConnectionList.Rows[int.Parse(approvedConnectionIndex)]["max_usage"].ToString());
                                double sessionUsageInMB = (arg[2] + arg[3]) / 1024 / 1024.0;
                                // A negative cached value makes the daily total reload from the
                                // stored preference once a session, and the session's bytes are
                                // added to that starting value on every tick.
                                if (currentUsageMB < 0) currentUsageMB = double.Parse(Preferences.Get("usage", "0"));
                                // The running total is saved on every tick, so the daily figure
                                // survives restarts. With 100 MB cached, 50 MB this session and a
                                // 300 MB limit, the total is 150 MB and usage reads 50%. At 100
                                // percent or more, the poll stops, an alert is shown without
                                // waiting, and the connection is closed.
                                double totalUsageInMB = currentUsageMB + sessionUsageInMB;
                                Preferences.Set("usage", totalUsageInMB.ToString());
                                double totalUsagePercentage = (totalUsageInMB * 100) / maxUsageInMB;
                                if (totalUsagePercentage >= 100)
                                {
                                    startTimer = false;
                                    _ = DisplayAlert("دسترسی محدود", "سهمیه ترافیک روزانه شما به اتمام رسیده است. ", null, "ادامه");
                                    btnServerListDisconnect_Clicked(new object(), new EventArgs());
                                }
                                // The label shows two decimals, while the bar takes the same value
                                // as a fraction of one, so 50% moves it to 0.5.
                                lblTotalUsagePercentage.Text = Math.Round(totalUsagePercentage, 2).ToString() + "%";
                                totalUsagePercentage = totalUsagePercentage * 0.01;
                                usagePercentage.ProgressTo(totalUsagePercentage, 500, Easing.Linear);
                                lblTotalUsage.Text = Math.Round(totalUsageInMB, 2).ToString() + " - " + maxUsageInMB.ToString() + "MB";

                                // The same variable is reused for the share of session time used.
                                // With a 30 minute session the interval is 1,800,000 ms, and with
                                // 6 minutes left that is 20 percent remaining, so 80 percent used.
                                // The label shows the whole minutes left, two digits wide.
                                TimeSpan countdownAct = vpnSessionTimeoutCountDown - DateTime.UtcNow;
                                Int64 timeInterval = vpnSessionDuration * 60 * 1000;
                                totalUsagePercentage = (countdownAct.TotalMilliseconds * 100) / (timeInterval);
                                totalUsagePercentage = 100 - totalUsagePercentage;
                                string sessionCounter = string.Empty;
                                if (countdownAct.TotalMinutes < 2)
                                {
                                    sessionCounter = string.Format("{0:D2}", (int)(countdownAct.TotalMinutes)) + " دقیقه";
                                }
                                else
                                {
                                    sessionCounter = string.Format("{0:D2}", (int)(countdownAct.TotalMinutes)) + " دقیقه";
                                }
                                lblConnectionSessionCountDown.Text = sessionCounter;

                                // At 80 percent of the session, for the watch_ad reward type, the
                                // warning runs once per session because the vibrated flag blocks
                                // repeats. It shrinks the disconnect button and shows the extend
                                // button labelled with vpnSessionTimeout minutes. It then sends
                                // the alert with the minutes left and vibrates five times, 600 ms
                                // apart, ignoring platform errors.
                                if (totalUsagePercentage >= 80 && vpnSessionTimeoutRewardType == "watch_ad" && vpnSessionTimeoutCountDownVibrated == false)
                                {

                                    vpnSessionTimeoutCountDownVibrated = true;
                                    btnServerListDisconnect.Scale = 0.8;
                                    BtnExtendDuration.IsVisible = true;
                                    BtnExtendDuration.Text = " تمدید برای مدت " + vpnSessionTimeout.ToString() + " دقیقه ";
                                    sendSessionAlertLimit(((int)countdownAct.TotalMinutes).ToString());
                                    // Everything after this await resumes off the UI thread
                                    // because of ConfigureAwait(false). This is why only Vibration
                                    // calls follow it, and the view update below is posted back.
                                    await Task.Delay(2000).ConfigureAwait(false);
                                    try
                                    {
                                        Vibration.Vibrate();
                                        await Task.Delay(600).ConfigureAwait(false);
                                        Vibration.Vibrate();
                                        await Task.Delay(600).ConfigureAwait(false);
                                        Vibration.Vibrate();
                                        await Task.Delay(600).ConfigureAwait(false);
                                        Vibration.Vibrate();
                                        await Task.Delay(600).ConfigureAwait(false);
                                        Vibration.Vibrate();
                                        await Task.Delay(600).ConfigureAwait(false);
                                    }
                                    catch (FeatureNotSupportedException)
                                    {

                                    }
                                    catch (Exception)
                                    {

                                    }
                                }

                                // When the session time is used up, the extend button is hidden,
                                // the connection is closed and the poll stops.
                                if (totalUsagePercentage >= 100)
                                {
                                    Device.BeginInvokeOnMainThread(() => BtnExtendDuration.IsVisible = false);
                                    btnServerListDisconnect_Clicked(new object(), new EventArgs());
                                    startTimer = false;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        startTimer = false;
                    }

                });
            });
        }

    }
}
