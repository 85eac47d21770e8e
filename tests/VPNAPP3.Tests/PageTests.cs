/*
 * Each test starts the app against two reachable rows and waits for the server list before acting.
 * Push commands simulate a message arriving or a notification being tapped, given as
 * title|body|key. Screen sizes come through the display setting the phone reads at start.
 */
using Xunit;
using static VPNAPP3.Tests.Data;

namespace VPNAPP3.Tests;

/// <summary>Push notifications, links, the check-connection page, the back button and screen sizes.</summary>
public class PageTests
{
    static AppRun Started(string display = null)
    {
        var app = new AppRun(Servers([Row("A"), Row("Backup", backup: "Y")]), display: display);
        app.ScreenShows("liname: A, Backup");
        return app;
    }

    [Fact]
    public void Push_ShowsMessages_AndATappedNotificationOnlyUntilAnswered()
    {
        using var app = Started();
        app.PhonePrints("push: channel FirebasePushNotificationChannel (General, Max)");
        app.PhonePrints("push: subscribed to all");
        // The phone stores its push token under nt once it has one.
        app.Preference("nt", token => !string.IsNullOrEmpty(token));

        app.Send("push Hello|World|k1");
        app.PhonePrints("alert: Hello | World |  / ادامه");
        app.Send("alert no");
        app.Send("open-push Note|Read me|k2");
        app.PhonePrints("alert: Note | Read me |  / ادامه");
        app.Send("alert no");
        // After a tapped notification is answered, its key is stored under msgId.
        app.Preference("msgId", id => id == "k2");

        // Opening k2 again must not alert a second time, which the single Note line checked at the
        // end proves. A tapped notification without a key still alerts.
        app.Send("open-push Note|Read me|k2");
        app.Send("open-push Plain|No token|");
        app.PhonePrints("alert: Plain | No token |  / ادامه");
        app.Send("alert no");
        app.Send("push |No title|k3");
        app.Send("push Last|One|k4");
        // Waiting for the last alert ensures every earlier push has been handled. A message with
        // an empty title never produces an alert.
        var printed = app.PhonePrints("alert: Last | One");
        Assert.Single(printed.Split('\n'), line => line.StartsWith("alert: Note"));
        Assert.DoesNotContain("No title", printed);
    }

    [Fact]
    public void Links_OpenTheirPages()
    {
        using var app = Started();

        foreach (var link in new[] { "lnkPrivacy", "lnkTwitter", "lnkTelegram", "lnkIG", "vpnURL" })
            app.Send("tap " + link);
        app.PhonePrints("open: https://privacy.example/privacy-policy/\nopen: https://twitter.com/exampleapp\nopen: https://t.me/exampleapp\n" +
            "open: https://www.instagram.com/exampleapp/\nopen: https://vpn-help.example/info");
    }

    [Fact]
    public void CheckConnection_ShowsTheTestPage()
    {
        using var app = Started();

        app.Send("tap btnCheckConnection");
        app.ScreenShows("webViewCheck: https://ipv6test.google.com/");
    }

    [Fact]
    public void BackButton_IsKeptByThePage()
    {
        using var app = Started();

        app.Send("back");
        app.Send("tap lnkPrivacy");
        // The phone prints "finished:" when it ends. Its absence after back, with the tap still
        // answered, shows that back does not close the page.
        Assert.DoesNotContain("finished:", app.PhonePrints("open: https://privacy.example/privacy-policy/"));
    }

    /// <summary>
    /// Sizes are in pixels at the given density. The heights in units are 3200/3, about 1067 (no
    /// scaling); 1280/2 = 640 (the button only); and 1080/2 = 540 (the link as well). The trailing
    /// newline asserts that no scale suffix follows.
    /// </summary>
    [Theory]
    [InlineData("1440x3200@3", "btnAutoSelectServer: اتصال آنالوگ\n", "lnkPrivacy: حریم خصوصی\n")]
    [InlineData("720x1280@2", "btnAutoSelectServer: اتصال آنالوگ (scale 0.83)", "lnkPrivacy: حریم خصوصی\n")]
    [InlineData("720x1080@2", "btnAutoSelectServer: اتصال آنالوگ (scale 0.7)", "lnkPrivacy: حریم خصوصی (scale 0.8)")]
    public void ScreenSize_ScalesTheViewsBelow780And600Units(string display, string button, string link)
    {
        using var app = Started(display);

        app.ScreenShows(button, link);
    }
}
