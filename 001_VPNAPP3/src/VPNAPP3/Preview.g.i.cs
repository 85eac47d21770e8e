#pragma warning disable 1591

namespace VPNAPP3 {
    
    
    [global::Xamarin.Forms.Xaml.XamlFilePathAttribute("App.xaml")]
    public class App : global::Xamarin.Forms.Application {
        
        public App() {
            this.InitializeComponent();
            MarcTron.Plugin.CrossMTAdmob.Current.ComplyWithFamilyPolicies = true;
            base.MainPage = new MainPage();
        }
        private void Current_OnNotificationReceived(object source, Plugin.FirebasePushNotification.FirebasePushNotificationDataEventArgs e)
            
        {
        }
        
        private void Current_OnNotificationOpened(object source, Plugin.FirebasePushNotification.FirebasePushNotificationResponseEventArgs e)
            
        {
        }
        
        private void Current_OnTokenRefresh(object source, Plugin.FirebasePushNotification.FirebasePushNotificationTokenEventArgs e)
            
        {
            Xamarin.Essentials.Preferences.Set("fcm", e.Token);
        }
        
        protected override void OnStart() {
        }
        
        protected override void OnSleep() {
        }
        
        protected override void OnResume() {
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private void InitializeComponent() {
            if (global::Xamarin.Forms.Internals.ResourceLoader.IsEnabled) {
                if (global::Xamarin.Forms.Internals.ResourceLoader.CanProvideContentFor(new global::Xamarin.Forms.Internals.ResourceLoader.ResourceLoadingQuery {AssemblyName = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(App)).Assembly.GetName(), ResourcePath = "App.xaml", Instance = this})) {
                    this.__InitComponentRuntime();  return;
                }
            }
            if (global::Xamarin.Forms.Xaml.Internals.XamlLoader.XamlFileProvider != null && global::Xamarin.Forms.Xaml.Internals.XamlLoader.XamlFileProvider(this
#line 2 "App.xaml"
.GetType()
#line default
) != null) {
                this.__InitComponentRuntime(); return;
            }
            App __rr;
#line 2 "App.xaml"
            global::Xamarin.Forms.Xaml.Diagnostics.VisualDiagnostics.RegisterSourceInfo(__rr = this
#line default
, new global::System.Uri("App.xaml;assembly=" + "VPNAPP3", global::System.UriKind.Relative), 2, 2);
            global::Xamarin.Forms.Internals.INameScope __nameScope = global::Xamarin.Forms.Internals.NameScope.GetNameScope(__rr);
            if (__nameScope == null)
                __nameScope = new global::Xamarin.Forms.Internals.NameScope();
            global::Xamarin.Forms.Internals.NameScope.SetNameScope(__rr, __nameScope);

        }
        private void __InitComponentRuntime() {
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(App));
        }
    }
}
