/*
 * Each test builds a full app run from rows of server data and checks what the screen shows or
 * what is printed. The tests cover the order of the server list, the next fetch from the chosen
 * row's address, the update prompt, and the retry alert when no mirror answers.
 */
using Xunit;
using static VPNAPP3.Tests.Data;

namespace VPNAPP3.Tests;

/// <summary>The start: the waiting screen, then the server list from the mirror.</summary>
public class StartTests
{
    [Fact]
    public void Start_ShowsTheScheduledRowFirst_ThenTheBackups_ThenTheRest()
    {
        // Two hours ahead keeps the window off the current time, so the windowless Now row is the
        // one that holds now.
        var later = DateTime.UtcNow.AddHours(2).ToString("HH:mm");
        var data = Servers([Row("Later", start: later, end: later), Row("Now"), Row("Backup", backup: "Y"), Row("Rest", start: later, end: later)]);
        // Points the Now row's servers at the test mirror's /next path, so the GET checked at the
        // end proves the next list comes from the selected row.
        data["rows"][1]["servers"] = $"http://127.0.0.1:{data["port"]}/next";
        using var app = new AppRun(data);

        app.ScreenShows("liname: Now, Backup, Later, Rest (selected: Now)", "btnAutoSelectServer: اتصال آنالوگ");

        // sv now holds the chosen row's servers: the next list is fetched from there.
        app.Send("tap btnAutoSelectServer");
        app.Send("tap btn_15_minutes");
        app.ServersPrint("mirror: GET /next");
    }

    [Fact]
    public void Start_WithNoWindowHoldingNow_PutsTheNearestWindowFirst()
    {
        // Two windows later today (in the day's last hour, two earlier ones).
        var now = DateTime.UtcNow;
        // In the day's last hour the minutes are subtracted so times stay within today; at 23:30,
        // At(20) gives 23:10.
        string At(int minutes) => now.AddMinutes(now.Hour < 23 ? minutes : -minutes).ToString("HH:mm");
        using var app = new AppRun(Servers([Row("Far", start: At(40), end: At(40)), Row("Near", start: At(20), end: At(20)), Row("Backup", backup: "Y")]));

        app.ScreenShows("liname: Near, Backup, Far");
    }

    [Fact]
    public void Start_WithAnotherAppVersion_AsksForAnUpdate()
    {
        var row = Row("Old");
        row["app_version"] = "0.9";
        using var app = new AppRun(Servers([row, Row("Backup", backup: "Y")]));

        app.PhonePrints("alert: برنامه نیاز به به روز رسانی دارد | این نسخه از اپلیکیشن  منسوخ شده است. لطفا اپلیکیشن را به به روز کنید |  / بستن برنامه");
    }

    [Fact]
    public void Start_WithNoMirrorAnswering_KeepsWaiting_AndOffersARetry()
    {
        using var app = new AppRun(Servers([Row("A"), Row("Backup", backup: "Y")]), mirrorGone: true);
        const string failed = "alert: اتصال ناموفق بود | متأسفیم، نتوانستیم به سرور متصل شویم | دوباره امتحان کنید / بستن برنامه";

        app.PhonePrints(failed);
        app.ScreenShows("lblConfiguringServers", "lblNumberOfAttempts: 1/1");
        app.Send("alert yes");
        // Answering yes retries, and with the mirror still gone the same alert appears a second
        // time.
        app.PhonePrints(failed, times: 2);
    }
}
