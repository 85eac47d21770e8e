// The example: does the phone's part. It boots the app on the stand-in phone (stubs/Android) as
// Android does, then reads the user's commands, one a line, from standard input until "quit":
// screen, tap NAME, pick NAME N, alert yes|no, wait S, push T|M|K, open-push T|M|K, back, quit.
using System.Globalization;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Plugin.FirebasePushNotification;
using VPNAPP3.Droid;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Application = Android.App.Application;

var main = Looper.MainLooper;
// The entry activity is the first type in the app assembly whose Activity attribute sets
// MainLauncher; open-push starts this type again.
var launcher = typeof(MainApplication).Assembly.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
main.Send(_ =>
{
    var application = new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
    // OnCreate runs before StartActivity so the app is set up before its first activity exists;
    // both run inside one Send, so that activity is created and resumed before the first input
    // line is read.
    application.OnCreate();
    application.StartActivity(new Intent(application, launcher));
}, null);

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    // Splitting at the first space only keeps later spaces in the argument: "push Hi there|Body"
    // gives command push and argument "Hi there|Body".
    var words = line.Trim().Split(' ', 2);
    var argument = words.Length > 1 ? words[1] : "";
    // wait sleeps this input thread, not the main one, so timers, animations and posted work keep
    // running; "wait 1.5" sleeps one and a half seconds whatever the machine's culture.
    if (words[0] == "wait")
        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(argument, CultureInfo.InvariantCulture)));
    else if (words[0] != "")
        main.Send(_ => Command(words[0], argument), null);
}
// The main thread is a background thread, so the process can end once this Send returns; finishing
// here runs each activity's OnPause and OnDestroy first.
main.Send(_ => Activity.Running.LastOrDefault()?.FinishAffinity(), null);

void Command(string command, string argument)
{
    switch (command)
    {
        case "screen":
            // Each visible named view of the front popup or page becomes one line, and an empty
            // line closes the listing.
            Console.Write(string.Concat(Named(Front()).Where(n => Visible(n.View)).Select(n => Describe(n.Name, n.View) + "\n")) + "\n");
            break;
        case "tap":
            var view = Find(argument);
            // Visible checks the view and all its parents; a visible, enabled view that is neither
            // kind of button is passed over without a message.
            if (view == null || !Visible(view) || !view.IsEnabled)
                Console.WriteLine($"tap: {argument} is not there to tap");
            else if (view is Button button)
                button.SendClicked();
            else if (view is ImageButton imageButton)
                imageButton.SendClicked();
            break;
        case "pick":
            var pick = argument.Split(' ');
            if (Find(pick[0]) is Picker picker)
                picker.SelectedIndex = int.Parse(pick[1]);
            else
                Console.WriteLine($"pick: {pick[0]} is not a picker");
            break;
        case "alert":
            // AnswerAlert returns false when no alert is waiting, or when yes is given for an
            // alert that has no accept button.
            if (!FormsAppCompatActivity.AnswerAlert(argument == "yes"))
                Console.WriteLine("alert: no alert to answer " + argument);
            break;
        case "push":
            FirebasePushNotificationManager.Deliver(Notification(argument));
            break;
        case "open-push":
            // Imitates the user tapping a notification: the launcher activity is started with the
            // notification's parts as string extras.
            var intent = new Intent(Application.Context, launcher);
            foreach (var pair in Notification(argument))
                intent.PutExtra(pair.Key, (string)pair.Value);
            Application.Context.StartActivity(intent);
            break;
        case "back":
            Activity.Running.Last().OnBackPressed();
            break;
        default:
            Console.WriteLine("unknown command: " + command);
            break;
    }
}

// The popup open over the page, else the page.
Element Front() => (Element)Popup.Open.LastOrDefault() ?? Xamarin.Forms.Application.Current.MainPage;

// The views a page or popup names (x:Name), in the order its XAML gives them.
IEnumerable<(string Name, View View)> Named(Element root) => root.GetType()
    .GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
    .Where(f => typeof(View).IsAssignableFrom(f.FieldType))
    .Select(f => (f.Name, (View)f.GetValue(root)));

// The front popup's names are tried before the main page's; with no match the default tuple gives
// a null view.
View Find(string name) => Named(Front()).Concat(Named(Xamarin.Forms.Application.Current.MainPage)).FirstOrDefault(n => n.Name == name).View;

bool Visible(Element element)
{
    // A hidden ancestor hides everything below it, so the walk stops at the first VisualElement
    // whose IsVisible is false.
    for (; element != null; element = element.Parent)
        if (element is VisualElement visual && !visual.IsVisible)
            return false;
    return true;
}

string Describe(string name, View view)
{
    var text = view switch
    {
        Label label => label.Text,
        Button button => button.Text,
        Picker picker => string.Join(", ", picker.Items) + " (selected: " + picker.SelectedItem + ")",
        ProgressBar bar => bar.Progress.ToString("0.##", CultureInfo.InvariantCulture),
        WebView web => (web.Source as UrlWebViewSource)?.Url,
        _ => null,
    };
    // A label named Status reading Connected at scale 1.2 gives "Status: Connected (scale 1.2)";
    // scale 1 adds nothing.
    return name + (text == null ? "" : ": " + text) + (view.Scale == 1 ? "" : $" (scale {view.Scale.ToString(CultureInfo.InvariantCulture)})");
}

// "TITLE|MESSAGE|MSGTKN": an empty part is left out of the data.
Dictionary<string, object> Notification(string argument) => new[] { "title", "message", "msgtkn" }
    .Zip(argument.Split('|'))
    .Where(pair => pair.Second != "")
    .ToDictionary(pair => pair.First, pair => (object)pair.Second);
