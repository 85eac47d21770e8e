/*
 * Each test writes server rows, starts the app, waits for the list to show them, then taps buttons
 * on the phone. It checks the screen and the servers' log, where every connection attempt appears
 * as a hello line naming the endpoint that received it.
 */
using Xunit;
using static VPNAPP3.Tests.Data;

namespace VPNAPP3.Tests;

/// <summary>Connecting through MainActivity's VPN client to the servers stand-in, and disconnecting.</summary>
public class ConnectTests
{
    [Fact]
    public void Trial_SkipsTheDownServer_ConnectsTheNext_ThenDisconnects()
    {
        // Rows go in the order Down, Backup, Rest, and only Down has no listener. A hello at
        // Backup and none at Rest shows that the phone moved past the failed row to the next one
        // and stopped there.
        var data = Servers([Row("Down"), Row("Backup", backup: "Y"), Row("Rest")], "Down");
        using var app = new AppRun(data);
        app.ScreenShows("liname: Down, Backup, Rest");

        app.Send("tap btnAutoSelectServer");
        app.Send("tap btn_15_minutes");
        app.ScreenShows(Connected, "lblConnectionSessionCountDown: 09 دقیقه", "btnServerListDisconnect: خروج از شبکه");
        Assert.Contains($"vpn {Endpoint(data["rows"][1])}: hello", app.ServersOutput);
        Assert.DoesNotContain($"vpn {Endpoint(data["rows"][2])}: hello", app.ServersOutput);

        app.Send("tap btnServerListDisconnect");
        var screen = app.ScreenShows(Disconnected, "btnAutoSelectServer: اتصال آنالوگ", "btnAutoSelectServerExpress: اتصال اکسپرس");
        Assert.DoesNotContain("btnServerListDisconnect", screen);
        // The VPN server prints "left" when writing to the client fails, so this confirms the
        // tunnel was actually closed.
        app.ServersPrint($"vpn {Endpoint(data["rows"][1])}: 127.0.0.1 left");
    }

    [Fact]
    public void Ad_ConnectsForTheRowTimeout_AndClosingThePopupConnectsNothing()
    {
        var data = Servers([Row("A"), Row("Backup", backup: "Y")]);
        using var app = new AppRun(data);
        app.ScreenShows("liname: A, Backup");

        app.Send("tap btnAutoSelectServerExpress");
        app.Send("tap btn_close_popup");
        // A popup dismissed with no result prints nothing after the colon, and the newline here
        // pins that down.
        app.PhonePrints("popup closed: \n");
        app.Send("tap btnAutoSelectServerExpress");
        app.Send("tap btn_watch_Ad");
        app.PhonePrints("ad: rewarded interstitial shown");
        // The row timeout of 30 minutes shows as 29 once the countdown starts. A single hello line
        // overall proves that closing the popup tried no server.
        app.ScreenShows(Connected, "lblConnectionSessionCountDown: 29 دقیقه");
        Assert.Single(app.ServersOutput.Split('\n'), line => line.Contains(": hello "));
    }

    [Fact]
    public void PickedServer_OnlyItsKeyIsTried_AndNoneWithoutAPick()
    {
        var data = Servers([Row("A"), Row("Backup", backup: "Y"), Row("C")]);
        using var app = new AppRun(data);
        app.ScreenShows("liname: A, Backup, C");

        // An index of -1 picks nothing, so the first test tap must try no server. Only C, at index
        // 2, may log a hello.
        app.Send("pick liname -1");
        app.Send("tap btnServerListTesting");
        app.Send("pick liname 2");
        app.Send("tap btnServerListTesting");
        app.ServersPrint($"vpn {Endpoint(data["rows"][2])}: hello");
        Assert.Single(app.ServersOutput.Split('\n'), line => line.Contains(": hello "));
    }

    [Fact]
    public void EveryServerDown_AlertsAfterTheLast_AndAnsweringDisconnects()
    {
        using var app = new AppRun(Servers([Row("A"), Row("Backup", backup: "Y")], "A", "Backup"));
        app.ScreenShows("liname: A, Backup");

        app.Send("tap btnAutoSelectServer");
        app.Send("tap btn_15_minutes");
        // The disconnect button is still on screen while the alert waits; only answering the alert
        // disconnects.
        app.PhonePrints("alert: اتصال ناموفق بود | متأسفیم، نتوانستیم به سرور متصل شویم |  / ادامه");
        app.ScreenShows("btnServerListDisconnect");
        app.Send("alert no");
        var screen = app.ScreenShows(Disconnected, "btnAutoSelectServer: اتصال آنالوگ");
        Assert.DoesNotContain("btnServerListDisconnect", screen);
    }
}
