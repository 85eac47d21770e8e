/*
 * Hosts the Xamarin.Forms app on Android and runs a single VpnHood client in response to
 * MessagingCenter messages from the shared UI. The connect, reconnect and disconnect handlers
 * store their payload in static fields, cancel or replace the shared CancellationTokenSource, and
 * start ConnectTask_new on a worker thread. That task retries until it connects or is stopped. A
 * separate test path uses ConnectTask to walk a dictionary of access keys and report the first one
 * that connects. Both paths replace the static client and hook its StateChanged to UpdateUi, which
 * reports button text and state back. VPN consent is requested through AndroidDevice's event and
 * answered in OnActivityResult.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Ads;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using Android.Graphics;
using Plugin.FirebasePushNotification;
using VpnHood.Client;
using VpnHood.Client.Device;
using VpnHood.Client.Device.Android;
using Xamarin.Forms.Platform.Android;
using Xamarin.Essentials;
using Xamarin.Forms;
using VpnHood.Common;
using Android.Util;
using System.Security.Policy;

namespace VPNAPP3.Droid
{
    /// <summary>
    /// SingleInstance routes later launches to OnNewIntent. Handling orientation and screen-size
    /// changes in place keeps the activity from being recreated, so the subscriptions and client
    /// set up in OnCreate survive rotation.
    /// </summary>
    [Activity(
        Label = "Mahsa VPN",
        Icon = "@mipmap/icon",
        Theme = "@style/MainTheme",
        MainLauncher = false,
        LaunchMode = LaunchMode.SingleInstance,
        ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// Request code for the VPN consent screen. OnActivityResult treats any other code, or a
        /// non-Ok result, as a rejection.
        /// </summary>
        private const int RequestVpnPermission = 10;
        /// <summary>
        /// Set to "1" by connectvpn, "0" by disconnectvpn and connectvpn_0, and arg[4] by
        /// reconnect_vpn_process. It is sent unchanged in pass_approvoed_connections after a
        /// successful connect.
        /// </summary>
        public static string connectionAction { get; set; } = "0";
        /// <summary>
        /// Set true when ConnectTask_new starts an attempt and set false only after a successful
        /// connect; failures and cancellation leave it true.
        /// </summary>
        public static bool reconnectingConnection { get; set; } = false;
        /// <summary>
        /// "C" while a test connect runs and "D" after a test disconnect. It is cleared after a
        /// successful test connect, and UpdateUi reads it to choose which states to report.
        /// </summary>
        public static string connectionStatus { get; set; } = "";
        /// <summary>
        /// Checked at the top of each ConnectTask_new pass and as its loop condition. disconnectvpn
        /// and OnDestroy set it; connectvpn and connectvpn_0 clear it.
        /// </summary>
        public static bool cancellationRequest { get; set; } = false;
        /// <summary>
        /// Static, so it is shared across activity instances; its permission event is attached in
        /// OnCreate and detached in OnDestroy.
        /// </summary>
        private static readonly AndroidDevice Device = new AndroidDevice();
        /// <summary>
        /// Payload from the UI. ConnectTask_new reads index 0 as the access key, 1 as "Y" to enable
        /// app filtering, 2 as comma-separated app ids and 3 as the client Guid;
        /// reconnect_vpn_process reads index 4 as the action.
        /// </summary>
        private static List<string> connectionInfo = new List<string>();
        /// <summary>
        /// The only live client; each connect attempt overwrites it and Disconnect sets it to null.
        /// </summary>
        private static VpnHoodClient _vpnHoodClient;
        static string option;

        /// <summary>
        /// Maps access key to "apps|timeoutSeconds", as parsed by ConnectTask.
        /// </summary>
        private Dictionary<string, string> dic_connectionInfo = new Dictionary<string, string>();
        /// <summary>
        /// disconnectvpn cancels this source without replacing it, so afterwards connectvpn only
        /// tears down until connectvpn_0 or connectvpn_testing installs a new source.
        /// </summary>
        private CancellationTokenSource tokenSource = new CancellationTokenSource();
        /// <summary>
        /// Only ConnectTask_new assigns this; ConnectTask keeps its capture in a local.
        /// </summary>
        private IPacketCapture packetCapture;
        /// <summary>
        /// False when the client is null, because the null-conditional yields null, which equals
        /// neither state.
        /// </summary>
        private bool IsConnectingOrConnected => _vpnHoodClient?.State == ClientState.Connecting || _vpnHoodClient?.State == ClientState.Connected;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            MobileAds.Initialize(ApplicationContext);
            // Essentials and Forms must be initialized before LoadApplication creates the shared
            // App.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Xamarin.Forms.Forms.Init(this, savedInstanceState);


            LoadApplication(new App());
            // Handles a launch that came from tapping a notification; later intents go through
            // OnNewIntent.
            FirebasePushNotificationManager.ProcessIntent(this, Intent);
            Window.SetStatusBarColor(Android.Graphics.Color.Argb(255, 0, 0, 0));
            // Does not check the token. It starts a connect loop only when no client exists or the
            // existing one is idle, which keeps loops from stacking.
            MessagingCenter.Subscribe<object, List<string>>(this, "reconnect_vpn_process", async (sender, arg) =>
            {
                connectionInfo = arg;
                connectionAction = arg[4];

                // The toast must be shown on the UI thread; the connect loop itself then runs on
                // the thread pool.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (_vpnHoodClient == null || _vpnHoodClient.State == ClientState.None || _vpnHoodClient.State == ClientState.Disposed)
                    {
                        Toast.MakeText(ApplicationContext, "Attempting", ToastLength.Short).Show();
                        _ = Task.Run(() => ConnectTask_new(tokenSource.Token), tokenSource.Token);
                    }
                });
            });
            MessagingCenter.Subscribe<object, List<string>>(this, "connectvpn", async (sender, arg) =>
            {
	            if (!tokenSource.IsCancellationRequested)
	            {
	                connectionInfo = arg;
	                connectionAction = "1";
					cancellationRequest = false;
	                // Stops and releases the previous capture before ConnectTask_new creates a new
	                // one.
	                if (packetCapture != null)
	                {
	                    packetCapture.StopCapture();
	                    packetCapture?.Dispose();
	                    packetCapture = null;
	                }

	                if (IsConnectingOrConnected)
	                {
	                	Disconnect();


	                    // Disconnect returns without awaiting the client's disposal, so this 1 s
	                    // pause gives it time before a new client is built.
	                    await Task.Delay(1000).ConfigureAwait(false);
	                }
				    _ = Task.Run(() => ConnectTask_new(tokenSource.Token), tokenSource.Token);
	            }
	            else
	            {
	                // The token is already cancelled here, so the handler only tears down and
	                // starts no new loop.
	                if (IsConnectingOrConnected)
	                    Disconnect();
	            }
            });
          
            MessagingCenter.Subscribe<object, List<string>>(this, "disconnectvpn", async (sender, arg) =>
            {
            	// Cancelling first makes a running ConnectTask_new stop at its next check and send
            	// close_vpn_connection.
            	tokenSource.Cancel();
                connectionInfo = arg;
                connectionAction = "0";
                cancellationRequest = true;
				if (packetCapture != null)
				{
				    packetCapture.StopCapture();
				    packetCapture?.Dispose();
				    packetCapture = null;
				}

				if (IsConnectingOrConnected)
					Disconnect();
            });
            MessagingCenter.Subscribe<object, List<string>>(this, "connectvpn_0", async (sender, arg) =>
            {
                // if IsconnectingOrconnected then disconnect
                if(IsConnectingOrConnected){
                    Disconnect();
                }
                
                // cancel token to stop any running process
                tokenSource.Cancel();
                
                // after disconnecting, connecting again
                tokenSource = new CancellationTokenSource();
                connectionInfo = arg;
                connectionAction = "0";
				cancellationRequest = false;

				await Task.Delay(1000).ConfigureAwait(false);
                _ = Task.Run(() => ConnectTask_new(tokenSource.Token), tokenSource.Token);

            });
            MessagingCenter.Subscribe<object, string>(this, "getConnectionInfo", async (sender, arg) =>
            {
                 getConnectionInfo();
            });
            MessagingCenter.Subscribe<object,string>(this, "update_ui",async (sender, arg) =>
            {
                UpdateUi();
            });
            MessagingCenter.Subscribe<object, Dictionary<string,string>>(this, "connectvpn_testing", async (sender, arg) =>
            {
                // No previous source is cancelled here, and ConnectTask reads the tokenSource
                // field directly, so it follows the newest source.
                connectionStatus = "C";
                dic_connectionInfo = arg;
                tokenSource = new CancellationTokenSource();
                _ = Task.Run(ConnectTask, tokenSource.Token);
            });

            MessagingCenter.Subscribe<object, List<string>>(this, "connectvpn_testing_disconnect", async (sender, arg) =>
            {
                connectionStatus = "D";
                tokenSource.Cancel();
                Disconnect();
                UpdateUi();
            });

            Device.OnRequestVpnPermission += Device_OnRequestVpnPermission;
            // Sends the initial state; with no client and an empty connectionStatus this reports
            // "Connect"/"Disconnected".
            UpdateUi();
        }



        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            FirebasePushNotificationManager.ProcessIntent(this, intent);
        }
        /// <summary>
        /// Resets the configuration to defaults on every access, so resources are resolved with
        /// default values such as a font scale of 1 instead of the system settings.
        /// </summary>
        public override Android.Content.Res.Resources Resources
        {
            get
            {
                Android.Content.Res.Resources res = base.Resources;
                Android.Content.Res.Configuration config = new Android.Content.Res.Configuration();
                config.SetToDefaults();

                res.UpdateConfiguration(config, res.DisplayMetrics);

                return res;
            }
        }
         private void ConnectButton_Click(object sender, EventArgs e)
        {
            
            _ = Task.Run(ConnectTask);
        }
        /// <summary>
        /// Retry loop. It stops on a cancelled token or when cancellationRequest is set, and sends
        /// close_vpn_connection "0" on every exit except a successful connect and the toggle-off
        /// below. Each failure sends "reconnect_vpn" with [message, stack trace, full text], then
        /// waits 3 s.
        /// </summary>
        private async Task ConnectTask_new(CancellationToken ct)
        {
            // Each pass makes one connect attempt. A failure falls through to the delay, then the
            // loop condition is rechecked.
            do
            {
                if (ct.IsCancellationRequested)
                {
                    Xamarin.Forms.MessagingCenter.Send(Xamarin.Forms.Application.Current, "close_vpn_connection", "0");
                    return;
                }
                    

                if (cancellationRequest)
                {
                    Xamarin.Forms.MessagingCenter.Send(Xamarin.Forms.Application.Current, "close_vpn_connection", "0");
            		return;
                }

                try
                {
	                // If a client is already live, this pass tears it down and returns with no
	                // close message and no retry.
	                if (IsConnectingOrConnected)
	                {
	                    Disconnect();
	                    return;
	                }

                    reconnectingConnection = true;

                    // A malformed id throws FormatException, which the catch turns into a retry
                    // every 3 s until stopped.
                    Guid clientId = Guid.Parse(connectionInfo[3]);

                    /* server config */
                    string accessKey = string.Empty;

                    if(option == "1"){
                        accessKey = "vh://ACCESS_KEY_PLACEHOLDER_1";
                    }
                    if(option == "2"){
                        accessKey = "vh://ACCESS_KEY_PLACEHOLDER_2";
                    }
                    if(option == "3"){
                        accessKey = "vh://ACCESS_KEY_PLACEHOLDER_3";
                    }
                    // default
                    accessKey = connectionInfo[0];

                    Token token = Token.FromAccessKey(accessKey);

                    // Kept in the field so the connectvpn, disconnectvpn and OnDestroy handlers
                    // can stop it.
                    packetCapture = await Device.CreatePacketCapture();

                    /* add split tunneling apps */
                    string app_enabled = connectionInfo[1];
                    string app_id = connectionInfo[2];
                    // The comparison is case-sensitive. For example, "com.a,com.b" limits the
                    // tunnel to those two apps; any other flag value leaves all apps tunneled.
                    if (app_enabled == "Y")
                    {
                        packetCapture.IncludeApps = app_id.Split(',');
                    }

                    _vpnHoodClient = new VpnHoodClient(packetCapture, clientId, token, new ClientOptions());
                    // Every state change of this client refreshes the UI through UpdateUi.
                    _vpnHoodClient.StateChanged += (sender, e) => UpdateUi();
                    await _vpnHoodClient.Connect();
	                Xamarin.Forms.MessagingCenter.Send(Xamarin.Forms.Application.Current, "pass_approvoed_connections", connectionAction);
	                reconnectingConnection = false;
	                return;
                }
                catch (Exception ex)
                {
    				System.Console.WriteLine(ex.Message);
    				List<string> error = new List<string>();
    				error.Add(ex.Message);
    				error.Add(ex.StackTrace);
    				error.Add(ex.ToString());
                    Xamarin.Forms.MessagingCenter.Send(Xamarin.Forms.Application.Current, "reconnect_vpn", error);
                    // After the 3 s wait, the loop ends only if cancellationRequest is set; the
                    // token is checked again at the top of the next pass.
                    await Task.Delay(3000).ConfigureAwait(false);
                }
            } while (!cancellationRequest);
            Xamarin.Forms.MessagingCenter.Send(Xamarin.Forms.Application.Current, "close_vpn_connection", "0");
        }
        /// <summary>
        /// Tries each dictionary entry in order with a fresh client id. On the first success it
        /// reports the entry's index and the public address, then cancels tokenSource so no further
        /// entries are tried.
        /// </summary>
        private async Task ConnectTask()
        {
            for (int i = 0; i < dic_connectionInfo.Count; i++)
            {
                if (tokenSource.IsCancellationRequested)
                    break;

                // Uses enumeration position, so the index sent on success identifies the entry by
                // that order.
                KeyValuePair<string, string> keyValue = dic_connectionInfo.ElementAt(i);
                string accessKey = keyValue.Key;
                string appsAndTimeout = keyValue.Value;

                // Used when the value has no "|"; in that case every app is also tunneled.
                int tcptimeouttime = 30;
                try
                {
                    if (IsConnectingOrConnected)
                    {
                        Disconnect();
                        break;
                    }

                    Guid clientId = Guid.NewGuid();

                    /* server config */
                    Token token = Token.FromAccessKey(accessKey);

                    IPacketCapture capture = await Device.CreatePacketCapture();
                    // For example, "com.a,com.b|45" gives two apps and 45 s, and "|20" gives 20 s
                    // with no app filter. "com.a|" makes int.Parse throw, so that entry counts as
                    // a failure.
                    if (appsAndTimeout.Contains("|"))
                    {
                        var parts = appsAndTimeout.Split('|');
                        if (parts != null && parts.Length > 0)
                        {
                            tcptimeouttime = int.Parse(parts[1]);
                            // Apps are applied whenever the app part is not empty, a lone id too.
                            if (!string.IsNullOrEmpty(appsAndTimeout) && !string.IsNullOrEmpty(parts[0]))
                            {
                                var allowedApps = parts[0].Split(',');
                                if (allowedApps != null && allowedApps.Length > 0)
                                {
                                    capture.IncludeApps = allowedApps;
                                }
                            }
                        }
                    }

                    _vpnHoodClient = new VpnHoodClient(capture, clientId, token, new ClientOptions());
                    _vpnHoodClient.StateChanged += (sender, e) => UpdateUi();
                    // Applied before Connect so the attempt itself uses the parsed timeout.
                    _vpnHoodClient.TcpTimeout = TimeSpan.FromSeconds(tcptimeouttime);
                    await _vpnHoodClient.Connect();
                    
                    
                    // Approved connection here and then close loop.
                    List<string> approvedConnections = new List<string>();
                    approvedConnections.Add(i.ToString());
					approvedConnections.Add(_vpnHoodClient.PublicAddress.ToString());
                    Xamarin.Forms.MessagingCenter.Send(Xamarin.Forms.Application.Current, "ConnectionTestApprovedConnectionIndex", approvedConnections);
                    
                    // Cancelling stops the loop, and the empty status lets UpdateUi report
                    // "Connect"/"Disconnected" once this client goes idle.
                    tokenSource.Cancel();
            		connectionStatus = string.Empty;
                    
                    break;
                }
                catch (Exception ex)
                {
    				System.Console.WriteLine(ex.Message);
                }
                // Reached only after an exception; the success path and the live-client path both
                // break out before this.
                Xamarin.Forms.MessagingCenter.Send(Xamarin.Forms.Application.Current, "ConnectionTestStatusListError", "err");
                await Task.Delay(2000).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Starts disposal without awaiting it and clears the field at once, so
        /// IsConnectingOrConnected turns false immediately while disposal continues in the
        /// background.
        /// </summary>
        private async void Disconnect()
        {
            try
            {
                _vpnHoodClient?.DisposeAsync();
                _vpnHoodClient = null;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Replies only when the client is Connected. It sends four longs: two zeros, then session
        /// bytes sent and received.
        /// </summary>
        private void getConnectionInfo()
        {
            if (_vpnHoodClient != null)
            {
                if (_vpnHoodClient.State != ClientState.None && _vpnHoodClient.State != ClientState.Disposed)
                {
                    if (_vpnHoodClient.State == ClientState.Connected)
                    {
                        List<long> traffic = new List<long>();
                        traffic.Add(0L);
                        traffic.Add(0L);
                        traffic.Add(_vpnHoodClient.SessionTraffic.Sent);
                        traffic.Add(_vpnHoodClient.SessionTraffic.Received);
                        Xamarin.Forms.MessagingCenter.Send(Xamarin.Forms.Application.Current, "ConnectionInfo", traffic);
                    }
                }
            }
        }
        /// <summary>
        /// Sends a two-item list of button text and state. No message is sent for Connecting unless
        /// connectionStatus is "C", nor for an idle client while it is "C".
        /// </summary>
        void UpdateUi()
        {
        	List<string> status = new List<string>();
            if (_vpnHoodClient == null || _vpnHoodClient.State == ClientState.None || _vpnHoodClient.State == ClientState.Disposed)
            {
            	if (connectionStatus == "D" || connectionStatus == string.Empty)  // disconnect pressed
                {
                	status.Add("Connect");
                    status.Add("Disconnected");
                    Xamarin.Forms.MessagingCenter.Send(Xamarin.Forms.Application.Current, "ConnectionTestStatusList", status);

                } 
            }

            if (_vpnHoodClient != null && _vpnHoodClient.State == ClientState.Connecting && connectionStatus == "C")
            {
                status.Add("Disconnect");
                status.Add("Connecting");
                Xamarin.Forms.MessagingCenter.Send(Xamarin.Forms.Application.Current, "ConnectionTestStatusList", status);

            }
			if (_vpnHoodClient != null && _vpnHoodClient.State == ClientState.Connected)
            {
            	
                status.Add("Disconnect");
                status.Add("Connected");
                
                Xamarin.Forms.MessagingCenter.Send(Xamarin.Forms.Application.Current, "ConnectionTestStatusList", status);
                	
            }
        }
        private void Device_OnRequestVpnPermission(object sender, EventArgs e)
        {
            // Prepare returns null when consent was already given, so the system screen is shown
            // only when it is needed.
            Intent intent = Android.Net.VpnService.Prepare(this);
            
            if (intent == null)
            {
                Device.VpnPermissionGranted();
            }
            else
            {
                StartActivityForResult(intent, RequestVpnPermission);
            }
        }
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Android.App.Result resultCode, Intent data)
        {
            if (requestCode == RequestVpnPermission && resultCode == Android.App.Result.Ok)
            {
                Device.VpnPermissionGranted();
            }
            else
            {
                Device.VpnPermissionRejected();
            }
        }
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Forwards runtime-permission results so Xamarin.Essentials permission requests can
            // complete.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnPause()
        {
            base.OnPause();
        }
        /// <summary>
        /// Adds this session's traffic, in megabytes, to the "usage" preference, which is stored as
        /// a string. For example, 5,242,880 bytes becomes 5120 after integer division, then 5.0 MB.
        /// Errors are ignored.
        /// </summary>
        protected void storeSessionUsageData(){
            try{
                if(_vpnHoodClient != null){
                    if (_vpnHoodClient.State != ClientState.None && _vpnHoodClient.State != ClientState.Disposed)
                    {
                        long totalData =  _vpnHoodClient.SessionTraffic.Received +  _vpnHoodClient.SessionTraffic.Sent;
                        double mb = totalData / (1024);
                        mb = mb / (1024);
                        double dataUsed = double.Parse(Preferences.Get("usage", "0"));
                        dataUsed = dataUsed + mb;
                        Preferences.Set("usage",dataUsed.ToString());
                    }
                }
            }catch(System.Exception e){}
        }
        /// <summary>
        /// Clearing the payload, setting the flag and cancelling the token first makes any running
        /// loop exit before the client and capture are torn down.
        /// </summary>
        protected override void OnDestroy()
        {
            connectionInfo.Clear();
            cancellationRequest = true;
            tokenSource.Cancel();
            if (IsConnectingOrConnected)
            	Disconnect();
            Device.OnRequestVpnPermission -= Device_OnRequestVpnPermission;
			try{
				if (packetCapture != null)
				{
				    packetCapture.StopCapture();
				    packetCapture?.Dispose();
				}
			}catch(Exception ex){}
			System.Diagnostics.Process.GetCurrentProcess().CloseMainWindow();

            base.OnDestroy();
        }
    }
}
