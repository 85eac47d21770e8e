/*
 * Fetches and ranks the VPN server list, reports connection counts and the device token to a
 * backend, and drives the connect, test and disconnect flows of the page. populateListServers
 * tries mirror endpoints in turn until one returns a usable list. It then picks one row by time
 * schedule and stores the reordered rows in dtServersConnectionList. AutoSelectServerOperation and
 * btnServerListTesting_Clicked read that table, row 0 carrying the global settings, to build
 * dic_connectionInfo and send it over MessagingCenter. Backend calls that fail go through
 * showSystemError, which maps the failed operation name back to a retry or a disconnect. The
 * handlers share tokenSource, connectionTimeoutOperation ("N" or "E") and
 * vpnSessionTimeoutRewardType, so the list must be loaded before a connect reads its rows.
 */
using Plugin.FirebasePushNotification;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Timers;
using System.Data;
using Xamarin.Forms.Internals;
using MarcTron.Plugin;
using MarcTron.Plugin.Extra;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Net.Http;
using System.Threading;
using Xamarin.CommunityToolkit.Extensions;

namespace VPNAPP3
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Reports an "add" or "remove" of a connection to the backend under the job name
        /// "update_connection_count_" plus the operation. It sends the encrypted stored token "nt"
        /// and the encrypted id of the first row of dtResult. On "add" the decrypted reply becomes
        /// userId. Being async void, callers never wait for it. Any exception is shown as system
        /// error code 160.
        /// </summary>
        private async void updateConnectionCount(string operation)
        {
            try
            {
                // With no result rows, nothing is sent and no error is shown.
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    string connectionId = dtResult.Rows[0]["id"].ToString();
                    string userToken = Preferences.Get("nt", string.Empty);
                    if (!string.IsNullOrEmpty(userToken))
                    {
                        var parameters = new FormUrlEncodedContent(new[]
                        {
                            new KeyValuePair<string, string>("Token", Encrypt(userToken)),
                            new KeyValuePair<string, string>("AToken", Encrypt(connectionId))
                        });
                        var res = await postJob("update_connection_count_" + operation, parameters);

                        // "E", "CE" and an empty reply all count as failure. showSystemError may
                        // call this method again with the same operation if the user chooses to
                        // retry.
                        if (res == "E" || res == "CE" || res == "")
                        {
                            showSystemError("update_connection_count_" + operation, "110");
                        }
                        else
                        {
                            // Only the "add" reply carries a payload; for "remove" any non-failure
                            // reply is accepted as is.
                            if (operation == "add")
                            {
                                string userid = Decrypt(res);
                                if (!string.IsNullOrEmpty(userid))
                                {
                                    userId = userid;
                                }
                                else
                                {
                                    showSystemError("update_connection_count_" + operation, "120");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without a stored token, the device token is registered instead and no
                        // count is sent. The call is not awaited.
                        registerFCMToken("update_connection_count_" + operation);
                    }
                }
            }
            catch (Exception ex)
            {
                showSystemError("update_connection_count_" + operation, "160");
            }
        }
        /// <summary>
        /// Waits 500 ms, then sends the stored token "nt" with a network-type suffix to the
        /// "add_user" job, unless tokenSource has been cancelled by then. Because of
        /// ConfigureAwait(false) the rest may run off the UI thread; showSystemError marshals its
        /// own UI work, so the error path still works.
        /// </summary>
        private async Task registerFCMToken(string nextOperation = "")
        {
            await Task.Delay(500).ConfigureAwait(false);
             
            if (!tokenSource.IsCancellationRequested)
            {
                fcmToken = Preferences.Get("nt", string.Empty);
                var chkConnectivity = Connectivity.ConnectionProfiles;
                // Wi-Fi is tested first, so a device with both profiles gets the Wi-Fi suffix. For
                // example, token "abc" on Wi-Fi is sent as "abc^_wifi_^". With neither profile the
                // token goes out unchanged.
                if (chkConnectivity.Contains(ConnectionProfile.WiFi))
                {
                    fcmToken += "^_wifi_^";
                }
                else if (chkConnectivity.Contains(ConnectionProfile.Cellular))
                {
                    fcmToken += "^_cellular_^";
                }

                var parameters = new FormUrlEncodedContent(new[]
                {
                            new KeyValuePair<string, string>("Token", Encrypt(fcmToken))
                        });

                var res = await postJob("add_user", parameters);
                // A failure here shows code 130. showSystemError treats "add_user" as a reason to
                // disconnect rather than to retry.
                if (res == "E" || res == "CE" || res == "")
                {
                    showSystemError("add_user", "130");
                }
            }
        }
        private void btnConnectionInfo_Clicked(object sender, EventArgs e)
        {
            getConnectionInfo(null);
        }

        /// <summary>
        /// Broadcasts "getConnectionInfo" with payload "3" to whatever subscribes to that message
        /// on MessagingCenter.
        /// </summary>
        void getConnectionInfo(object o)
        {
            MessagingCenter.Send<object, string>(this, "getConnectionInfo", "3");
        }
        /// <summary>
        /// Runs on the main thread and acts only while lstApprovedConnections has entries. The
        /// alert has only a cancel button, so tapping it returns false, and that false is what
        /// triggers the follow-up for the failed operation. get_connection and add_user disconnect,
        /// the connection-count jobs rerun themselves, and update_user_usage restarts usage
        /// reporting.
        /// </summary>
        private async void showSystemError(string operation, string extraMessage="")
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (lstApprovedConnections.Count > 0)
                {
                    // bypass starts true, so when the alert is suppressed no follow-up action
                    // runs.
                    bool bypass = true;
                    bool show = true;
                    // Usage-reporting errors stay silent once the timer has been stopped.
                    if (operation == "update_user_usage" && !startTimer)
                    {
                        show = false;
                    }
                    if (show)
                    {
                        bypass = await DisplayAlert("خطای سیستم", "با عرض پوزش، ما با مشکل فنی مواجه شده ایم  (" + extraMessage + ")", null, "دوباره امتحان کنید");
                    }
                    if (!bypass)
                    {
                        if (operation == "get_connection")
                        {
                            btnDisconnect_Clicked(new object(), new EventArgs());
                        }
                        if (operation == "add_user")
                        {
                            btnDisconnect_Clicked(new object(), new EventArgs());
                        } 
                        if (operation == "update_connection_count_add")
                        {
                            updateConnectionCount("add");
                        } 
                        if (operation == "update_connection_count_remove")
                        {
                            updateConnectionCount("remove");
                        }
                        // startTimer is checked again because it may have changed while the alert
                        // was open.
                        if (operation == "update_user_usage" && startTimer)
                        {
                            updateUserUsage(0);
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Finds the public IP by querying plain-text IP echo services in order with a synchronous
        /// WebClient. The first service that answers without an exception decides the result. If
        /// its text parses as an address, that address is stored in PublicIp and returned. If it
        /// doesn't parse, PublicIp is set to null and null is returned, and later services are not
        /// tried. There is no await, so the method runs to completion synchronously.
        /// </summary>
        public async Task<System.Net.IPAddress> GetMyIp()
        {

            //different source ip
            var sourceIps = new List<string>
    {
        "https://ipv4.icanhazip.com",
        "https://api.ipify.org",
        "https://ipinfo.io/ip",
        "https://checkip.amazonaws.com",
        "https://wtfismyip.com/text",
        "https://ipv6.icanhazip.com",
        "https://icanhazip.com",
        "https://ipecho.net/plain",
        "https://ifconfig.me/ip",
    };

            using (var webClient = new WebClient())
            {
                foreach (var sourceIp in sourceIps)
                {
                    try
                    {
                        // Only newline characters are stripped before parsing.
                        if (System.Net.IPAddress.TryParse(webClient.DownloadString(sourceIp).Replace("\n", ""), out var address))
                        {
                            PublicIp = address;
                        }
                        else
                        {
                            PublicIp = null;
                        }
                        return PublicIp;
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            // Reached only when every service threw.
            return null;
        }
        /// <summary>
        /// Loads the server list from the first mirror whose decrypted reply is non-empty and
        /// parses it. The chosen row is moved first, the result is saved, and "update_ui" is
        /// broadcast. Operation "F" updates the attempt counter label and "C" shows the
        /// connection-flow progress view; other values update no UI. When the last mirror fails, or
        /// there is no internet, an alert offers to retry or to kill the process. The retry calls
        /// this method again without awaiting it.
        /// </summary>
        public async Task populateListServers(string operation)
        {
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                List<string> services = new List<string>();

                // "sv" holds the encrypted, pipe-separated mirror list. It is rewritten from the
                // "servers" column of the chosen row, so later runs use the mirrors the server
                // supplied.
                string savedServices = Preferences.Get("sv", string.Empty);
                if (!string.IsNullOrEmpty(savedServices))
                {
                    string savedServiceResult = Decrypt(savedServices);
                    services = savedServiceResult.Split('|').ToList();
                }
                // Fallback list of 14 mirrors. Each gets a random query parameter name, a GUID
                // with hyphens turned into underscores, and a random GUID value.
                if (services.Count == 0)
                {
                    services.Add("https://mirror1.example/?" + Guid.NewGuid().ToString().Replace("-", "_") + "=" + Guid.NewGuid().ToString());
                    services.Add("https://mirror2.example/?" + Guid.NewGuid().ToString().Replace("-", "_") + "=" + Guid.NewGuid().ToString());
                    services.Add("https://mirror3.example/?" + Guid.NewGuid().ToString().Replace("-", "_") + "=" + Guid.NewGuid().ToString());
                    services.Add("https://mirror4.example/?" + Guid.NewGuid().ToString().Replace("-", "_") + "=" + Guid.NewGuid().ToString());
                    services.Add("https://mirror5.example/?" + Guid.NewGuid().ToString().Replace("-", "_") + "=" + Guid.NewGuid().ToString());
                    services.Add("https://mirror6.example/?" + Guid.NewGuid().ToString().Replace("-", "_") + "=" + Guid.NewGuid().ToString());
                    services.Add("https://mirror7.example/?" + Guid.NewGuid().ToString().Replace("-", "_") + "=" + Guid.NewGuid().ToString());
                    services.Add("https://mirror8.example/?" + Guid.NewGuid().ToString().Replace("-", "_") + "=" + Guid.NewGuid().ToString());
                    services.Add("https://mirror9.example/?" + Guid.NewGuid().ToString().Replace("-", "_") + "=" + Guid.NewGuid().ToString());
                    services.Add("https://mirror10.example/?" + Guid.NewGuid().ToString().Replace("-", "_") + "=" + Guid.NewGuid().ToString());
                    services.Add("https://mirror11.example/?" + Guid.NewGuid().ToString().Replace("-", "_") + "=" + Guid.NewGuid().ToString());
                    services.Add("https://mirror12.example/?" + Guid.NewGuid().ToString().Replace("-", "_") + "=" + Guid.NewGuid().ToString());
                    services.Add("https://mirror13.example/?" + Guid.NewGuid().ToString().Replace("-", "_") + "=" + Guid.NewGuid().ToString());
                    services.Add("https://mirror14.example/?" + Guid.NewGuid().ToString().Replace("-", "_") + "=" + Guid.NewGuid().ToString());
                }

                if (operation == "F")
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        lblNumberOfAttempts.Text = "1/" + services.Count().ToString();
                    });
                }

                if (operation == "C")
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        grdConnectionFlow.IsVisible = true;
                        scrollConnectionFlow.IsVisible = true;
                        grdConnectToServer.IsVisible = false;
                        scrollConnectToServer.IsVisible = false;
                        // Integer division: with 14 mirrors, 100 / 14 = 7, so the bar moves to
                        // 0.07 and the label shows "7%".
                        int percentage = 100 / services.Count();
                        progressConnectionStepts.ProgressTo(percentage * 0.01, 500, Easing.Linear);
                        lblConenctionProgressPercentage.Text = percentage.ToString() + "%";
                        lblConenctionProgress.Text = "سرور: 1 - " + services.Count().ToString();
                    });
                }

                try
                {
                    // Each attempt uses a new HttpClient. Any exception, from the network,
                    // decryption, JSON parsing or row selection, is swallowed by the inner catch,
                    // and the loop moves on to the next mirror.
                    foreach (int i in Enumerable.Range(0, services.Count))
                    {
                        try
                        {
                            using (var wc = new System.Net.Http.HttpClient())
                            {
                                string response = (await wc.GetAsync(services[i])).Content.ReadAsStringAsync().Result;
                                string responseResult = Decrypt(response);
                                if (!String.IsNullOrEmpty(responseResult))
                                {
                                    dtServersConnectionList = JsonToDataTable(responseResult);

                                    // Both this and the row times are parsed from time-only text,
                                    // so DateTime.Parse gives them today's date and only the time
                                    // of day is compared. The current time is taken in UTC.
                                    DateTime currentDateTime = DateTime.Parse(DateTime.UtcNow.ToShortTimeString());

                                    // Backup rows are set aside and placed right after the chosen
                                    // row in the final order.
                                    DataRow[] rowWithBackup = dtServersConnectionList.Select("backup='Y'");


                                    // CopyToDataTable throws when no row has backup='N'. The inner
                                    // catch then treats this mirror as failed.
                                    DataTable tmp = dtServersConnectionList.Select("backup='N'").CopyToDataTable();
                                    DataRow closestRow = null;
                                    TimeSpan closestTimeDifference = TimeSpan.MaxValue;

                                    // Only rows with backup='N' take part in the schedule. The
                                    // first row whose window contains the current time wins
                                    // outright; otherwise the row whose start or end time is
                                    // nearest to the current time, before or after it, is kept.
                                    foreach (DataRow row in tmp.Rows)
                                    {
                                        DateTime startTime = DateTime.Parse(row["StartTime"].ToString());
                                        DateTime endTime = DateTime.Parse(row["EndTime"].ToString());

                                        if (currentDateTime >= startTime && currentDateTime <= endTime)
                                        {
                                            closestRow = row;
                                            break;
                                        }

                                        // The difference is taken without its sign. With the time
                                        // at 10:00, a window starting at 12:00 gives 2h, so one
                                        // that ended at 09:00 (1h) is nearer.
                                        TimeSpan startTimeDifference = (currentDateTime - startTime).Duration();
                                        // Strict less-than keeps the earlier row on a tie. At
                                        // 10:00, a row for 11:00–12:00 (start 1h away) listed
                                        // before a row for 08:00–09:00 (end 1h away) stays chosen.
                                        if (startTimeDifference < closestTimeDifference)
                                        {
                                            closestTimeDifference = startTimeDifference;
                                            closestRow = row;
                                        }

                                        TimeSpan endTimeDifference = (currentDateTime - endTime).Duration();
                                        if (endTimeDifference < closestTimeDifference)
                                        {
                                            closestTimeDifference = endTimeDifference;
                                            closestRow = row;
                                        }
                                    }

                                    if (closestRow != null)
                                    {
                                        Console.WriteLine("Start time: " + closestRow["StartTime"]?.ToString());
                                        Console.WriteLine("End time: " + closestRow["EndTime"]?.ToString());
                                    }
                                    else
                                    {
                                        Console.WriteLine("No row found");
                                    }



                                    // The remaining non-backup rows must differ from the chosen
                                    // row in both id and access_key. A row sharing either value
                                    // with it is left out of the final table.
                                    DataRow[] rowWithRemainBackup = dtServersConnectionList.Select("backup='N' and id <> '" + closestRow["id"]?.ToString() + "' and access_key <> '" + closestRow["access_key"]?.ToString() + "'");

                                    //Merge
                                    dtServersConnectionList = new DataRow[] { closestRow }.Concat(rowWithBackup).Concat(rowWithRemainBackup).CopyToDataTable();
                                    Preferences.Set("sv", Encrypt(dtServersConnectionList.Rows[0]["servers"].ToString()));

                                    MessagingCenter.Send<object, string>(this, "update_ui", "update");
                                    // Returning here skips the progress update and the failure
                                    // alert for this call.
                                    return;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        // After mirror i (counted from 0) fails, the label shows i+1 over the
                        // total. For example, after the third failure it reads "3/14".
                        if (operation == "F")
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                lblNumberOfAttempts.Text = (i + 1).ToString() + "/" + services.Count().ToString();
                            });
                        }

                        if (operation == "C")
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                grdConnectionFlow.IsVisible = true;
                                scrollConnectionFlow.IsVisible = true;
                                grdConnectToServer.IsVisible = false;
                                scrollConnectToServer.IsVisible = false;
                                // For example, after the 7th of 14 mirrors fails: 7 * 100 / 14 =
                                // 50, so 50%.
                                int percentage = (i + 1) * 100 / services.Count();
                                progressConnectionStepts.ProgressTo(percentage * 0.01, 500, Easing.Linear);
                                lblConenctionProgressPercentage.Text = percentage.ToString() + "%";
                                lblConenctionProgress.Text = "سرور: " + (i + 1).ToString() + " - " + services.Count().ToString();
                            });
                        }
                        // Only after the last mirror has failed does the user get the choice to
                        // retry with the same operation or kill the process.
                        if (i == services.Count() - 1)
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                bool bypass = await DisplayAlert("اتصال ناموفق بود", "متأسفیم، نتوانستیم به سرور متصل شویم", "دوباره امتحان کنید", "بستن برنامه");
                                if (!bypass)
                                {
                                    Process.GetCurrentProcess().Kill();
                                }
                                if (bypass)
                                {
                                    populateListServers(operation);
                                }
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
            else
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The accept button retries and the cancel button kills the process.
                    bool bypass = await DisplayAlert("شما به شبکه اینترنت متصل نیستید", "لطفا اتصال خود را به شبکه اینترنت چک و دوباره تلاش کنید.", "تلاش دوباره", "بستن اپ");

                    if (!bypass)
                    {
                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                    }
                    else
                    {
                        populateListServers(operation);
                    }
                });
            }
        }
        /// <summary>
        /// Sends one synchronous ICMP ping and returns true only for IPStatus.Success. Any
        /// exception is logged through its InnerException and gives false. The Ping instance is
        /// disposed on every path.
        /// </summary>
        public bool PingHost(string nameOrAddress)
        {
            bool pingable = false;
            Ping pinger = null;

            try
            {
                pinger = new Ping();
                PingReply reply = pinger.Send(nameOrAddress);
                pingable = reply.Status == IPStatus.Success;
            }
            catch (Exception ex)
            {
                // Discard exceptions and return false;
                Console.WriteLine(ex.InnerException);
            }
            finally
            {
                if (pinger != null)
                {
                    pinger.Dispose();
                }
            }

            return pingable;
        }
        /// <summary>
        /// Acts only while the connecting logo is visible, by running the disconnect handler.
        /// </summary>
        private void btnOption3_Clicked_1(object sender, EventArgs e)
        {
            if(imgLogoConnecting.IsVisible)
            {
                btnDisconnect_Clicked(new object(), new EventArgs());
            }
        }
        /// <summary>
        /// Forwards to btnOption3_Clicked, a different handler from btnOption3_Clicked_1 above.
        /// </summary>
        private void btnOptionDisc_Clicked(object sender, EventArgs e)
        {
            btnOption3_Clicked(new object(), new EventArgs());
        }
        
        private async void vpnURL_Clicked(object sender, EventArgs e)
        {
            // Opens the help page in the system browser.
            await Launcher.OpenAsync("https://vpn-help.example/info");
        }

        private void btnPingignCheck_Clicked(object sender, EventArgs e)
        {
            // Asks the current process to close its main window.
            Process.GetCurrentProcess().CloseMainWindow();
        }

        private void vpnURL_Clicked_1(object sender, EventArgs e)
        {

        }

        private void btnCheckConnection_Clicked(object sender, EventArgs e)
        {
            // Loads the IPv6 test page into webViewCheck on the main thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                webViewCheck.Source = "https://ipv6test.google.com/";
                return;
            });
        }
        /// <summary>
        /// Returning true consumes the hardware back button, so this page stays open.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// Tests the single server picked in liname. It replaces the cancelled tokenSource with a
        /// fresh one, so later checks of the field see an uncancelled source. Then it sends one
        /// dictionary entry, access_key to "whitelist|timeout", as "connectvpn_testing". Nothing
        /// happens without a loaded table and a selection.
        /// </summary>
        private void btnServerListTesting_Clicked(object sender, EventArgs e)
        {
            tokenSource.Cancel();
            tokenSource = new CancellationTokenSource();
            dic_connectionInfo.Clear();
            if (dtServersConnectionList.Rows.Count > 0 && liname.SelectedIndex >= 0)
            {
                autoSelectServer = "N";
                string access_key = dtServersConnectionList.Rows[liname.SelectedIndex]["access_key"].ToString();
                string whitelist_apps_perform = dtServersConnectionList.Rows[liname.SelectedIndex]["whitelist_apps_perform"].ToString();
                string whitelist_apps = dtServersConnectionList.Rows[liname.SelectedIndex]["whitelist_apps"].ToString();
                string express_timeout = dtServersConnectionList.Rows[liname.SelectedIndex]["express"].ToString();
                string analogue = dtServersConnectionList.Rows[liname.SelectedIndex]["analogue"].ToString();
                // "30" is used unless the mode is "N" (column analogue) or "E" (column express).
                // For example, mode "E" with express "15" and whitelisting off gives the value
                // "|15".
                string timeout = "30";
                if (connectionTimeoutOperation == "N")
                {
                    timeout = analogue;
                }
                if (connectionTimeoutOperation == "E")
                {
                    timeout = express_timeout;
                }

                // Whitelisting turned off sends an empty app list but keeps the separator, so the
                // timeout stays after "|".
                if (whitelist_apps_perform == "N")
                {
                    whitelist_apps = string.Empty;
                }
                dic_connectionInfo.Add(access_key, whitelist_apps + '|' + timeout);
                MessagingCenter.Send<object, Dictionary<string, string>>(this, "connectvpn_testing", dic_connectionInfo);
            }
        }
        /// <summary>
        /// Full auto-connect. It first awaits a list refresh with "C" progress, then records the
        /// mode. It reads the session timeout, app version rules and manual-extension setting from
        /// row 0. Every row is added to dic_connectionInfo, and the whole set goes out as
        /// "connectvpn_testing". A version mismatch blocks the connect. An empty table only shows
        /// an error.
        /// </summary>
        protected async void AutoSelectServerOperation(string operation)
        {
            await populateListServers("C");
            // The mode is stored after the refresh but before the per-row timeouts below read it.
            connectionTimeoutOperation = operation;
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                dic_connectionInfo.Clear();
                tokenSource.Cancel();
                tokenSource = new CancellationTokenSource();
                if (dtServersConnectionList.Rows.Count > 0)
                {
                    var appversion = AppInfo.VersionString;
                    var version = dtServersConnectionList.Rows[0]["app_version"].ToString();
                    var skip_app_version_check = dtServersConnectionList.Rows[0]["skip_app_version_check"].ToString();
                    var timeout = dtServersConnectionList.Rows[0]["timeout"].ToString();
                    var manual_session_extension = dtServersConnectionList.Rows[0]["manual_session_extension"].ToString();
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // A "try_15" session never allows manual extension, whatever the server
                        // says.
                        if (manual_session_extension == "N" || vpnSessionTimeoutRewardType == "try_15")
                        {
                            btnExtendSessionManually.IsEnabled = false;
                        }
                        else
                        {
                            btnExtendSessionManually.IsEnabled = true;
                        }
                    });

                    // "try_15" forces a 10 session timeout in place of the server value. int.Parse
                    // expects a numeric "timeout" column.
                    if (vpnSessionTimeoutRewardType == "try_15")
                    {
                        timeout = "10";
                    }
                    vpnSessionTimeout = int.Parse(timeout);
                    checkTimerConnectedSession = false;
                    // The app is blocked only when its version string differs and the server
                    // doesn't allow skipping the check. The alert offers only closing the app.
                    if (appversion != version && skip_app_version_check == "N")
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            bool bypass = await DisplayAlert("برنامه نیاز به به روز رسانی دارد", "این نسخه از اپلیکیشن  منسوخ شده است. لطفا اپلیکیشن را به به روز کنید", null, "بستن برنامه");
                            if (!bypass)
                            {
                                Process.GetCurrentProcess().Kill();
                            }
                        });
                    }
                    else
                    {
                        // Session duration, attempt count and the auto-select flag are reset
                        // before a new round of attempts starts.
                        lst_vpnSessionDuration.Clear();
                        vpnSessionDuration = 0;
                        autoSelectServer = "Y";
                        attemptedConnections = 0;
                        // Each row becomes one entry keyed by its access_key. Dictionary.Add
                        // throws if two rows share an access_key.
                        foreach (DataRow row in dtServersConnectionList.Rows)
                        {
                            string access_key = row["access_key"].ToString();
                            string whitelist_apps_perform = row["whitelist_apps_perform"].ToString();
                            string whitelist_apps = row["whitelist_apps"].ToString();
                            string express_timeout = row["express"].ToString();
                            string analogue = row["analogue"].ToString();
                            string timeout_custom = "30";
                            if (connectionTimeoutOperation == "N")
                            {
                                timeout_custom = analogue;
                            }
                            if (connectionTimeoutOperation == "E")
                            {
                                timeout_custom = express_timeout;
                            }

                            if (whitelist_apps_perform == "N")
                            {
                                whitelist_apps = string.Empty;
                            }
                            dic_connectionInfo.Add(access_key, whitelist_apps + '|' + timeout_custom);
                        }



                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            grdConnectionFlow.IsVisible = true;
                            scrollConnectionFlow.IsVisible = true;
                            grdConnectToServer.IsVisible = false;
                            scrollConnectToServer.IsVisible = false;
                            // attemptedConnections was just reset to 0, so this shows the first
                            // server. With 5 rows that is 1 * 100 / 5 = 20%.
                            int percentage = (attemptedConnections + 1) * 100 / dtServersConnectionList.Rows.Count;
                            progressConnectionStepts.ProgressTo(percentage * 0.01, 500, Easing.Linear);
                            lblConenctionProgressPercentage.Text = percentage.ToString() + "%";
                            lblConenctionProgress.Text = "Server: " + (attemptedConnections + 1).ToString() + " - " + dtServersConnectionList.Rows.Count.ToString();
                        });
                        MessagingCenter.Send<object, Dictionary<string, string>>(this, "connectvpn_testing", dic_connectionInfo);

                    }
                }
                else
                {
                    // An empty server table shows an error with no retry action.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("خطای سیستم", "با عرض پوزش، ما با مشکل فنی مواجه شده ایم", null, "دوباره امتحان کنید");
                    });
                }
            }
            else
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    bool bypass = await DisplayAlert("شما به شبکه اینترنت متصل نیستید", "لطفا اتصال خود را به شبکه اینترنت چک و دوباره تلاش کنید.", "تلاش دوباره", "بستن اپ");

                    if (!bypass)
                    {
                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                    }
                    else
                    {
                        // The retry always goes through the normal ("N") button path, whatever
                        // mode was first requested.
                        btnAutoSelectServer_Clicked(new object(), new EventArgs());
                    }
                });
            }
        }

        private async void btnAutoSelectServer_Clicked(object sender, EventArgs e)
        {
            // "N" is the analogue mode, which takes its per-server timeouts from the analogue
            // column.
            processServerConnectSelection("N");
        }

        private async void btnAutoSelectServerExpress_Clicked(object sender, EventArgs e)
        {
            // "E" is the express mode, which takes its per-server timeouts from the express
            // column.
            processServerConnectSelection("E");
        }
        /// <summary>
        /// Records the mode, reads the session timeout and wait seconds from row 0, and awaits
        /// PopupPLayAds with those values and the list of watched-ad times. A "try_15" result
        /// starts auto-connect at once. A "watch_ad" result marks the button as processing and
        /// starts loading a rewarded interstitial ad. Other results do nothing. An empty table
        /// skips the popup. manual_session_wait_seconds must be numeric for int.Parse.
        /// </summary>
        protected async void processServerConnectSelection(string serverConnectionOption)
        {
            connectionTimeoutOperation = serverConnectionOption;
            string timeout = "0";
            if (dtServersConnectionList.Rows.Count > 0)
            {
                var appversion = AppInfo.VersionString;
                var version = dtServersConnectionList.Rows[0]["app_version"].ToString();
                timeout = dtServersConnectionList.Rows[0]["timeout"].ToString();
                int manual_session_wait_seconds = int.Parse(dtServersConnectionList.Rows[0]["manual_session_wait_seconds"].ToString());
                if (vpnSessionTimeoutRewardType == "try_15")
                {
                    timeout = "10";
                }
                var result = await Application.Current.MainPage.Navigation.ShowPopupAsync(new PopupPLayAds(timeout, string.Empty, manual_session_wait_seconds, lst_watchedAdTimes));
                if (result.ToString() == "try_15")
                {
                    // AutoSelectServerOperation is not awaited and reads
                    // vpnSessionTimeoutRewardType only after its awaited list refresh. The
                    // assignment on the next line is therefore in place whenever that refresh
                    // yields.
                    AutoSelectServerOperation(serverConnectionOption);
                    vpnSessionTimeoutRewardType = "try_15";
                }
                if (result.ToString() == "watch_ad")
                {
                    showBtnConnectProcessing();
                    vpnSessionTimeoutRewardType = "watch_ad";


                    // Starts loading the rewarded interstitial through the MTAdmob plugin; the
                    // connect does not continue here.
                    CrossMTAdmob.Current.LoadRewardedInterstitial("YOUR_REWARDED_INTERSTITIAL_AD_UNIT_ID", null);
                    CrossMTAdmob.Current.GetAdContentRatingString();
                }
            }
        }
        /// <summary>
        /// On the main thread, disables the button of the current mode and shows a processing
        /// label. Any mode other than "E" or "N" changes nothing.
        /// </summary>
        protected async Task showBtnConnectProcessing()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (connectionTimeoutOperation == "E")
                {
                    btnAutoSelectServerExpress.Text = "در حال انجام..";
                    btnAutoSelectServerExpress.IsEnabled = false;
                }
                if (connectionTimeoutOperation == "N")
                {
                    btnAutoSelectServer.IsEnabled = false;
                    btnAutoSelectServer.Text = "در حال انجام..";
                }
            });
        }
        /// <summary>
        /// On the main thread, restores the text and enabled state of the current mode's button. It
        /// also sets the manual-extension button from row 0: only exactly "Y" or "N" changes its
        /// state, other values leave it as it was. The extension button's label is reset in every
        /// case.
        /// </summary>
        protected async void ResetConnectionButtons()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (connectionTimeoutOperation == "E")
                {
                    btnAutoSelectServerExpress.IsEnabled = true;
                    btnAutoSelectServerExpress.Text = "اتصال اکسپرس";
                }
                if (connectionTimeoutOperation == "N")
                {
                    btnAutoSelectServer.IsEnabled = true;
                    btnAutoSelectServer.Text = "اتصال آنالوگ";
                }
                if (dtServersConnectionList.Rows.Count > 0)
                {
                    var manual_session_extension = dtServersConnectionList.Rows[0]["manual_session_extension"].ToString();

                    if (manual_session_extension == "N")
                    {
                        btnExtendSessionManually.IsEnabled = false;
                    }
                    if (manual_session_extension == "Y")
                    {
                        btnExtendSessionManually.IsEnabled = true;
                    }
                }
                btnExtendSessionManually.Text = "افزودن +";
            });
        }
        

        /// <summary>
        /// Stops the session. It cancels tokenSource without replacing it, so a pending
        /// registerFCMToken skips its request until another handler installs a new source. It
        /// clears ad state, both in memory and in the "adLoaded" preference, and resets the
        /// counters and timer flags. It empties lstConnection and broadcasts it as
        /// "connectvpn_testing_disconnect".
        /// </summary>
        private async void btnServerListDisconnect_Clicked(object sender, EventArgs e)
        {
            tokenSource.Cancel();
            checkTimerLoadingAd = false;
            adLoaded = false;
            Preferences.Set("adLoaded", "N");
            lst_watchedAdTimes.Clear();
            currentUsageMB = -1;
            attemptedConnections = 0;
            autoSelectServer = string.Empty;
            approvedConnectionIndex = string.Empty;
            lstConnection.Clear();
            // Clearing startTimer also stops showSystemError from alerting or retrying for
            // update_user_usage.
            startTimer = false;
            checkTokenTimer = false;
            MessagingCenter.Send<object, List<string>>(this, "connectvpn_testing_disconnect", lstConnection);
        }
    }
}
