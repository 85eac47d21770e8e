// Stand-in for Xamarin.CommunityToolkit (not served): the popup the app shows over its page,
// with only the members the app calls. Opening and closing a popup is printed.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    public class Popup : ContentView
    {
        static readonly List<Popup> open = new List<Popup>();
        internal readonly TaskCompletionSource<object> result = new TaskCompletionSource<object>();

        /// <summary>The popups now open over the page, the newest last.</summary>
        public static IReadOnlyList<Popup> Open => open;

        public Size Size { get; set; }

        public bool IsLightDismissEnabled { get; set; } = true;

        public event EventHandler<PopupDismissedEventArgs> Dismissed;

        internal void Show()
        {
            open.Add(this);
            Console.WriteLine("popup opened: " + GetType().Name);
        }

        public void Dismiss(object result)
        {
            if (!open.Remove(this))
                return;
            Console.WriteLine("popup closed: " + result);
            Dismissed?.Invoke(this, new PopupDismissedEventArgs(result));
            this.result.TrySetResult(result);
        }
    }

    public class PopupDismissedEventArgs : EventArgs
    {
        public PopupDismissedEventArgs(object result) => Result = result;

        public object Result { get; }
    }
}

namespace Xamarin.CommunityToolkit.Extensions
{
    public static class NavigationExtensions
    {
        /// <summary>Opens the popup over the page; completes with the result it is dismissed with.</summary>
        public static Task<object> ShowPopupAsync(this INavigation navigation, Popup popup)
        {
            popup.Show();
            return popup.result.Task;
        }
    }
}

namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        public static void Init()
        {
        }
    }
}
