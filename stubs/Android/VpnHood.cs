// Stand-in for the VpnHood client and its Android device (not served). No tunnel is built: the
// client connects over TCP to the endpoint its access key names, says hello with its client id,
// takes the server's answer as its public address, and counts the bytes of that connection.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VpnHood.Client.Device;
using VpnHood.Common;

namespace VpnHood.Common
{
    public class Token
    {
        Token(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; }

        public int Port { get; }

        /// <summary>Reads "vh://" + base64 of {"endpoint": "host:port"}; a malformed key throws.</summary>
        public static Token FromAccessKey(string accessKey)
        {
            if (!accessKey.StartsWith("vh://"))
                throw new FormatException("An access key starts with vh://.");
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(accessKey.Substring(5)));
            var endpoint = JsonDocument.Parse(json).RootElement.GetProperty("endpoint").GetString();
            var colon = endpoint.LastIndexOf(':');
            return new Token(endpoint.Substring(0, colon), int.Parse(endpoint.Substring(colon + 1)));
        }
    }

    public class Traffic
    {
        public long Sent { get; internal set; }

        public long Received { get; internal set; }
    }
}

namespace VpnHood.Client
{
    public enum ClientState { None, Connecting, Connected, Disconnecting, Disposed }

    /// <summary>
    /// Holds no settings in this stub, and the client ignores the options it is given, unlike
    /// VpnHood's ClientOptions, which configure the client.
    /// </summary>
    public class ClientOptions
    {
    }

    public class VpnHoodClient : IAsyncDisposable
    {
        readonly IPacketCapture packetCapture;
        readonly Guid clientId;
        readonly Token token;
        readonly TcpClient tcp = new();

        public VpnHoodClient(IPacketCapture packetCapture, Guid clientId, Token token, ClientOptions options)
        {
            this.packetCapture = packetCapture;
            this.clientId = clientId;
            this.token = token;
        }

        public ClientState State { get; private set; }

        public event EventHandler StateChanged;

        public TimeSpan TcpTimeout { get; set; } = TimeSpan.FromSeconds(30);

        public IPAddress PublicAddress { get; private set; }

        public Traffic SessionTraffic { get; } = new();

        void SetState(ClientState state)
        {
            State = state;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>On failure the client is Disposed before the error is thrown.</summary>
        public async Task Connect()
        {
            SetState(ClientState.Connecting);
            NetworkStream stream;
            try
            {
                using var timeout = new CancellationTokenSource(TcpTimeout);
                await tcp.ConnectAsync(token.Host, token.Port, timeout.Token);
                stream = tcp.GetStream();
                var hello = Encoding.ASCII.GetBytes(clientId + "\n");
                await stream.WriteAsync(hello, timeout.Token);
                SessionTraffic.Sent += hello.Length;
                PublicAddress = IPAddress.Parse(await ReadLine(stream, timeout.Token));
            }
            catch
            {
                tcp.Dispose();
                SetState(ClientState.Disposed);
                throw;
            }
            SetState(ClientState.Connected);
            _ = Receive(stream);
        }

        async Task<string> ReadLine(Stream stream, CancellationToken cancellationToken)
        {
            var line = new StringBuilder();
            var one = new byte[1];
            while (true)
            {
                if (await stream.ReadAsync(one, cancellationToken) == 0)
                    throw new IOException("The server closed the connection.");
                SessionTraffic.Received++;
                if (one[0] == '\n')
                    return line.ToString();
                line.Append((char)one[0]);
            }
        }

        async Task Receive(Stream stream)
        {
            var buffer = new byte[65536];
            try
            {
                int read;
                while ((read = await stream.ReadAsync(buffer)) > 0)
                    SessionTraffic.Received += read;
            }
            catch (Exception)
            {
                // The connection was closed.
            }
        }

        public ValueTask DisposeAsync()
        {
            if (State != ClientState.Disposed)
            {
                SetState(ClientState.Disconnecting);
                tcp.Dispose();
                packetCapture.StopCapture();
                SetState(ClientState.Disposed);
            }
            return ValueTask.CompletedTask;
        }
    }
}

namespace VpnHood.Client.Device
{
    public interface IPacketCapture : IDisposable
    {
        string[] IncludeApps { get; set; }

        void StopCapture();
    }
}

namespace VpnHood.Client.Device.Android
{
    /// <summary>Asks for VPN permission the first time a capture is created.</summary>
    public class AndroidDevice
    {
        TaskCompletionSource<bool> permission;
        bool granted;

        public event EventHandler OnRequestVpnPermission;

        public async Task<IPacketCapture> CreatePacketCapture()
        {
            if (!granted)
            {
                permission = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                OnRequestVpnPermission?.Invoke(this, EventArgs.Empty);
                if (!await permission.Task)
                    throw new UnauthorizedAccessException("VPN permission was rejected.");
            }
            // Returns a capture that takes no packets, unlike VpnHood's Android device, which
            // captures the device's traffic through the VPN service.
            return new PacketCapture();
        }

        public void VpnPermissionGranted()
        {
            granted = true;
            permission?.TrySetResult(true);
        }

        public void VpnPermissionRejected() => permission?.TrySetResult(false);

        class PacketCapture : IPacketCapture
        {
            public string[] IncludeApps { get; set; }

            /// <summary>
            /// Does nothing in this stub, while VpnHood's packet capture stops taking the device's
            /// traffic.
            /// </summary>
            public void StopCapture()
            {
            }

            public void Dispose()
            {
            }
        }
    }
}
