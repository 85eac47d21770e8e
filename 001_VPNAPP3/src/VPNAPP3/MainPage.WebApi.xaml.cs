/*
 * Connects this page to the app's web API and drives its connect and disconnect screens. Requests
 * are form posts to appURL + "/api/" + operation through postJob, which returns "CE" on any
 * exception. Callers treat "E", "CE" and an empty reply as failure and report a numeric code
 * through showSystemError. Values sent are passed through Encrypt and replies through Decrypt,
 * which share one key and IV derivation. Connecting takes two passes of btnOption3_Clicked, chosen
 * by connectionAction: "0" sends "connectvpn_0", and "1" fetches get_connection data, checks the
 * app version and usage quota, then sends "connectvpn". The Firebase handlers show pushed messages
 * and re-register the token, and the two country methods gate access by location.
 */
using Xamarin.Forms;
using Xamarin.Essentials;
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.IO.Pipes;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;
using System.Text;
using System.Linq;
using System.Net.Http;
using System.Data;
using System.Security.Cryptography;
using Plugin.FirebasePushNotification;
using Newtonsoft.Json;
using NetworkInterface = System.Net.NetworkInformation.NetworkInterface;
using NetworkInterfaceType = System.Net.NetworkInformation.NetworkInterfaceType;

namespace VPNAPP3
{
    public partial class MainPage : ContentPage
    {

        /// <summary>
        /// Posts the stored token, encrypted, together with the session value, which is sent as
        /// given. The raw reply is returned even when it counts as a failure, so callers must check
        /// it themselves.
        /// </summary>
        private async Task<String> sendSessionAlertLimit(String sessionUsed)
        {
            // When no token is stored, Encrypt turns the empty default into an empty Token field
            // instead of failing.
            String userToken = Preferences.Get("nt", string.Empty);
            var contentAlertSessionLimit = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("Token", Encrypt(userToken)),
                new KeyValuePair<string, string>("TokenSession", sessionUsed)
            });
            string postAlertSessionLimit = await postJob("alert_session_limit_user", contentAlertSessionLimit);
            // "F" is treated as a failure here in addition to the usual "E", "CE" and empty
            // replies, and every one of them is reported with code 130.
            if (postAlertSessionLimit == "E" || postAlertSessionLimit == "CE" || postAlertSessionLimit == "" || postAlertSessionLimit == "F")
            {
                showSystemError("alert_session_limit", "130");
            }

