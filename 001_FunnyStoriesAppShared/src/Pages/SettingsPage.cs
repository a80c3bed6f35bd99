/*
 * Settings screen where the user picks the app language and turns image display on or off. Each
 * time the page appears it posts an encrypted request for the language list through its WebApi
 * client. The Completed handler fills the picker with the languages' Long names and preselects the
 * current language. Choosing a name stores the matching language in Globals.Settings, replaces
 * Globals.LangHelper and relabels the page. IsWorking mirrors the activity indicator and decides
 * whether the back button cancels pending requests or leaves the page.
 */
using System;
using System.Linq;
using FunnyStories.AppShared.Classes;
using FunnyStories.Shared.Dto;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FunnyStories.AppShared.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        private FunnyStories.Shared.Classes.WebApi webApi;
        /// <summary>
        /// Set only when a GetLanguages reply arrives; the picker handler reads it to map a chosen
        /// name back to a language.
        /// </summary>
        private FunnyStories.Shared.Dto.DtoLanguages dtoLanguages;
        public SettingsPage()
        {
            try
            {
                InitializeComponent();
                global::Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
                base.Appearing += new global::System.EventHandler(Page_Appearing);
                // The client is built from shared Globals values, and its Completed and Failed
                // events pass each reply to this page with the request URL as the event string.
                webApi = new global::FunnyStories.Shared.Classes.WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
                webApi.Completed += new global::System.EventHandler<string>(WebApi_Completed);
                webApi.Failed += new global::System.EventHandler<string>(WebApi_Failed);
                // InitLanguage(true) runs before InitLayout, so the picker title is set first and
                // can then be cleared on UWP.
                InitLanguage(true);
                InitLayout();
            }
            catch (global::System.Exception e)
            {
                FunnyStories.AppShared.Classes.Helper.SendError("SettingsPage:Constructor", e.Message, e.ToString());
            }
        }
        void InitLayout()
        {
            try
            {
                // On UWP the picker shows no title, its frame is transparent and the dropdown
                // arrow is hidden.
                if (global::Xamarin.Forms.Device.RuntimePlatform == "UWP")
                {
                    pickerLanguage.Title = null;
                    pickerLanguageFrame.BackgroundColor = global::Xamarin.Forms.Color.Transparent;
                    pickerLanguageFrame.OutlineColor = global::Xamarin.Forms.Color.Transparent;
                    imgDropDown.IsVisible = false;
                }

                ActivityIndicator.IsVisible = false;
                imgBackground.Source = global::FunnyStories.AppShared.Classes.ImageHelper.GetImage("background.png");
                imgBack.Source = global::FunnyStories.AppShared.Classes.ImageHelper.GetImage("back.png");
                imgBack.GestureRecognizers.Add(new global::Xamarin.Forms.TapGestureRecognizer
                {
                    Command = new global::Xamarin.Forms.Command(() => Navigation.PopAsync())
                });
                // For example, VersionName "1.2" with VersionCode 7 gives "1.2 (7)"; a negative
                // code leaves only the name.
                lblAppVersion.Text = string.Format("{0}", Globals.VersionName);
                if (Globals.VersionCode >= 0)
                {
                    lblAppVersion.Text += string.Format(" ({0})", Globals.VersionCode);
                }

                pickerLanguage.SelectedIndexChanged += new global::System.EventHandler(pickerLanguage_SelectedIndexChanged);
                imgDropDown.Source = global::FunnyStories.AppShared.Classes.ImageHelper.GetImage("dropdown.png");
                imgDropDown.GestureRecognizers.Add(new global::Xamarin.Forms.TapGestureRecognizer
                {
                    // Tapping the arrow image focuses the picker so its list opens.
                    Command = new global::Xamarin.Forms.Command(() => pickerLanguage.Focus())
                });
                swShowImages.IsToggled = Globals.Settings.ShowImages;
                // Each toggle writes straight into Globals.Settings.
                swShowImages.Toggled += (sender, e) =>
                {
                    Globals.Settings.ShowImages = swShowImages.IsToggled;
                };
            }
            catch (global::System.Exception x)
            {
                FunnyStories.AppShared.Classes.Helper.SendError("SettingsPage:InitLayout", x.Message, x.ToString());
            }
        }

        public void InitLanguage(bool first = false)
        {
            try
            {
                lblHeader.Text = Globals.LangHelper.Get(eLangString.HeaderSettings);
                lblLanguage.Text = Globals.LangHelper.Get(eLangString.ChooseLanguage);
                lblShowImages.Text = Globals.LangHelper.Get(eLangString.lblShowImages);
                // Only the first call sets the picker title; calls after a language change leave
                // it alone, so a title cleared on UWP stays cleared.
                if (first)
                    pickerLanguage.Title = Globals.LangHelper.Get(eLangString.ChooseLanguage);
            }
            catch (global::System.Exception e)
            {
                FunnyStories.AppShared.Classes.Helper.SendError("SettingsPage:InitLanguage", e.Message, e.ToString());
            }
        }
        public void pickerLanguage_SelectedIndexChanged(object sender, global::System.EventArgs e)
        {
            try
            {
                // Selection is matched back to a language by its Long name, since the picker only
                // holds those strings. If no name matches, the saved language stays.
                Globals.Settings.DtoLanguage = dtoLanguages.Languages.FirstOrDefault((x) => x.Long == (string)pickerLanguage.SelectedItem) ?? Globals.Settings.DtoLanguage;
                // The helper is rebuilt from the Short code of the chosen or kept language before
                // the labels are refreshed in the new language.
                Globals.LangHelper = new FunnyStories.AppShared.Classes.LanguagesHelper(Globals.Settings.DtoLanguage.Short);
                InitLanguage(false);
            }
            catch (global::System.Exception x)
            {
                FunnyStories.AppShared.Classes.Helper.SendError("SettingsPage:pickerLanguage_SelectedIndexChanged", x.Message, x.ToString());
            }
        }
        void Page_Appearing(object sender, global::System.EventArgs e)
        {
            try
            {
                var dto = new FunnyStories.Shared.Dto.DtoBase { Authentication = Globals.Auth };
                // This runs on every appearance, so the list is fetched again each time the page
                // shows; the result comes back through WebApi_Completed or WebApi_Failed.
                webApi.PostDataEncrypted<DtoLanguages>(FunnyStories.Shared.Classes.UrlFunnyStories.GetLanguages, dto);
            }
            catch (global::System.Exception x)
            {
                FunnyStories.AppShared.Classes.Helper.SendError("Page_Appearing", x.Message, x.ToString());
            }
        }

        bool IsWorking
        {
            get
            {
                return ActivityIndicator.IsRunning;
            }
            set
            {
                // The setter gives IsRunning and IsVisible the same value, while the getter reads
                // only IsRunning.
                ActivityIndicator.IsVisible = (ActivityIndicator.IsRunning = value);
            }
        }

        protected override bool OnBackButtonPressed()
        {
            try
            {
                base.OnBackButtonPressed();
                // While busy, a back press only stops the indicator and cancels running requests,
                // returning false; otherwise it pops the page and returns true.
                if (IsWorking)
                {
                    IsWorking = false;
                    if (webApi.IsRunning) webApi.CancelPendingRequests();
                    return false;
                }

                Navigation.PopAsync();
                return true;
            }
            catch (global::System.Exception e)
            {
                FunnyStories.AppShared.Classes.Helper.SendError("SettingsPage:OnBackButtonPressed", e.Message, e.ToString());
                return true;
            }
        }
        void WebApi_Completed(object sender, string e)
        {
            try
            {
                // Replies for any other URL skip this block and only reset IsWorking.
                if (e == FunnyStories.Shared.Classes.UrlFunnyStories.GetLanguages)
                {
                    dtoLanguages = (DtoLanguages)sender;
                    if ((dtoLanguages.Ok))
                    {
                        // Items are Long names in alphabetical order, so Long names "German" and
                        // "English" appear as "English", "German". The preselected item is the
                        // Long name whose Short code equals LangHelper.UseLanguage, or null when
                        // none matches.
                        pickerLanguage.ItemsSource = dtoLanguages.Languages.OrderBy((x) => x.Long).Select((x) => x.Long).ToList();
                        pickerLanguage.SelectedItem = dtoLanguages.Languages.FirstOrDefault((x) => x.Short == Globals.LangHelper.UseLanguage)?.Long;
                    }
                    else
                    {
                        DisplayAlert(Globals.LangHelper.Get(eLangString.FailedToGetLanguages), "", "OK");
                        // Returning here skips the IsWorking reset at the end of the method.
                        return;
                    }
                }
            }
            catch (global::System.Exception x)
            {
                FunnyStories.AppShared.Classes.Helper.SendError("SettingsPage:WebApi_Completed", x.Message, x.ToString());
            }
            IsWorking = false;
        }
        void WebApi_Failed(object sender, string e)
        {
            try
            {
                // A canceled request arrives with that message as sender and is ignored; this
                // early return also skips the IsWorking reset.
                if ((string)sender == "A task was canceled.") return;
                // CheckConnection failures are reported with a localized message. For other URLs,
                // the URL becomes the message and the sender text the details.
                if (e == FunnyStories.Shared.Classes.UrlFunnyStories.CheckConnection)
                    FunnyStories.AppShared.Classes.Helper.SendError("SettingsPage:WebApi_Failed", Globals.LangHelper.Get(eLangString.FailedCheckConnection), (string)sender);
                else
                    FunnyStories.AppShared.Classes.Helper.SendError("UserStoryPage:WebApi_Failed", e, (string)sender);
            }
            catch (global::System.Exception x)
            {
                FunnyStories.AppShared.Classes.Helper.SendError("SettingsPage:WebApi_Failed", x.Message, x.ToString());
            }
            IsWorking = false;
        }
    }
}
