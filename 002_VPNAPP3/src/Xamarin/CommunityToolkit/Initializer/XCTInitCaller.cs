/*
 * Wraps Xamarin Community Toolkit initialization, XCT.Init, in an instance method.
 */
using Android.Content;
using Xamarin.CommunityToolkit.Helpers;
using AndroidApp = Android.App.Application;

namespace Xamarin.CommunityToolkit.Initializer
{
    internal sealed class XCTInitCaller
    {
        public void CallInit() => XCT.Init();
    }
}
