/*
 * Each test connects through the ad path against rows whose quota, timeout or country is changed.
 * It then waits for the phone's alerts and screen, the servers' API log, and the preferences the
 * phone writes.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Xunit;
using static VPNAPP3.Tests.Data;

namespace VPNAPP3.Tests;

/// <summary>The connected session: the daily quota, the countdown and its extension, the country check.</summary>
public class SessionTests
{
    /// <summary>
    /// Waits for the express button so the page is ready, then watches the ad and waits for the
    /// connected status.
    /// </summary>
    static AppRun ConnectedThroughAd(JsonObject data, Dictionary<string, string> preferences = null)
    {
        var app = new AppRun(data, preferences);
        app.ScreenShows("btnAutoSelectServerExpress");
        app.Send("tap btnAutoSelectServerExpress");
        app.Send("tap btn_watch_Ad");
        app.ScreenShows(Connected);
        return app;
    }

    [Fact]
    public void Quota_ReachedWithinTheDay_AlertsAndDisconnects()
    {
        var row = Row("A");
        row["max_usage"] = "3";
        var data = Servers([row, Row("Backup", backup: "Y")]);
        // At one MiB a second from the VPN server, a max_usage of 3 is passed within seconds. The
        // stored usage must end at or above 3.
        data["traffic"] = 1048576;
        using var app = ConnectedThroughAd(data);

        app.PhonePrints("alert: دسترسی محدود | سهمیه ترافیک روزانه شما به اتمام رسیده است.  |  / ادامه");
        app.ScreenShows(Disconnected);
        Assert.True(double.Parse(app.Preference("usage", _ => true)) >= 3);
    }

    [Fact]
    public void Usage_FromMoreThan24HoursAgo_StartsTheDayAgain()
    {
        var yesterday = DateTime.UtcNow.AddHours(-25);
        // A first_use 25 hours back, with usage of 1000 (over the 500 quota), must be reset: usage
        // shown from 0, first_use rewritten within the last hour, and no quota alert.
        using var app = ConnectedThroughAd(Servers([Row("A"), Row("Backup", backup: "Y")]),
            new() { ["first_use"] = yesterday.ToString(CultureInfo.InvariantCulture), ["usage"] = "1000" });

        app.ScreenShows("lblTotalUsage: 0.", " - 500MB");
        Assert.True(DateTime.Parse(app.Preference("first_use", _ => true), CultureInfo.InvariantCulture) > yesterday.AddHours(24));
        Assert.DoesNotContain("alert: دسترسی محدود", app.PhoneOutput);
    }

    [Fact]
    public void Session_OffersExtensionAtEightyPercent_AndDisconnectsWhenItRunsOut()
    {
        var row = Row("A");
        // With a one-minute timeout, the extension offer is expected within 70 seconds. It is then
        // reported to the API, the phone vibrates five times, and the session ends within a
        // further 40 seconds.
        row["timeout"] = "1";
        using var app = ConnectedThroughAd(Servers([row, Row("Backup", backup: "Y")]));
        app.ScreenShows("lblConnectionSessionCountDown: 00 دقیقه");

        app.Screen(screen => screen.Contains("BtnExtendDuration:  تمدید برای مدت 1 دقیقه"), seconds: 70);
        app.ServersPrint("api: alert_session_limit_user Token=");
        app.PhonePrints("vibrate", times: 5);
        app.Screen(screen => screen.Contains(Disconnected), seconds: 40);
    }

    [Fact]
    public void Extension_WatchingAnAd_AddsTheRowTimeoutToTheTimeLeft()
    {
        var row = Row("A");
        row["timeout"] = "2";
        using var app = ConnectedThroughAd(Servers([row, Row("Backup", backup: "Y")]));
        app.ScreenShows("lblConnectionSessionCountDown: 01 دقیقه");

        app.Send("tap btnExtendSessionManually");
        app.ScreenShows("btn_15_minutes: بستن", "btn_watch_Ad: نمایش آگهی");
        app.Send("tap btn_watch_Ad");
        // Watching the ad dismisses the extension popup with the result Y before the countdown
        // grows.
        app.PhonePrints("popup closed: Y");
        app.ScreenShows("lblConnectionSessionCountDown: 02 دقیقه");
    }

    [Fact]
    public void Country_OutsideTheRowsAllowed_AlertsAndDisconnects_AfterRegisteringTheToken()
    {
        var data = Servers([Row("A"), Row("Backup", backup: "Y")]);
        data["countries"]["127.0.0.1"] = "US";
        using var app = ConnectedThroughAd(data);

        app.PhonePrints("alert: شما اجازه دسترسی ندارید");
        app.ScreenShows(Disconnected);
        app.ServersPrint("api: country Token=127.0.0.1");
        app.ServersPrint("api: add_user Token=" + app.Preference("nt", token => !string.IsNullOrEmpty(token)));
    }
}