            return postAlertSessionLimit;

        }
        /// <summary>
        /// Sets a new session deadline based on vpnSessionTimeoutRewardType. "try_15" fixes both
        /// duration and timeout at 10 minutes. "watch_ad" either starts a session or, on later
        /// calls, adds vpnSessionTimeout to the minutes still left. Any other type keeps the
        /// previous vpnSessionDuration. The label update is posted to the UI thread.
        /// </summary>
        private void resetVPNSessionTimeoutCountDown(bool firstConnection = false)
        {
            // This is measured against the old deadline before it is replaced, so the minutes
            // still left can be carried into the extension. If the deadline has already passed,
            // the value is negative.
            TimeSpan tsCountDown = vpnSessionTimeoutCountDown - DateTime.UtcNow;

            if (vpnSessionTimeoutRewardType == "try_15")
            {
                vpnSessionDuration = 10;
                vpnSessionTimeout = 10;
            }
            if (vpnSessionTimeoutRewardType == "watch_ad")
            {
                if (!firstConnection)
                {
                    // Each extension's timeout is appended to lst_vpnSessionDuration, which keeps
                    // a record of the extensions granted.
                    lst_vpnSessionDuration.Add(vpnSessionTimeout);
                    // The leftover minutes are truncated toward zero by the int cast. For example,
                    // a timeout of 30 with 12.7 minutes left gives 30 + 12 = 42, and a deadline
                    // 3.4 minutes in the past gives 30 - 3 = 27.
                    vpnSessionDuration = vpnSessionTimeout + (int)tsCountDown.TotalMinutes;
                }
                else
                {
                    // On the first connection the base timeout is saved in
                    // storedVPNSessionTimeout, and no leftover time is added.
                    storedVPNSessionTimeout = vpnSessionTimeout;
                    vpnSessionDuration = vpnSessionTimeout;
                }
            }

            // The new deadline is counted from now. Setting checkTimerConnectedSession re-enables
            // the timer check, and clearing the vibrated flag resets it for the new deadline.
            vpnSessionTimeoutCountDown = DateTime.UtcNow.AddMinutes(vpnSessionDuration);
            checkTimerConnectedSession = true;
            vpnSessionTimeoutCountDownVibrated = false;

            // The remaining time is recomputed against the new deadline, so the label shows the
            // full new duration.
            tsCountDown = vpnSessionTimeoutCountDown - DateTime.UtcNow;
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The extend button is enabled but hidden, and the disconnect button is scaled
                // down to 0.9.
                BtnExtendDuration.IsEnabled = true;
                BtnExtendDuration.IsVisible = false;
                btnServerListDisconnect.Scale = .9;



                String timeremaining = String.Empty;
                if (tsCountDown.TotalMinutes < 2)
                {
                    // Minutes are truncated and zero-padded to two digits, so 9.9 minutes shows as
                    // "09" followed by the minutes unit.
                    timeremaining = string.Format("{0:D2}", (int)tsCountDown.TotalMinutes) + " دقیقه";
                }
                else
                {
                    timeremaining = string.Format("{0:D2}", (int)tsCountDown.TotalMinutes) + " دقیقه";
                }



                lblConnectionSessionCountDown.Text = timeremaining;
            });
            return;

        }
        /// <summary>
        /// Every call first hides the logos, buttons, usage grid and connection-flow views, then
        /// shows only what the operation needs. Only "CO" and "C" are handled. Any other value,
        /// such as the "D" used on disconnect, leaves everything hidden except vpnURL. All the work
        /// runs on the UI thread.
        /// </summary>
        private async void showLayoutOperation(string operation)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                imgLogoDisconnected.IsVisible = false;
                imgLogoConnected.IsVisible = false;
                imgLogoConnecting.IsVisible = false;
                btnDisconnect.IsVisible = false;
                btnOption3.IsVisible = false;
                grdUsage.IsVisible = false;
                vpnURL.IsVisible = true;
                btnAttempt.IsVisible = false;
                grdConnectionFlow.IsVisible = false;
                scrollConnectionFlow.IsVisible = false;
                // "CO" is the connecting view. It resets the attempt counter and startTimer, shows
                // the connecting logo and the flow grid, and sets the progress bar to match the
                // current connection pass.
                if (operation == "CO")
                {


                    attempts = 0;
                    btnAttempt.Text = "0";
                    startTimer = false;
                    imgLogoConnecting.IsVisible = true;
                    btnOption3.IsVisible = false;
                    btnDisconnect.IsVisible = true;


                    grdConnectionFlow.IsVisible = true;
                    scrollConnectionFlow.IsVisible = true;
                    // Pass "0" moves the bar to 0.2, and pass "1" moves it to 0.8. Any other
                    // connectionAction leaves the bar unchanged.
                    if (connectionAction == "0")
                    {
                        progressConnectionStepts.ProgressTo(0.2, 500, Easing.Linear);
                        lblConenctionProgress.Text = " شماره سرور 1";
                        lblConenctionProgressPercentage.Text = "10%";
                    }
                    if (connectionAction == "1")
                    {
                        progressConnectionStepts.ProgressTo(0.8, 500, Easing.Linear);
                        lblConenctionProgress.Text = " شماره سرور 3";
                        lblConenctionProgressPercentage.Text = "80%";
                    }
                }
                // "C" shows the connecting logo while connectionAction is "0". Once it is "1", it
                // shows the connected logo and the usage grid, and in both cases it shows the
                // disconnect button.
                if (operation == "C")
                {
                    if (connectionAction == "0")
                    {
                        imgLogoConnecting.IsVisible = true;
                    }
                    if (connectionAction == "1")
                    {
                        imgLogoConnected.IsVisible = true;
                        grdUsage.IsVisible = true;
                    }

                    btnDisconnect.IsVisible = true;
                }
            });
        }
        /// <summary>
        /// Shows a pushed message when the user opens it, but only if it carries both a title and a
        /// message. A "msgtkn" value equal to the stored "msgId" means the message was already
        /// shown, and it is skipped. For example, with "a" stored, a message tagged "b" is shown
        /// and "b" is saved, so opening "b" again does nothing.
        /// </summary>
        void Current_OnNotificationOpened(object source, FirebasePushNotificationResponseEventArgs e)
        {
            if (e.Data.ContainsKey("title") && e.Data.ContainsKey("message"))
            {
                string usedmsgToken = Preferences.Get("msgId", string.Empty);
                string msgToken = e.Data.ContainsKey("msgtkn") ? e.Data["msgtkn"].ToString() : null;
                if (usedmsgToken != msgToken)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {


                        // The only button label given is the cancel label, so the result is false
                        // once the alert is dismissed, and the token is saved at that point.
                        bool doContinue = await DisplayAlert(e.Data["title"].ToString(), e.Data["message"].ToString(), null, "ادامه");
                        if (!doContinue)
                        {
                            // A message without a token leaves the last saved one in place.
                            Preferences.Set("msgId", msgToken ?? usedmsgToken);
                        }
                    });
                }
            }
            return;
        }

        /// <summary>
        /// Shows every pushed message that arrives with both a title and a message. Unlike the
        /// opened handler, it does no msgId check, so repeats are shown again.
        /// </summary>
        void Current_OnNotificationReceived(object source, FirebasePushNotificationDataEventArgs e)
        {
            if (e.Data.ContainsKey("title") && e.Data.ContainsKey("message"))
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert(e.Data["title"].ToString(), e.Data["message"].ToString(), null, "ادامه");
                });
            }
            return;
        }
        /// <summary>
        /// Stores a new Firebase token only when none is stored or it differs from the stored one.
        /// What happens next depends on the connection pass. In pass "0" only updateFCMToken is
        /// set, leaving the registration for later. In pass "1" the token is posted at once to
        /// "add_user", and the reply is ignored.
        /// </summary>
        async void Current_OnTokenRefresh(object source, FirebasePushNotificationTokenEventArgs e)
        {
            string userToken = Preferences.Get("nt", string.Empty);

            if (string.IsNullOrEmpty(userToken) || userToken != e.Token.ToString())
            {
                Preferences.Set("nt", e.Token);
                // The token is read back from preferences, so the value encrypted is the one that
                // was stored.
                userToken = Preferences.Get("nt", string.Empty);
                var content = new FormUrlEncodedContent(new[]
                {
                       new KeyValuePair<string, string>("Token", Encrypt(userToken))
                    });

                // With any other connectionAction value, the token is stored but neither
                // registered nor flagged.
                if (connectionAction == "0")
                {
                    updateFCMToken = true;
                }

                if (connectionAction == "1")
                {
                    await postJob("add_user", content);

                }
            }
        }

        void Current_OnNotificationAction(object source, FirebasePushNotificationResponseEventArgs e)
        {
        }

        /// <summary>
        /// Looks up the country of PublicIp and either moves the connection flow on or blocks the
        /// app. When PublicIp is null, no request is made and country stays empty.
        /// </summary>
        public async Task getCountry()
        {
            String country = String.Empty;
            if (PublicIp != null)
            {
                var contentCountry = new FormUrlEncodedContent(new[]
                {
                       new KeyValuePair<string, string>("Token", Encrypt(PublicIp.ToString()))
                    });

                country = await postJob("country", contentCountry);
            }

            // && binds tighter than ||, so this reads (not "E" and not "CE") or empty. An empty
            // country therefore enters the check below, and so does any server reply other than
            // "E" or "CE".
            if (country != "E" && country != "CE" || country == "")
            {
                // An empty country is in the allowed set, so a missing PublicIp or an empty reply
                // is let through like "IR". In pass "0" the flow switches to "1" and calls
                // btnOption3_Clicked again for the second step. In pass "1" the disconnected view
                // is shown directly.
                if (country == "MY" || country == "IR" || country == "AU" || country == "")
                {


                    if (connectionAction == "1")
                    {
                        layoutLoading.IsVisible = false;
                        imgLogoDisconnected.IsVisible = true;
                        btnOption3.IsVisible = true;
                        btnDisconnect.IsVisible = false;
                    }
                    if (connectionAction == "0")
                    {
                        connectionAction = "1";
                        btnOption3_Clicked(new object(), new EventArgs());
                    }
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // Either button leads to the process being killed, so a blocked country
                        // cannot continue.
                        bool doContinue = await DisplayAlert("شما اجازه دسترسی ندارید", "این سرویس فقط برای کاربرهای داخل ایران فعال است This service is only available in Iran ", "Ok", "بستن برنامه");
                        if (doContinue == false || doContinue == true)
                        {
                            global::System.Diagnostics.Process.GetCurrentProcess().Kill();
                        }
                    });
                    // Pass "0" also has its connect button restored. This runs on the UI thread
                    // after the alert has been queued.
                    if (connectionAction == "0")
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            btnOption3.Text = "اتصال به شبکه";
                            btnOption3.IsEnabled = true;
                        });
                    }
                }
            }
            else
            {
                // When the country request fails, the user can retry or close. Retrying
                // disconnects first, which resets connectionAction to "0", and then starts a fresh
                // first pass.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    bool doContinue = await DisplayAlert("اتصال ناموفق بود", "متأسفیم، نتوانستیم به سرور متصل شویم", "دوباره امتحان کنید", "بستن برنامه");
                    if (doContinue == false)
                    {
                        global::System.Diagnostics.Process.GetCurrentProcess().Kill();
                    }
                    if (doContinue == true)
                    {
                        btnDisconnect_Clicked(new object(), new EventArgs());
                        btnOption3_Clicked(new object(), new EventArgs());

                    }
                });

                if (connectionAction == "0")
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        btnOption3.Text = "اتصال به شبکه";
                        btnOption3.IsEnabled = true;
                    });
                }
            }
        }
        /// <summary>
        /// Checks the country of approvedConnectionIPAddress against the comma-separated
        /// allowed_countries of the first server row. It waits 500 ms first and does nothing if
        /// tokenSource has been cancelled. Because of ConfigureAwait(false), the rest may run off
        /// the UI thread, so UI work is posted to the main thread.
        /// </summary>
        public async Task getCountryNew()
        {
            await Task.Delay(500).ConfigureAwait(false);
            if (!tokenSource.IsCancellationRequested)
            {
                var contentCountry = new FormUrlEncodedContent(new[]
                    {
                    new KeyValuePair<string, string>("Token", Encrypt(approvedConnectionIPAddress))
                    });
                string country = await postJob("country", contentCountry);

                // Matching is exact after a plain comma split. "IR,AU" gives ["IR","AU"], while
                // "IR, AU" gives " AU", which does not match "AU". The table must have at least
                // one row, and this is read before the reply is checked.
                List<string> allowedCountries = dtServersConnectionList.Rows[0]["allowed_countries"].ToString().Split(',').ToList();
                if (country != "E" && country != "CE")
                {

                    // A country outside the list shows the blocking alert, which ends the process,
                    // and disconnects the server-list connection at once.
                    if (!allowedCountries.Contains(country))
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            bool doContinue = await DisplayAlert("شما اجازه دسترسی ندارید", "این سرویس فقط برای کاربرهای داخل ایران فعال است \n This service is only available in Iran ", "Ok", "بستن برنامه");
                            if (doContinue == false || doContinue == true)
                            {
                                global::System.Diagnostics.Process.GetCurrentProcess().Kill();
                            }
                        });
                        btnServerListDisconnect_Clicked(new object(), new EventArgs());
                    }
                }
                else
                {
                    // On a failed request the connection is dropped first. The alert is shown only
                    // if cancellation has not been requested by the time it runs on the UI thread.
                    btnServerListDisconnect_Clicked(new object(), new EventArgs());
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        if (!tokenSource.IsCancellationRequested)
                        {

                            bool doContinue = await DisplayAlert("اتصال ناموفق بود", "متأسفیم، نتوانستیم به سرور متصل شویم", "دوباره امتحان کنید", "بستن برنامه");
                            if (doContinue == false)
                            {
                                global::System.Diagnostics.Process.GetCurrentProcess().Kill();
                            }
                            if (doContinue == true)
                            {
                                // Retrying starts the whole check again, including the 500 ms
                                // wait, without awaiting it.
                                getCountryNew();
                            }
                        }
                    });
                }
            }
        }
        /// <summary>
        /// Sends a GET to the same API path and returns the body as text. Any exception becomes
        /// "SYSERR", not the "CE" that postJob uses.
        /// </summary>
        protected async Task<String> getJobs(String operation)
        {


            String retVal = String.Empty;

            try
            {
                using (HttpClient wc = new HttpClient())
                {
                    retVal = await wc.GetStringAsync(appURL + "/api/" + operation);
                }
            }
            catch (Exception expGetSuccessJsonArray)
            {
                retVal = "SYSERR";
            }

            return retVal;


        }
        /// <summary>
        /// Newtonsoft.Json writes the table as a JSON array with one object per row.
        /// </summary>
        public String DataTableToJSONWithJSONNet(DataTable table)
        {
            return JsonConvert.SerializeObject(table);
        }
        /// <summary>
        /// Expects a JSON array of objects, where each property becomes a column. Callers check the
        /// result for null and zero rows.
        /// </summary>
        public DataTable JsonToDataTable(String jsonArray)
        {
            return JsonConvert.DeserializeObject<DataTable>(jsonArray);
        }
        /// <summary>
        /// Posts the collection as form values and returns the UTF-8 decoded reply. There is no
        /// await here, so the upload runs synchronously on the calling thread, and any exception
        /// gives "SYSERR".
        /// </summary>
        protected async Task<String> postJob_2(String operation, NameValueCollection valueCollection)
        {
            string myResponse = String.Empty;
            try
            {
                using (WebClient client = new WebClient())
                {

                    Byte[] response = client.UploadValues(appURL + "/api/" + operation, valueCollection);
                    return Encoding.UTF8.GetString(response);
                }
            }
            catch (Exception expPostSuccessJsonArray)
            {
                myResponse = "SYSERR";
            }
            return myResponse;


        }
        /// <summary>
        /// Posts form content and returns the response body whatever its HTTP status. A non-success
        /// status still yields its body. Only an exception gives "CE". A new HttpClient is created
        /// and disposed for each call.
        /// </summary>
        protected async Task<String> postJob(String operation, FormUrlEncodedContent formContent)
        {
            string myResponse = String.Empty;
            try
            {
                using (HttpClient wc = new HttpClient())
                {
                    // After the awaited post, the body is read by waiting on ReadAsStringAsync
                    // with .Result.
                    myResponse = (await wc.PostAsync(appURL + "/api/" + operation, formContent)).Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception e)
            {
                myResponse = "CE";
            }
            return myResponse;


        }
        /// <summary>
        /// Fetches the connection string that btnOption3_Clicked unwraps. It returns the body as
        /// text, or "CE" on any exception, and that fails the marker check so the default
        /// connection is kept.
        /// </summary>
        protected async Task<String> postJobConnection()
        {
            string myResponse = String.Empty;
            try
            {
                using (HttpClient wc = new HttpClient())
                {
                    String postURL = "";
                    myResponse = (await wc.GetAsync(postURL)).Content.ReadAsStringAsync().Result;


                }
            }
            catch (Exception e)
            {
                myResponse = "CE";
            }
            return myResponse;


        }
        /// <summary>
        /// Encrypts UTF-16 text with AES and returns it as Base64. The key and IV come from one
        /// deterministic derivation, so the same input always gives the same output. For example,
        /// "ab" is 4 bytes and is padded to one 16-byte block, which gives a 24-character Base64
        /// string. Null, empty input and any failure all return an empty string.
        /// </summary>
        public string Encrypt(string clearText)  // encode
        {
            if (String.IsNullOrEmpty(clearText)) return String.Empty;

            string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
            byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);
            try
            {
                using (Aes encryptor = Aes.Create())
                {
                    var saltBytes = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
                    // The key and the IV are taken in order from one derivation stream: the first
                    // 32 bytes become the key, for AES-256, and the next 16 bytes become the IV.
                    // Decrypt must repeat the same order to get the same values.
                    Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(EncryptionKey, saltBytes);
                    encryptor.Key = pdb.GetBytes(32);
                    encryptor.IV = pdb.GetBytes(16);
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(clearBytes, 0, clearBytes.Length);
                            // Closing the CryptoStream writes the final padded block. Without it,
                            // ms.ToArray would lack the last block.
                            cs.Close();
                        }
                        clearText = Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch (Exception expEncrypt)
            {
                return String.Empty;
            }

            return clearText;
        }
        /// <summary>
        /// Reverses Encrypt. It derives the same key and IV, decodes Base64, decrypts, and reads
        /// the bytes as UTF-16. Bad Base64, a wrong key or bad padding throws inside the try and
        /// returns an empty string. Callers test for that empty result.
        /// </summary>
        public string Decrypt(string cipherText) // decode
        {
            if (String.IsNullOrEmpty(cipherText)) return String.Empty;
            try
            {
                string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
                // Base64 has no spaces, but a '+' passed through form or URL decoding comes back
                // as a space. This puts the '+' back before decoding.
                cipherText = cipherText.Replace(" ", "+");
                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                using (Aes encryptor = Aes.Create())
                {
                    var saltBytes = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
                    Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(EncryptionKey, saltBytes);
                    encryptor.Key = pdb.GetBytes(32);
                    encryptor.IV = pdb.GetBytes(16);
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(cipherBytes, 0, cipherBytes.Length);
                            cs.Close();
                        }
                        cipherText = Encoding.Unicode.GetString(ms.ToArray());
                    }
                }
            }
            catch (Exception expDecrypt)
            {
                return String.Empty;
            }
            return cipherText;
        }
        /// <summary>
        /// Sends "connectvpn" with a string argument. MessagingCenter matches subscribers on the
        /// argument type as well as the name, so this reaches different handlers from the
        /// List&lt;String&gt; version sent by btnOption3_Clicked.
        /// </summary>
        private void firstOption_Clicked(object sender, EventArgs e)
        {
            MessagingCenter.Send<object, String>(this, "connectvpn", "1");
        }

        private void secondOption_Clicked(object sender, EventArgs e)
        {
            MessagingCenter.Send<object, String>(this, "connectvpn", "2");
        }
        /// <summary>
        /// Stops the timer and tells subscribers to disconnect, then resets the flow to its first
        /// pass. cancellationRequest is set so that a pending second pass in btnOption3_Clicked
        /// will not proceed.
        /// </summary>
        private void btnDisconnect_Clicked(object sender, EventArgs e)
        {
            startTimer = false;
            // This is sent before the lists are cleared below, while lstConnection still holds the
            // current connection entries.
            MessagingCenter.Send<object, List<String>>(this, "disconnectvpn", lstConnection);

            // The connection count is decremented only if the second pass had been reached.
            if (connectionAction == "1")
            {
                updateConnectionCount("remove");
            }

            lstApprovedConnections.Clear();
            lstConnection.Clear();
            _countSeconds = 0;
            connectionAction = "0";
            cancellationRequest = true;
            showLayoutOperation("D");

        }

        /// <summary>
        /// Runs both connection passes, chosen by connectionAction. Pass "0" gets a connection
        /// string, sends "connectvpn_0" with it, and advances the progress bar. Pass "1" fetches
        /// the user's connection data, checks the version, tunnel address and daily quota, and
        /// sends "connectvpn". Any exception is reported with code 140 and re-enables the button.
        /// </summary>
        private async void btnOption3_Clicked(object sender, EventArgs e)
        {
            if (connectionAction == "1")
            {
                // In pass "1" it waits one second. ConfigureAwait(false) means the code after this
                // is not tied to the UI context, so UI changes are posted to the main thread.
                await Task.Delay(1000).ConfigureAwait(false);
            }
            try
            {
                showLayoutOperation("CO");
                if (connectionAction == "0")
                {
                    cancellationRequest = false;
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        btnOption3.Text = "در حال بررسی اتصال...";
                        btnOption3.IsEnabled = false;
                    });
                    // This default is used unless the fetched reply can be unwrapped.
                    String connection = "vh://ACCESS_KEY_PLACEHOLDER";
                    try
                    {
                        string connectionResp = await postJobConnection();

                        // The reply must contain all four markers. They are removed wherever they
                        // appear, and the rest is decrypted four times. A failed layer returns "",
                        // and Decrypt("") also returns "", so one bad layer empties the whole
                        // chain and the default connection stays.
                        if (connectionResp.Contains("[xo]") && connectionResp.Contains("[xm]") && connectionResp.Contains("[xa]") && connectionResp.Contains("[pb]"))
                        {
                            connectionResp = connectionResp.Replace("[xo]", string.Empty).Replace("[xm]", string.Empty).Replace("[xa]", string.Empty).Replace("[pb]", string.Empty);
                            connectionResp = Decrypt(Decrypt(Decrypt(Decrypt(connectionResp))));
                            if (!string.IsNullOrEmpty(connectionResp))
                            {
                                connection = "vh://" + connectionResp;
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    btnDisconnect.Text = "خروج از شبکه";
                                });
                            }
                            else
                            {
                                btnDisconnect.Text = "خروج از شبکه.";
                            }
                        }
                        else
                        {
                            btnDisconnect.Text = "خروج از شبکه.";
                        }
                    }
                    catch (Exception expvh)
                    {
                        btnDisconnect.Text = "خروج از شبکه.";
                    }

                    // The first-pass list holds, in order: the connection string, "N", an empty
                    // entry, and a new GUID. The second pass sends its own four entries in the
                    // same positions.
                    lstConnection.Add(connection);
                    lstConnection.Add("N");
                    lstConnection.Add(String.Empty);
                    lstConnection.Add(Guid.NewGuid().ToString());
                    MessagingCenter.Send<object, List<String>>(this, "connectvpn_0", lstConnection);
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        progressConnectionStepts.ProgressTo(0.3, 500, Easing.Linear);
                        lblConenctionProgress.Text = " شماره سرور 1";
                        lblConenctionProgressPercentage.Text = "30%";
                    });
                }
                // The second pass runs only when exactly one approval, "0", is recorded and no
                // disconnect has happened since the first pass.
                if (connectionAction == "1" && lstApprovedConnections.Count == 1 && lstApprovedConnections.Contains("0") && !cancellationRequest)
                {
                    if (dtResult != null)
                    {
                        if (dtResult.Rows.Count > 0)
                        {
                            dtResult.Clear();
                        }
                        if (lstConnection.Count > 0)
                        {
                            lstConnection.Clear();
                        }
                    }
                    // userId is cleared so that the first usage update sends an empty UToken,
                    // which lets a "[US]:" reply supply a new id.
                    userId = String.Empty;
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        btnOption3.Text = "تایید اتصال...";
                        btnOption3.IsEnabled = false;
                    });
                    String userToken = Preferences.Get("nt", string.Empty);
                    if (!String.IsNullOrEmpty(userToken))
                    {
                        var content = new FormUrlEncodedContent(new[]
                        {
                                    new KeyValuePair<string, string>("Token", Encrypt(userToken))
                                });

                        String post = await postJob("get_connection", content);
                        // Only NoConnectionDataError is reported below, with code 50. An "E", "CE"
                        // or empty reply just falls through to the button reset.
                        if (post != "E" && post != "CE" && post != "" && post != NoConnectionDataError)
                        {
                            String decrypted = Decrypt(post);
                            if (!String.IsNullOrEmpty(decrypted))
                            {
                                dtResult = JsonToDataTable(decrypted);
                                if (dtResult != null)
                                {
                                    if (dtResult.Rows.Count > 0)
                                    {

                                        var installedVersion = AppInfo.VersionString;
                                        var server_blocked_packages = dtResult.Rows[0]["whitelist_apps"].ToString();
                                        var server_current_version = dtResult.Rows[0]["current_android_version"].ToString();
                                        // Double.Parse uses the current culture and throws on text
                                        // that is not a number. That throw is caught by the outer
                                        // handler and reported as code 140.
                                        var server_today_usage = Double.Parse(dtResult.Rows[0]["today_current_usage"].ToString());
                                        var server_whitelist_pkgname = dtResult.Rows[0]["whitelist_apps_allowed"].ToString();
                                        var server_check_version = dtResult.Rows[0]["check_against_app_version"].ToString();
                                        var server_client_guid = dtResult.Rows[0]["client_guid"].ToString();
                                        var access_encrypted_point = dtResult.Rows[0]["Access"].ToString();
                                        var maxUsageLimitMB = Double.Parse(dtResult.Rows[0]["MaxUsageMB"].ToString());
                                        userId = String.Empty;
                                        bool doContinue = false;
                                        // A check flag of "N" skips the version test. "Y" requires
                                        // an exact string match with AppInfo.VersionString, so
                                        // "1.2" against "1.2.0" fails. Any other flag value also
                                        // fails, which leads to the update alert.
                                        if (server_check_version == "N")
                                        {
                                            doContinue = true;
                                        }
                                        if (server_check_version == "Y" && server_current_version == installedVersion)
                                        {
                                            doContinue = true;
                                        }
                                        if (doContinue)
                                        {
                                            String tunnelServer = Decrypt(access_encrypted_point);
                                            if (!String.IsNullOrEmpty(tunnelServer))
                                            {
                                                // Usage must be strictly below the limit: 499.5 of
                                                // 500 MB connects, while 500 of 500 disconnects and
                                                // shows the quota alert.
                                                if (server_today_usage < maxUsageLimitMB)
                                                {

                                                    Device.BeginInvokeOnMainThread(async () =>
                                                    {
                                                        usagePercentage.ProgressTo(0, 500, Easing.Linear);
                                                    });
                                                    // The order here is tunnel address, allowed apps,
                                                    // blocked apps and client GUID. Subscribers of
                                                    // "connectvpn" read the entries by position.
                                                    lstConnection.Add(tunnelServer);
                                                    lstConnection.Add(server_whitelist_pkgname);
                                                    lstConnection.Add(server_blocked_packages);
                                                    lstConnection.Add(server_client_guid);
                                                    MessagingCenter.Send<object, List<String>>(this, "connectvpn", lstConnection);
                                                }
                                                else
                                                {
                                                    btnDisconnect_Clicked(new object(), new EventArgs());
                                                    Device.BeginInvokeOnMainThread(async () =>
                                                    {
                                                        await DisplayAlert("دسترسی محدود", "سهمیه ترافیک روزانه شما به اتمام رسیده است. ", null, "ادامه");
                                                    });
                                                }
                                            }

                                            else
                                            {
                                                // An Access value that cannot be decrypted is
                                                // reported as code 10, and the connection is not
                                                // attempted.
                                                showSystemError("get_connection", "10");
                                            }


                                        }
                                        else
                                        {
                                            btnDisconnect_Clicked(new object(), new EventArgs());
                                            Device.BeginInvokeOnMainThread(async () =>
                                            {
                                                // The only button given is the cancel label, so the
                                                // result is false and the process is killed after
                                                // dismissal.
                                                bool stayOpen = await DisplayAlert("برنامه نیاز به به روز رسانی دارد", "این نسخه از اپلیکیشن  منسوخ شده است. لطفا اپلیکیشن را به به روز کنید", null, "بستن برنامه");
                                                if (stayOpen == false)
                                                {
                                                    global::System.Diagnostics.Process.GetCurrentProcess().Kill();
                                                }


                                            });
                                        }
                                    }
                                    else
                                    {
                                        showSystemError("get_connection", "20");
                                    }// the data should be greater than 0, no user or connection
                                }
                                else
                                {
                                    showSystemError("get_connection", "30");
                                } // dtResult could not be converted to datatable
                            }
                            else
                            {
                                showSystemError("get_connection", "40");
                            }// decrypted string could not be null


                        }
                        else
                        {
                            if (post == NoConnectionDataError)
                            {
                                showSystemError("get_connection", "50");
                            }
                        }// post_connection failed
                    }
                    else
                    {
                        showSystemError("get_connection", "60");
                    }// user token cannot be null, something went wrong in generating token
                    // The button is reset whatever the outcome of the second pass. The return then
                    // skips the disconnected layout below.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        btnOption3.Text = "اتصال";
                        btnOption3.IsEnabled = true;
                    });
                    return;
                }
                // This is reached in pass "1" when the approval check fails, for example after a
                // disconnect or with more than one approval, and it shows the disconnected view.
                if (connectionAction == "1")
                {
                    showLayoutOperation("D");
                }
            }
            catch (Exception epx)
            {
                showSystemError("get_connection", "140");
                Device.BeginInvokeOnMainThread(async () =>
                {
                    btnOption3.Text = "اتصال";
                    btnOption3.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Reports the total usage to the server and updates the usage display from its reply. The
        /// token, the usage and userId are each encrypted. Any exception, including a failed number
        /// parse, is reported as code 150.
        /// </summary>
        private async void updateUserUsage(Double totalUsage)
        {
            try
            {
                if (dtResult != null)
                {
                    if (dtResult.Rows.Count > 0)
                    {
                        dtResult.Rows[0]["id"].ToString();
                        var token = Preferences.Get("nt", string.Empty);
                        // The limit is parsed before the token check. It is the divisor for the
                        // percentage below.
                        var limit = Double.Parse(dtResult.Rows[0]["MaxUsageMB"].ToString());
                        if (!String.IsNullOrEmpty(token))
                        {
                            var content = new FormUrlEncodedContent(new[]
                        {
                            new KeyValuePair<string, string>("Token", Encrypt(token)),
                            new KeyValuePair<string, string>("UsageToken", Encrypt(totalUsage.ToString())),
                            new KeyValuePair<string, string>("UToken", Encrypt(userId))
                        });
                            String upload = await postJob("update_user_usage", content);
                            if (upload == "E" || upload == "CE" || upload == "")
                            {
                                showSystemError("update_user_usage", "70");
                                return;
                            }
                            else
                            {
                                String returnUpload = null;
                                // A reply beginning with "[US]:" carries a new user id instead of
                                // a usage figure. It is decrypted and stored for later calls, and
                                // the display is not updated.
                                if (upload.Contains("[US]:"))
                                {
                                    upload = upload.Replace("[US]:", String.Empty);
                                    returnUpload = Decrypt(upload);
                                    if (!String.IsNullOrEmpty(returnUpload))
                                    {
                                        userId = returnUpload;
                                        return;
                                    }
                                    else
                                    {
                                        showSystemError("update_user_usage", "80");
                                        return;
                                    }
                                }


                                // Any other reply should decrypt to the server's usage in MB.
                                String decryptUploadResponse = Decrypt(upload);
                                if (!String.IsNullOrEmpty(decryptUploadResponse))
                                {
                                    var serverUsageMB = Double.Parse(decryptUploadResponse);

                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        // The percentage is usage × 100 / limit. For example, 250
                                        // of 500 MB gives 50, which becomes 0.5 for the bar, and
                                        // the label reads "250 - 500MB". Usage is rounded to two
                                        // decimals, so 123.456 shows as 123.46.
                                        var usagePercentageValue = (serverUsageMB * 100) / limit;
                                        // At 100 percent or more, the timer is stopped, an
                                        // "alert_daily_limit" post is sent without awaiting it,
                                        // and the alert is shown without awaiting it. Then the
                                        // user is disconnected while the alert is still open.
                                        if (usagePercentageValue >= 100)
                                        {
                                            startTimer = false;

                                            var contentAlertUsageLimitPercentage = new FormUrlEncodedContent(new[]
                                            {
                                                new KeyValuePair<string, string>("Token", Encrypt(token))
                                            });
                                            postJob("alert_daily_limit", contentAlertUsageLimitPercentage);
                                            DisplayAlert("دسترسی محدود", "سهمیه ترافیک روزانه شما به اتمام رسیده است. ", null, "ادامه");
                                            btnDisconnect_Clicked(new object(), new EventArgs());
                                        }
                                        usagePercentageValue = usagePercentageValue * 0.01;
                                        usagePercentage.ProgressTo(usagePercentageValue, 500, Easing.Linear);
                                        lblTotalUsage.Text = (Math.Round(serverUsageMB, 2)).ToString() + " - " + limit.ToString() + "MB";
                                    });
                                }// try to decrypt usage
                                else
                                {
                                    showSystemError("update_user_usage", "90");
                                    return;
                                }// try to decrypt usage
                            }
                        }// user token
                        else
                        {
                            // A missing token is reported as code 100, and the Firebase token
                            // registration is triggered again.
                            showSystemError("update_user_usage", "100");
                            registerFCMToken("update_user_usage");
                        }// user token
                    }
                }
            }
            catch (Exception eipx)
            {
                showSystemError("update_user_usage", "150");
            }

        }

    }
}
