/*
 * Holds process-wide static state for the shared app and starts the Xamarin.Forms application. The
 * platform host constructs App with screen metrics, which are copied into Globals before anything
 * else, and App registers itself in Globals.App. The constructor makes sure the lazily created
 * Settings holds a language, builds the language helper from it, then shows the main page inside a
 * navigation page. The lifecycle overrides track whether the app is in the foreground and forward
 * each change to optional handlers, reporting any exception through Helper.SendError instead of
 * rethrowing it.
 */
using System;
using FunnyStories.AppShared.Pages;
using Xamarin.Forms;
using FunnyStories.AppShared.Classes;
using System.Globalization;
using FunnyStories.Shared.Dto;

namespace FunnyStories.AppShared
{
    public class Globals
    {
        /// <summary>
        /// Null until the App constructor builds it from the saved or culture-derived language
        /// code.
        /// </summary>
        internal static LanguagesHelper LangHelper;

        internal static string BaseAddress = "http://webapi.games.example/FunnyStories/";

        public static string AdMobIdAndroid = "ca-app-pub-0000000000000000/0000000000";
        public static string AdMobIdUwp= "ca-app-pub-0000000000000000/0000000000";

        internal static DtoWebApiAuth Auth = new DtoWebApiAuth("App_Xamarin", "YOUR_WEBAPI_AUTH_PASSWORD");
        internal static string WebApiPassword = "YOUR_WEBAPI_PASSWORD";

        /// <summary>
        /// Only UWP phones divide image sizes by the density, so a density of 2 turns a 200-pixel
        /// width into 100. Every other device divides by 1. Before the App constructor runs, the
        /// density is still -1.
        /// </summary>
        public static double DivImgScreenDensity
        {
            get
            {
                return Device.RuntimePlatform == Device.UWP && Device.Idiom == TargetIdiom.Phone ? ScreenDensity : (double)1;
            }
        }

        /// <summary>
        /// Picks the ad id from the runtime platform: Android and UWP each get their own value.
        /// </summary>
        public static string DeviceOsAdMobId
        {
            get
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    return AdMobIdAndroid;
                }

                if (Device.RuntimePlatform == Device.UWP)
                {
                    return AdMobIdUwp;
                }

                return Device.RuntimePlatform != Device.iOS ? AdMobIdAndroid : AdMobIdAndroid;
            }
        }


        internal static byte[] Salt = new byte[32];




        /// <summary>
        /// Created on first read. If it is set to null, the next read creates a fresh instance.
        /// </summary>
        public static FunnyStories.AppShared.Classes.Settings Settings
        {
            get
            {
                if (m_Settings == null)
                {
                    m_Settings = new FunnyStories.AppShared.Classes.Settings();
                }

                return m_Settings;
            }
            set
            {
                m_Settings = value;
            }
        }
        static FunnyStories.AppShared.Classes.Settings m_Settings = null;



        /// <summary>
        /// These stay at -1 until the App constructor copies in the values from the platform host.
        /// </summary>
        internal static int ScreenWidth = -1;
        internal static int ScreenHeight = -1;
        internal static double ScreenDensity = -1;
        internal static bool IsOrientationPortrait = true;
        public static App App = null;
        internal static Classes.ImageHelper ImageHelper = null; 
        public static string OsVersion = "";
        public static NamedSize FontSizeStory = NamedSize.Small;
        public static string VersionName = "";
        public static int VersionCode = 0;
        public static DateTime LastTimerTriggeredNotify = DateTime.MinValue;
    }

    public class App : Application
    {
        /// <summary>
        /// These are public delegate fields, not events, so they stay null when nobody subscribes.
        /// That is why each override checks for null before invoking.
        /// </summary>
        public EventHandler OnStartEvent;
        public EventHandler OnResumeEvent;
        public EventHandler OnSleepEvent;
        
        public EventHandler<RefreshRequestEventArgs> OnRefreshRequestEvent;

        /// <summary>
        /// True from OnStart or OnResume until OnSleep.
        /// </summary>
        private bool IsAlive;
       
        public App(int screenWidth, int screenHeight, double screenDensity)
        {
            try
            {
                Globals.ScreenWidth = screenWidth;
                Globals.ScreenHeight = screenHeight;
                Globals.ScreenDensity = screenDensity;
                Globals.App = this;


                // A saved language is kept. Otherwise the language gets Id -1 and the current
                // culture's two-letter code, for example "de".
                if (Globals.Settings.DtoLanguage == null)
                {
                    Globals.Settings.DtoLanguage = new DtoLanguage { Id = -1, Short = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower() };
                }

                Globals.LangHelper = new LanguagesHelper(Globals.Settings.DtoLanguage.Short);

                
                // The navigation page must be MainPage first, because the push below goes through
                // its Navigation. PushAsync is not awaited, so the constructor returns before the
                // push finishes.
                MainPage = new NavigationPage { BarBackgroundColor = Color.Blue, BarTextColor = Color.White };
               
                MainPage.Navigation.PushAsync(new MainPage());
            }
            catch (Exception e)
            {
                // The failure is reported and swallowed, so the app may start without a usable
                // MainPage.
                FunnyStories.AppShared.Classes.Helper.SendError("App:Constructor", e.Message, e.ToString());
            }
        }

        protected override void OnStart()
        {
            try
            {
                IsAlive = true;

                if (OnStartEvent != null)
                {
                    OnStartEvent(this, new EventArgs());
                }
            }
            catch (Exception e)
            {
               FunnyStories.AppShared.Classes.Helper.SendError("App:OnStart", e.Message, e.ToString());
            }
        }

        protected override void OnSleep()
        {
            try
            {
                IsAlive = false;

                if (OnSleepEvent != null)
                {
                    OnSleepEvent(this, new EventArgs());
                }
            }
            catch (Exception e)
            {
                FunnyStories.AppShared.Classes.Helper.SendError("App:OnSleep", e.Message, e.ToString());
            }
        }

        protected override void OnResume()
        {
            try
            {
                IsAlive = true;

                if (OnResumeEvent != null)
                {
                    OnResumeEvent(this, new EventArgs());
                }
            }
            catch (Exception e)
            {
                FunnyStories.AppShared.Classes.Helper.SendError("App:OnResume", e.Message, e.ToString());
            }
        }
    }

    /// <summary>
    /// Carries a text message to subscribers of OnRefreshRequestEvent.
    /// </summary>
    public class RefreshRequestEventArgs : EventArgs
    {
        public string Message { get; set; } 
    } 
}
