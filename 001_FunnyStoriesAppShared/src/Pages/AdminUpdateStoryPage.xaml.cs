/*
 * Lets an admin edit an existing story's text, language and category, and on success writes the
 * new text to a label on the calling page. The constructor wires the WebApi events and fills the
 * editor. Each time the page appears it requests languages. That reply fills the language picker
 * and requests categories for the story's language, and the categories reply fills the category
 * picker. The update button validates the inputs and posts an update. WebApi_Completed tells the
 * three replies apart by the URL string it receives. IsWorking drives the activity indicator
 * around the update request.
 */
using FunnyStories.AppShared.Classes;
using FunnyStories.Shared.Classes;
using FunnyStories.Shared.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FunnyStories.AppShared.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AdminUpdateStoryPage : ContentPage
    {
        /// <summary>
        /// The story being edited; its Language, Category and Text are overwritten only after the
        /// server confirms the update.
        /// </summary>
        private DtoStory m_Story;
        /// <summary>
        /// Label on the calling page that receives the cleaned story text after a successful
        /// update.
        /// </summary>
        private Label m_Label;
        private WebApi webApi;
        private DtoLanguages dtoLanguages;
        /// <summary>
        /// The pickers hold only display strings, so these full DTO lists from the last successful
        /// replies map a selected string back to its DTO; both stay null until their first reply
        /// arrives.
        /// </summary>
        private List<DtoCategory> Categories;
        private List<DtoLanguage> Languages;

        /// <summary>
        /// Any exception here is reported through Helper.SendError instead of being thrown, so the
        /// page can still open in a partly set up state.
        /// </summary>
        public AdminUpdateStoryPage(Label label, DtoStory story)
        {
            try
            {
                InitializeComponent();
                m_Story = story;
                m_Label = label;
                NavigationPage.SetHasNavigationBar(this, false);
                this.Appearing += Page_Appearing;
                // The Completed and Failed handlers are attached before any request is posted; the
                // first request is sent from Page_Appearing.
                webApi = new WebApi(Globals.BaseAddress, Globals.WebApiPassword, Globals.Salt, Globals.Auth);
                webApi.Completed += WebApi_Completed;
                webApi.Failed += WebApi_Failed;
                // InitLanguage runs before InitLayout, so on UWP the localized picker titles it
                // sets are then cleared to null by InitLayout.
                InitLanguage();
                InitLayout();
                // The editor starts with the same normalization that btnUpdateStory_Clicked
                // applies before sending, so an unchanged story is sent back unchanged.
                editorStory.Text = CleanText(story.Text);
            }
            catch (Exception ex)
            {
                Helper.SendError("AdminUpdateStoryPage:Constructor", ex.Message, ex.ToString());
            }
        }

        private void InitLayout()
        {
            try
            {
                // On UWP the picker titles are removed, the frames are made transparent and the
                // dropdown images are hidden.
                if (Device.RuntimePlatform == "UWP")
                {
                    pickerLanguage.Title = null;
                    pickerLanguageFrame.BackgroundColor = Color.Transparent;
                    pickerLanguageFrame.OutlineColor = Color.Transparent;
                    imgDropDownLanguage.IsVisible = false;

                    pickerCategory.Title = null;
                    pickerCategoryFrame.BackgroundColor = Color.Transparent;
                    pickerCategoryFrame.OutlineColor = Color.Transparent;
                    imgDropDownCategory.IsVisible = false;
                }
                ActivityIndicator.IsVisible = false;
                imgBackground.Source = ImageHelper.GetImage("background.png");
                imgBack.Source = ImageHelper.GetImage("back.png");
                imgBack.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { Navigation.PopAsync(); }) });

                // This handler also fires when WebApi_Completed sets SelectedItem in code, not
                // only when the user picks a language.
                pickerLanguage.SelectedIndexChanged += pickerLanguage_SelectedIndexChanged;

                imgDropDownLanguage.Source = ImageHelper.GetImage("dropdown.png");
                // Tapping the dropdown image focuses the picker, which opens its list.
                imgDropDownLanguage.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { pickerLanguage.Focus(); }) });

                imgDropDownCategory.Source = ImageHelper.GetImage("dropdown.png");
                imgDropDownCategory.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { pickerCategory.Focus(); }) });
            }
            catch (Exception ex)
            {
                Helper.SendError("AdminUpdateStoryPage:InitLayout", ex.Message, ex.ToString());
            }
        }

        public void InitLanguage()
        {
            try
            {
                lblHeader.Text = Globals.LangHelper.Get(eLangString.HeaderUpdateStory);
                lblLanguage.Text = Globals.LangHelper.Get(eLangString.ChooseLanguage);
                pickerLanguage.Title = Globals.LangHelper.Get(eLangString.ChooseLanguage);
                lblCategory.Text = Globals.LangHelper.Get(eLangString.ChooseCatgory);
                pickerCategory.Title = Globals.LangHelper.Get(eLangString.ChooseCatgory);
                lblFunnyStory.Text = Globals.LangHelper.Get(eLangString.FunnyStory);
                btnUpdateStory.Text = Globals.LangHelper.Get(eLangString.btnUpdateStory);
            }
            catch (Exception ex)
            {
                Helper.SendError("AdminUpdateStoryPage:InitLanguage", ex.Message, ex.ToString());
            }
        }
        /// <summary>
        /// Each Replace makes one left-to-right pass, so the two space passes shrink runs of up to
        /// four spaces to one: "a    b" becomes "a  b", then "a b"; a run of five ends as two
        /// spaces. Spaces before !, ?, . and line breaks are removed, then the ends are trimmed.
        /// </summary>
        private string CleanText(string text)
        {
            return text
                .Replace("  ", " ")
                .Replace("  ", " ")
                .Replace(" !", "!")
                .Replace(" ?", "?")
                .Replace(" .", ".")
                .Replace(" \r\n", "\r\n")
                .Replace(" \n", "\n")
                .Trim();
        }
        /// <summary>
        /// Maps the selected long name back to its DTO and asks for that language's categories; the
        /// reply is handled in the GetCategories branch of WebApi_Completed, which refills the
        /// category picker.
        /// </summary>
        public void pickerLanguage_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                var language = Languages.FirstOrDefault(x => x.Long == pickerLanguage.SelectedItem?.ToString());
                webApi.PostDataEncrypted<DtoCategories>(UrlFunnyStories.GetCategories, language);
            }
            catch (Exception ex)
            {
                Helper.SendError("AdminUpdateStoryPage:pickerLanguage_SelectedIndexChanged", ex.Message, ex.ToString());
            }
        }
        /// <summary>
        /// Runs on every appearance, so returning to this page reloads the languages and resets
        /// both pickers to the story's saved values.
        /// </summary>
        private void Page_Appearing(object sender, EventArgs e)
        {
            try
            {
                var dto = new DtoBase { Authentication = Globals.Auth };
                webApi.PostDataEncrypted<DtoLanguages>(UrlFunnyStories.GetLanguages, (object)dto);
            }
            catch (Exception ex)
            {
                Helper.SendError("AdminUpdateStoryPage:Page_Appearing", ex.Message, ex.ToString());
            }
        }
        /// <summary>
        /// The getter reads IsRunning only; the setter keeps IsVisible and IsRunning in step.
        /// </summary>
        private bool IsWorking
        {
            get { return ActivityIndicator.IsRunning; }
            set
            {
                ActivityIndicator.IsVisible = value;
                ActivityIndicator.IsRunning = value;
            }
        }
        /// <summary>
        /// If IsWorking is set, the first back press cancels the pending request and keeps the page
        /// open. Otherwise the page pops itself. It returns true on every path, including errors,
        /// so the platform's default back handling does not also run.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            try
            {
                base.OnBackButtonPressed();
                if (IsWorking)
                {
                    IsWorking = false;
                    if (webApi.IsRunning)
                    {
                        webApi.CancelPendingRequests();
                    }
                    return true;
                }
                else
                {
                    Navigation.PopAsync();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Helper.SendError("AdminUpdateStoryPage:OnBackButtonPressed", ex.Message, ex.ToString());
                return true;
            }
        }
        /// <summary>
        /// The sender carries the deserialized reply DTO, and e is the request URL used to tell the
        /// replies apart. Paths that reach the end clear IsWorking. The update failure branch
        /// clears it itself before returning.
        /// </summary>
        private void WebApi_Completed(object sender, string e)
        {
            try
            {
                if (e == UrlFunnyStories.GetLanguages)
                {
                    dtoLanguages = (DtoLanguages)sender;
                    if (dtoLanguages.Ok)
                    {
                        Languages = dtoLanguages.Languages;
                        // The picker lists long names sorted alphabetically, while Languages keeps
                        // the server's order for lookups.
                        pickerLanguage.ItemsSource = dtoLanguages.Languages.OrderBy(x => x.Long).Select(x => x.Long).ToList();

                        // Setting SelectedItem raises SelectedIndexChanged, which already posts a
                        // GetCategories request for the story's own language; the request below
                        // asks for the same language, so the picker shows that language's categories.
                        pickerLanguage.SelectedItem = m_Story.Language.Long;

                        webApi.PostDataEncrypted<DtoCategories>(UrlFunnyStories.GetCategories, m_Story.Language);
                    }
                    else
                    {
                        DisplayAlert(Globals.LangHelper.Get(eLangString.FailedToGetLanguages), "", "OK");
                        return;
                    }
                }
                else if (e == UrlFunnyStories.GetCategories)
                {
                    var dto = (DtoCategories)sender;
                    if (dto.Ok)
                    {

                        Categories = dto.Categories;
                        // Categories are shown by name in alphabetical order, and the story's
                        // current category is preselected by name.
                        pickerCategory.ItemsSource = Categories.OrderBy(x => x.Name).Select(x => x.Name).ToList();
                        pickerCategory.SelectedItem = m_Story.Category.Name;
                    }
                    else
                    {
                        DisplayAlert(Globals.LangHelper.Get(eLangString.FailedToGetCategories), "", "OK");
                        return;
                    }
                }
                else if (e == UrlFunnyStories.AdminUpdateUserStory)
                {
                    var dto = (DtoResponse)sender;
                    if (dto.Ok)
                    {
                        // The local story adopts the picker selections only after the server
                        // reports success; a lookup that finds nothing leaves the old language or
                        // category in place.
                        var language = Languages.FirstOrDefault(x => x.Long == pickerLanguage.SelectedItem?.ToString());
                        if (language != null)
                            m_Story.Language = language;

                        var category = Categories.FirstOrDefault(x => x.Name == pickerCategory.SelectedItem?.ToString());
                        if (category != null)
                            m_Story.Category = category;

                        // The label gets CleanText of the editor text, as the server received it.
                        m_Story.Text = CleanText(editorStory.Text);

                        m_Label.Text = m_Story.Text;
                        DependencyService.Get<ICrossOsHelper>().ShowToastShort(Globals.LangHelper.Get(eLangString.StoryUpdated));
                        // The toast is shown before the page pops, so it stays visible on the
                        // calling page.
                        Navigation.PopAsync();
                    }
                    else
                    {
                        DisplayAlert(Globals.LangHelper.Get(eLangString.FailedToUpdateStory), "", "OK");
                        IsWorking = false;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.SendError("AdminUpdateStoryPage:WebApi_Completed", ex.Message, ex.ToString());
            }
            IsWorking = false;
        }
        /// <summary>
        /// The sender is the error message string. A message equal to the standard .NET
        /// task-cancellation text is dropped without being reported. Other failures are sent to
        /// Helper.SendError, with a localized message for CheckConnection.
        /// </summary>
        private void WebApi_Failed(object sender, string e)
        {
            try
            {
                if ((string)sender == "A task was canceled.") { return; }
                if (e == UrlFunnyStories.CheckConnection)
                    Helper.SendError("AdminUpdateStoryPage:WebApi_Failed", Globals.LangHelper.Get(eLangString.FailedCheckConnection), (string)sender);
                else
                    Helper.SendError("AdminUpdateStoryPage:WebApi_Failed", e, (string)sender);
            }
            catch (Exception ex)
            {
                Helper.SendError("AdminUpdateStoryPage:WebApi_Failed", ex.Message, ex.ToString());
            }
            IsWorking = false;
        }
        /// <summary>
        /// Each validation step throws an ArgumentException carrying a localized message, which the
        /// catch shows as an alert. The first failing check decides which message appears. The
        /// length check counts the raw editor text before CleanText.
        /// </summary>
        private void btnUpdateStory_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(editorStory.Text))
                {
                    throw new ArgumentException(Globals.LangHelper.Get(eLangString.EnterFunnyStory));
                }
                else if (editorStory.Text.Length < 10)
                {
                    throw new ArgumentException(Globals.LangHelper.Get(eLangString.EnterFunnyStory));
                }
                else if (pickerLanguage.SelectedItem == null)
                {
                    throw new ArgumentException(Globals.LangHelper.Get(eLangString.ChooseLanguage));
                }
                else if (pickerCategory.SelectedItem == null)
                {
                    throw new ArgumentException(Globals.LangHelper.Get(eLangString.ChooseCatgory));
                }

                // The pickers may hold a value that the DTO lists no longer contain, so each
                // string is mapped back to its DTO and rejected if no match is found.
                var language = Languages.FirstOrDefault(x => x.Long == pickerLanguage.SelectedItem?.ToString());
                if (language == null)
                {
                    throw new ArgumentException(Globals.LangHelper.Get(eLangString.ChooseLanguage));
                }

                var category = Categories.FirstOrDefault(x => x.Name == pickerCategory.SelectedItem?.ToString());
                if (category == null)
                {
                    throw new ArgumentException(Globals.LangHelper.Get(eLangString.ChooseCatgory));
                }
                // The busy state is set only after validation passes, so rejected input never
                // shows the indicator.
                IsWorking = true;
                var dto = new DtoUpdateStory
                {
                    Id = m_Story.Id,
                    Category = category,
                    Language = language,
                    Text = CleanText(editorStory.Text),
                    Authentication = new DtoWebApiAuth("Admin", Globals.Settings.AdminPassword)
                };
                webApi.PostDataEncrypted<DtoResponse>(UrlFunnyStories.AdminUpdateUserStory, dto);
            }
            catch (ArgumentException ex)
            {
                DisplayAlert(null, ex.Message, "OK");
            }
            catch (Exception ex)
            {
                DisplayAlert(null, ex.Message, "OK");
            }
        }
    }
}
