// Stand-in for Plugin.FirebasePushNotification (not served): the shared part the app calls. The
// Android part (FirebasePushNotificationManager), which obtains the token and delivers messages,
// is in stubs/Android.
using System;
using System.Collections.Generic;

namespace Plugin.FirebasePushNotification
{
    public class CrossFirebasePushNotification
    {
        public static CrossFirebasePushNotification Current { get; } = new CrossFirebasePushNotification();

        public string Token { get; internal set; }

        public event EventHandler<FirebasePushNotificationTokenEventArgs> OnTokenRefresh;
        public event EventHandler<FirebasePushNotificationResponseEventArgs> OnNotificationOpened;
        public event EventHandler<FirebasePushNotificationDataEventArgs> OnNotificationReceived;

        /// <summary>
        /// Only prints the topic in this stub; the real plugin subscribes the device to that
        /// Firebase topic so messages sent to it arrive.
        /// </summary>
        public void Subscribe(string topic) => Console.WriteLine("push: subscribed to " + topic);

        internal void RefreshToken() => OnTokenRefresh?.Invoke(this, new FirebasePushNotificationTokenEventArgs(Token));

        internal void Opened(IDictionary<string, object> data) => OnNotificationOpened?.Invoke(this, new FirebasePushNotificationResponseEventArgs(data));

        internal void Received(IDictionary<string, object> data) => OnNotificationReceived?.Invoke(this, new FirebasePushNotificationDataEventArgs(data));
    }

    public class FirebasePushNotificationTokenEventArgs : EventArgs
    {
        public FirebasePushNotificationTokenEventArgs(string token) => Token = token;

        public string Token { get; }
    }

    public class FirebasePushNotificationDataEventArgs : EventArgs
    {
        public FirebasePushNotificationDataEventArgs(IDictionary<string, object> data) => Data = data;

        public IDictionary<string, object> Data { get; }
    }

    public class FirebasePushNotificationResponseEventArgs : EventArgs
    {
        public FirebasePushNotificationResponseEventArgs(IDictionary<string, object> data) => Data = data;

        public IDictionary<string, object> Data { get; }
    }
}
